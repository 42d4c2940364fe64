namespace CalleLix.Licensing;

public sealed record Evaluation(LicenseStatus Status, int? DaysLeft, string Message);

public static class LicenseEvaluator
{
    /// <summary>
    /// Başlangıç tarihine gün taşması için tolerans (sonradan değil, önceden).
    /// Başlangıçtan önce de lisans geçersiz; sadece saat dilimi farkını
    /// tolere ediyoruz (UTC gösterilirken geleceğe sarkan bir an).
    /// </summary>
    public static readonly TimeSpan StartTolerance = TimeSpan.FromHours(24);

    public static Evaluation Evaluate(LicenseDocument d, string deviceId, DateTimeOffset effectiveNow)
    {
        // Device ids are compared ignoring case.
        if (!string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            return new Evaluation(LicenseStatus.DeviceMismatch, null, "Bu lisans başka bir bilgisayar için üretilmiş.");

        // A licence with ValidFrom at 10th 00:00 UTC is accepted from 9th 00:00 UTC.
        if (effectiveNow < d.ValidFrom - StartTolerance)
            return new Evaluation(LicenseStatus.NotYetValid, null,
                $"Lisans {d.ValidFrom.LocalDateTime:dd.MM.yyyy} tarihinde başlıyor.");

        if (d.ExpiresAt is { } exp)
        {
            // The expiry instant itself counts as expired, with DaysLeft 0.
            if (effectiveNow >= exp)
                return new Evaluation(LicenseStatus.Expired, 0, $"Lisans süresi {exp.LocalDateTime:dd.MM.yyyy} tarihinde doldu.");
            // A partial day rounds up: 1.2 days left shows 2, and any remaining time shows at
            // least 1.
            var days = (int)Math.Ceiling((exp - effectiveNow).TotalDays);
            return new Evaluation(LicenseStatus.Valid, days, "Lisans geçerli.");
        }
        return new Evaluation(LicenseStatus.Valid, null, "Süresiz lisans geçerli.");
    }
}
