namespace CalleLix.Application;

public static class TrialNotice
{
    public static readonly int[] Thresholds = [7, 3, 1, 0]; // 0 = süre doldu

    /// <summary>
    /// Ceiling rounds part days up, so 2.1 days left counts as 3. Any time past expiry gives 0 or
    /// less.
    /// </summary>
    public static int DaysLeft(DateTimeOffset expiresAt, DateTimeOffset now)
        => (int)Math.Ceiling((expiresAt - now).TotalDays);

    /// <summary>
    /// Kullanıcıya gösterilecek eşik varsa (eşik, başlık, ileti) döndürür; gösterilecek bir şey yoksa
    /// null. Kalan güne göre geçilmiş en küçük eşik seçilir; bu eşik ya da daha ciddisi önceden
    /// gösterildiyse null döner.
    /// </summary>
    public static (int Threshold, string Title, string Message)? Next(LicenseInfo info, DateTimeOffset now, int? lastShown)
    {
        if (!info.IsTrial || info.ExpiresAt is not { } exp)
            return null;

        var daysLeft = DaysLeft(exp, now);
        // Picks the smallest threshold the day count has reached. With 2 days left, 7 and 3
        // qualify and 3 is active. With 9 days left none qualify, and -1 means nothing to show.
        var active = daysLeft <= 0
            ? 0
            : Thresholds.Where(t => t > 0 && daysLeft <= t)
                        .DefaultIfEmpty(-1).Min(); // daysLeft ile geçilmiş en küçük eşik; yoksa -1
        if (active < 0)
            return null;

        // Lower thresholds are more urgent. Reaching 3 after 7 was shown still shows, but 7 after
        // 3 does not.
        if (lastShown is { } ls && ls <= active)
            return null; // bu eşik ya da daha ciddisi zaten gösterildi

        // The text uses the real day count, not the threshold, so 2 days under threshold 3 reads
        // "2 gün".
        return active == 0
            ? (0,
               "CalleLix deneme süresi doldu",
               "Deneme lisansınızın süresi doldu; yeni satış kapanabilir. Verileriniz silinmez; USB yedekleme, yedekten geri yükleme ve veri dışa aktarma (Excel/PDF) kullanılabilir kalır. Otomatik ücret alınmaz, satın alma zorunlu değildir. Devam etmek için Quadano ile iletişime geçebilirsiniz: 0500 000 00 00.")
            : (active,
               "CalleLix deneme süresi",
               "Deneme lisansınızın bitmesine " + (daysLeft == 1 ? "1 gün" : daysLeft + " gün") + " kaldı. Verileriniz silinmez; USB yedekleme, yedekten geri yükleme ve veri dışa aktarma (Excel/PDF) kullanılabilir kalır. Otomatik ücret alınmaz, satın alma zorunlu değildir.");
    }

    /// <summary>Durum çubuğu için kısa metin; trial değilse null.</summary>
    public static string? Short(LicenseInfo info, DateTimeOffset now) =>
        info.IsTrial && info.ExpiresAt is { } exp
            ? (DaysLeft(exp, now) > 0 ? $"Deneme: {DaysLeft(exp, now)} gün kaldı" : "Deneme süresi doldu")
            : null;
}
