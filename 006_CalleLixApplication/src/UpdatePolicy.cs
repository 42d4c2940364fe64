/*
 * Decides whether an update package may be installed on this till, and compares the till's version
 * with the central computer's. Evaluate runs its checks in a fixed order and returns only the
 * first blocking reason, so a package that is not newer is reported before any permission, cart or
 * signature problem. The caller fills Context beforehand, including ManifestVerified from
 * signature checking. A warning label is produced only when no check blocks.
 */
namespace CalleLix.Application;

/// <summary>
/// Bir güncelleme paketinin bu kasada şu anda kurulup kurulamayacağına karar verir.
/// </summary>
public static class UpdatePolicy
{
    /// <summary>
    /// Kurulumu engelleyen nedeni (yoksa null) ve kurulumdan önce gösterilecek uyarı metnini
    /// (yoksa null) döndürür.
    /// </summary>
    public static (string? EngelNedeni, string? PanelEtiketi) Evaluate(Context c)
    {
        if (SemVer.Compare(c.OfferVersion, c.CurrentVersion) <= 0)
            return ("Bu paket kullandığınız sürümden yeni değil.", null);
        if (!c.CanInstall)
            return ("Güncellemeyi yalnızca yönetici veya yetkili personel yükleyebilir. Yetkili personelle giriş yapın (Personel değiştir).", null);
        if (c.CartBusy)
            return ("Satış veya ödeme sürüyor. Sepeti tamamlayın ya da bekletin, sonra tekrar deneyin.", null);
        if (!c.ManifestVerified)
            return ("Paketin Quadano imzası doğrulanamadı; kurulum yapılmaz. Paketi indirdiğiniz kaynağı kontrol edin.", null);
        // An empty or null MinUpgradeFrom skips this check; with min 2.0 and current 1.9 the
        // compare is negative, so it blocks.
        if (c.MinUpgradeFrom is { Length: > 0 } min && SemVer.Compare(c.CurrentVersion, min) < 0)
            return ("Bu sürüme doğrudan geçilemez: önce " + min + " veya sonrasına yükseltin. Quadano ile iletişime geçin.", null);
        if (c.IsClientTerminal)
            return ("Bu kasa merkeze bağlı. Çok kasalı kurulumda güncelleme bakım saatinde yapılır: önce merkez bilgisayar, sonra her kasa. Merkez güncellenmeden kasayı güncellemeyin; ayrıntı: Quadano kurulum rehberi.", null);
        // A signed installer gets no warning; any channel other than "kararli" gets the test
        // wording.
        return (null, c.AuthenticodeSigned ? null
            : c.Channel == "kararli"
                ? "Kurulum dosyası henüz kod imzalama sertifikasıyla imzalı değildir. Quadano bildirge imzası ve SHA-256 doğrulandı; Windows “bilinmeyen yayıncı” uyarısı gösterebilir. Kurulumdan önce verileriniz otomatik yedeklenir."
                : "Bu bir TEST (beta) sürümüdür ve kurulum dosyası kod imzalama sertifikasıyla imzalı değildir. Quadano bildirge imzası doğrulandı; Windows yine de “bilinmeyen yayıncı” uyarısı gösterecek. Yalnızca test için kurun.");
    }

    /// <summary>Kasa ile merkez bilgisayarın sürümlerini karşılaştırır; farklıysa hangisinin
    /// güncellenmesi gerektiğini bildirir.</summary>
    public static (bool Ok, string Message) Terminal(string kasaVersion, string? merkezVersion)
    {
        // A null central version parses as "0", so any nonzero till version takes the "till is
        // newer" branch.
        var cmp = SemVer.Compare(kasaVersion, merkezVersion!);
        // A negative result means the central computer is newer, so the till is the one to update.
        return cmp == 0 ? (true, "Kasa ve merkez aynı sürümde.")
             : cmp < 0 ? (false, $"Merkez ({merkezVersion}) bu kasadan ({kasaVersion}) yeni. Bu kasayı da aynı sürüme güncelleyin.")
             : (false, $"Bu kasa ({kasaVersion}) merkezden ({merkezVersion}) yeni. Önce merkez bilgisayarı aynı sürüme güncelleyin.");
    }

    public sealed record Context(
        string CurrentVersion,
        bool CanInstall,
        bool CartBusy,
        bool IsClientTerminal,
        bool ManifestVerified,
        bool AuthenticodeSigned,
        string Channel,
        string OfferVersion,
        /// <summary>Bu pakete yalnız bu sürümden ve sonrasından geçilebilir (manifest MinUpgradeFrom).</summary>
        string? MinUpgradeFrom);
}
