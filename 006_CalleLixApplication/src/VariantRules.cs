using System.Globalization;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// Varyant fabrikası kuralları. Saf ve deterministik: boyut listesi
/// temizliği ve varyant adı üretimi.
/// </summary>
public static class VariantRules
{
    /// <summary>Bir seferde en fazla bu kadar ürün üretilir (girilen + yeni kombinasyon).</summary>
    public const int MaxCombinations = 200;

    /// <summary>
    /// Mağaza içi/sabit fiyatlı barkod ön eki.
    /// </summary>
    public const string InStorePrefix = "20";

    /// <summary>
    /// Boyut listesini doğrular ve temizler: boş değerler atılır, aynı değer
    /// iki kez üretilmez (tr-TR büyük/küçük harf eşlemesiyle), aşırı uzun
    /// değer reddedilir. Giriş sırası korunur. Listede hiç geçerli değer kalmazsa
    /// [""] döner: temel ürün boyutsuz üretilir.
    /// </summary>
    public static string[] Clean(IEnumerable<string> values)
    {
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        var seen = new HashSet<string>();
        var cleaned = new List<string>();

        // A null list is treated like an empty one.
        foreach (var raw in values ?? [])
        {
            var value = (raw ?? "").Trim();
            if (value.Length == 0)
            {
                continue;
            }
            if (value.Length > 40)
            {
                // The message shows only the first 20 characters. This is safe because the value
                // is over 40 at this point.
                throw new PosException($"“{value[..20]}…” çok uzun (en fazla 40 karakter).");
            }
            // The dedup key is the tr-TR upper-case form, so "ipek" and "İPEK" count as one value,
            // but "IPEK" stays separate. The first spelling seen is the one kept.
            if (seen.Add(value.ToUpper(culture)))
            {
                cleaned.Add(value);
            }
        }

        // Callers always get at least one entry. An empty string here means the base product is
        // built without a size.
        return cleaned.Count == 0 ? [""] : [.. cleaned];
    }

    /// <summary>
    /// Üretilecek ürünün adı: "Temel Ad [Renk] [Boyut]" — boş parçalar
    /// atlanır, parçalar tek boşlukla birleşir.
    /// </summary>
    public static string Name(string baseName, string color, string size) =>
        string.Join(" ",
            new[] { baseName.Trim(), color, size }.Where(s => s.Length > 0));
}
