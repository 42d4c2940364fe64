/*
 * Defines the license kinds, a fixed catalog of sellable terms, and the rule that turns a term and
 * a start date into an exclusive end date. Perpetual terms have no end date. The "custom" term
 * uses a caller-supplied last day, and every other term adds its Days, or its Months when Days is
 * zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalleLix.Licensing;

[JsonConverter(typeof(JsonStringEnumConverter<LicenseType>))]
public enum LicenseType
{
    Days30,
    Months3,
    Months6,
    Months12,
    Perpetual,
    Custom
}

/// <summary>A license term option. "custom" has no fixed length (chosen last day).</summary>
public sealed record LicenseTerm(string Key, string Name, LicenseType Type, bool Trial, int Days, int Months);

public static class LicenseTerms
{
    /// <summary>
    /// Several entries share LicenseType.Custom, so code tells them apart by Key. Only the "custom"
    /// key takes a caller-chosen end date.
    /// </summary>
    public static readonly LicenseTerm[] All =
    {
        new("trial7", "7 gün deneme", LicenseType.Custom, true, 7, 0),
        new("trial15", "15 gün deneme", LicenseType.Custom, true, 15, 0),
        new("trial30", "30 gün deneme", LicenseType.Days30, true, 30, 0),
        new("pilot30", "Ücretsiz pilot (30 gün, Beta)", LicenseType.Custom, true, 30, 0),
        new("m1", "1 ay", LicenseType.Custom, false, 0, 1),
        new("m3", "3 ay", LicenseType.Months3, false, 0, 3),
        new("m6", "6 ay", LicenseType.Months6, false, 0, 6),
        new("m12", "12 ay", LicenseType.Months12, false, 0, 12),
        new("perpetual", "Süresiz", LicenseType.Perpetual, false, 0, 0),
        new("custom", "Özel tarih aralığı", LicenseType.Custom, false, 0, 0)
    };

    /// <summary>
    /// Matching is exact and case-sensitive, and an unknown key returns null.
    /// </summary>
    public static LicenseTerm? Find(string key) => All.FirstOrDefault(t => t.Key == key);

    public static DateOnly? EndExclusive(LicenseTerm t, DateOnly from, DateOnly? customLastDay)
    {
        if (t.Type == LicenseType.Perpetual) return null;
        if (t.Key == "custom")
        {
            var last = customLastDay ?? throw new ArgumentException("Özel tarih aralığı için bitiş tarihi girin.");
            if (last < from) throw new ArgumentException("Bitiş tarihi başlangıçtan önce olamaz.");
            // The last day is inclusive, so one day is added to make it exclusive. When the last
            // day equals the start, this gives a one-day license.
            return last.AddDays(1);
        }
        // For trial7 starting on day D, the result is D+7, so the last covered day is D+6. Month
        // terms such as m1 use DateOnly.AddMonths.
        return t.Days > 0 ? from.AddDays(t.Days) : from.AddMonths(t.Months);
    }
}

public enum LicenseStatus { Missing, Valid, Expired, NotYetValid, DeviceMismatch, Invalid }

public enum VerifyStatus
{
    Ok,
    Malformed,
    UnknownKey,
    TestKeyRejected,
    BadSignature,
    WrongProduct,
    UnsupportedSchema
}
