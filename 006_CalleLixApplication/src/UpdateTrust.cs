using System.Security.Cryptography;
using System.Text;

namespace CalleLix.Application;

/// <summary>
/// Bildirge imzasını Quadano'in gömülü genel anahtarıyla doğrular; dosyanın özeti bildirgeyle
/// uyuşuyor mu denetler.
/// </summary>
public sealed class UpdateTrust
{
    /// <summary>Üretim genel anahtarı.</summary>
    public const string ProdKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3dvKMGEw6RRuuprTj5jAhJCbknLy6zf9NJh9AXlWJEYlesaTkwa5w2g7twfuwPtEljynAFyd9YnJdlWPNdhjkw==";

    /// <summary>
    /// Test genel anahtarı; yalnız test paketinde kabul edilir (bkz. <see cref="Embedded"/>).
    /// </summary>
    public const string TestKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEvQ2HBtIYbm/1u5CAFjgsgwbdGw9vnSJggiVmpIiGZZwPjHsm57isBAzst/3G2WtUyT1+TblrBx5PruFQh+5x6Q==";

    /// <summary>
    /// The sequence is enumerated again on every Verify call.
    /// </summary>
    private readonly IEnumerable<string> _keys;
    public UpdateTrust(IEnumerable<string> trustedKeysBase64) => _keys = trustedKeysBase64;

    /// <summary>Derlemeye gömülü anahtarlarla kurulmuş güven.
    /// Test anahtarı yalnız <paramref name="allowTest"/> (test paketi) ise kabul edilir.</summary>
    public static UpdateTrust Embedded(bool allowTest) =>
        new(allowTest ? [ProdKey, TestKey] : [ProdKey]);

    public (bool Ok, string Message) Verify(UpdateManifest m, string expectedProduct = "CalleLix")
    {
        // Field checks run before any key work, so a malformed manifest is refused without
        // touching cryptography.
        if (m.Product != expectedProduct) return (false, "Paket CalleLix için değil.");
        // Özet veya boyut yoksa bildirge kabul edilmez.
        if (m.Sha256.Length != 64 || m.Size <= 0) return (false, "Bildirgede paket özeti veya boyutu yok.");
        if (m.Channel is not ("kararli" or "test"))
            return (false, "Bildirgedeki yayın kanalı tanınmıyor.");
        // İmza doğrulaması kanaldan bağımsız her durumda yapılır.
        if (string.IsNullOrWhiteSpace(m.Signature))
            return (false, "Güncelleme bildirgesi imzasız: Quadano imzası doğrulanamadığı için kurulum yapılmaz.");
        byte[] sig;
        // A signature that is not valid base64 returns a message instead of throwing.
        try { sig = Convert.FromBase64String(m.Signature); }
        catch (FormatException) { return (false, "Bildirge imzası bozuk."); }
        // The signed bytes are the UTF-8 Payload lines. Changing product, version, channel, hash,
        // size or release ID invalidates the signature. MinUpgradeFrom and FileName are not part
        // of it.
        var data = Encoding.UTF8.GetBytes(m.Payload);
        // One matching key is enough, and key order does not change the result.
        foreach (var key in _keys)
        {
            using var ecdsa = ECDsa.Create();
            // A key that is not valid base64 or SubjectPublicKeyInfo throws here rather than
            // failing verification.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            // This overload expects the fixed-size r||s signature format, so a DER-encoded
            // signature does not verify.
            if (ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256))
                return (true, "Quadano imzası doğrulandı.");
        }
        return (false, "Bildirge imzası Quadano anahtarıyla doğrulanamadı: paket veya bilgileri değiştirilmiş olabilir. Kurmayın ve Quadano'e bildirin.");
    }

    /// <summary>Kurulum dosyasının boyutunu ve SHA-256 özetini imzalı bildirgeyle karşılaştırır.</summary>
    public static async Task<(bool Ok, string Message)> CheckFileAsync(string path, UpdateManifest m, CancellationToken ct = default)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists) return (false, "Kurulum dosyası bulunamadı.");
        // The size is compared first so a wrong-sized file is refused without hashing it.
        if (fi.Length != m.Size) return (false, $"Dosya boyutu bildirgeyle aynı değil ({fi.Length} ≠ {m.Size}). Dosya eksik kopyalanmış veya değiştirilmiş.");
        await using var z = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(z, ct));
        // ToHexString emits uppercase and the manifest may use either case, so the comparison
        // ignores case.
        return string.Equals(hash, m.Sha256, StringComparison.OrdinalIgnoreCase)
            ? (true, "Dosya bütünlüğü doğrulandı (SHA-256).")
            : (false, "Dosyanın SHA-256 özeti imzalı bildirgeyle uyuşmuyor: dosya bozuk veya değiştirilmiş. Kurmayın.");
    }
}
