/*
 * Maps a LicenseType to its display label and to an expiry computed from a start date. Any value
 * other than the five named types counts as custom-dated: it gets a generic label, and ExpiryFor
 * throws because its end date must be given separately.
 */
namespace CalleLix.Licensing;

public static class LicenseTypes
{
    public static string Name(LicenseType t) => t switch
    {
        LicenseType.Days30 => "30 günlük",
        LicenseType.Months3 => "3 aylık",
        LicenseType.Months6 => "6 aylık",
        LicenseType.Months12 => "12 aylık",
        LicenseType.Perpetual => "Süresiz",
        _ => "Özel tarihli",
    };

    /// <summary>
    /// AddMonths clamps to the end of the month, so Months3 from 30 November ends on the last day
    /// of February. Perpetual returns null, which matches the evaluator's no-expiry branch.
    /// </summary>
    public static DateTimeOffset? ExpiryFor(LicenseType t, DateTimeOffset from) => t switch
    {
        LicenseType.Days30 => from.AddDays(30),
        LicenseType.Months3 => from.AddMonths(3),
        LicenseType.Months6 => from.AddMonths(6),
        LicenseType.Months12 => from.AddMonths(12),
        LicenseType.Perpetual => (DateTimeOffset?)null,
        _ => throw new ArgumentException("Özel türde bitiş tarihi ayrıca verilmelidir."),
    };
}
