using System.Globalization;
using System.Text;

namespace CalleLix.Domain;

/// <summary>
/// Metin karşılaştırmasını büyük/küçük harf ve Türkçe aksanlardan bağımsız yapar.
///
/// Motorun LIKE'ı ASCII harfler dışındaki harfleri karşılaştırmadığı için
/// (./docs/bilinen-hatalar — "ürün araması Türkçe harfli adları
/// bulmuyor"), her yazma yolu adları burada bir kez normalleştirip ilgili
/// *Key* alanına yazar.
///
/// Küçültme tr-TR kültürüyle yapılır: "İ" → "i", "I" → "ı"; ardından "ı" → "i" katlanır.
/// </summary>
public static class TextNormalizer
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// null/boş → boş metin. Boşluklar tek boşluğa indirgenip baş-son kırpılır;
    /// sekme, satır sonu gibi karakterler tek boşluğa dönüşür (IsWhiteSpace).
    /// </summary>
    public static string Normalize(string? s)
    {
        // Whitespace-only input also yields an empty string.
        if (string.IsNullOrWhiteSpace(s)) return "";

        // tr-TR kültüründe küçültülür: "SİYAH" → "siyah", "ISI" → "ısı" (ı sonra i'ye katlanır).
        var lowered = s.Trim().ToLower(Tr);
        // For example, "  SİYAH   Kılıf " becomes "siyah kilif": it is lowered, runs of spaces are
        // merged and ı is folded to i.
        var sb = new StringBuilder(lowered.Length);
        var pendingSpace = false;
        foreach (var ch in lowered)
        {
            var mapped = Fold(ch);
            if (mapped == '\0') continue;  // örn. combining dot above (U+0307)

            if (char.IsWhiteSpace(mapped))
            {
                // tek boşluk: ancak önünde karakter varsa
                if (!pendingSpace && sb.Length > 0) sb.Append(' ');
                // This stays true through a whole run of whitespace, so the run yields only one
                // space.
                pendingSpace = true;
            }
            else
            {
                pendingSpace = false;
                sb.Append(mapped);
            }
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Aksan/harf katlama; '\0' döndürürse karakter atlanır.</summary>
    private static char Fold(char c) => c switch
    {
        'ı' or 'i' or 'ì' or 'í' or 'î' => 'i',
        'ç' or 'c' => 'c',
        'ğ' or 'g' => 'g',
        'ö' or 'ô' => 'o',
        'ş' or 's' => 's',
        'ü' or 'û' or 'u' => 'u',
        'à' or 'á' or 'â' => 'a',
        'è' or 'é' or 'ê' => 'e',
        '\u0307' => '\0',
        _ => c,
    };
}
