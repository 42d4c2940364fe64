using System;

namespace CalleLix.Application;

/// <summary>
/// Kasa günü: ayarlanan saatte (0–12) başlar; bu saatten önceki satışlar önceki iş gününe sayılır.
/// Okumalar aynı yarı açık UTC aralığını kullanır.
/// </summary>
public static class BusinessDay
{
    /// <summary>Yerel zamanın düştüğü iş günü.</summary>
    public static DateTime Of(DateTime local, int dayStartHour) => local.AddHours(-Clamp(dayStartHour)).Date;

    /// <summary>
    /// Hours outside 0–12 are clamped. For example, -3 becomes 0 and 20 becomes 12.
    /// </summary>
    public static int Clamp(int h) => Math.Clamp(h, 0, 12);

    /// <summary>[fromDay..toDay] iş günlerinin; UTC aralığı şeklinde (alt sınır dahil, üst sınır hariç).</summary>
    public static (DateTime FromUtc, DateTime ToUtc) Window(DateTime fromDay, DateTime toDay, int dayStartHour)
    {
        // With hour 4, days 10–12 cover 10th 04:00 up to 13th 04:00, local time.
        var h = Clamp(dayStartHour);
        // The input's Kind is replaced with Local, so conversion always uses the server's time
        // zone.
        var from = DateTime.SpecifyKind(fromDay.Date.AddHours(h), DateTimeKind.Local).ToUniversalTime();
        // The exclusive upper bound is the start of the business day after toDay.
        var to = DateTime.SpecifyKind(toDay.Date.AddDays(1).AddHours(h), DateTimeKind.Local).ToUniversalTime();
        return (from, to);
    }
}

/// <summary>Günlük özet/Z/satış dökümü okumaları için ham parametre seti.</summary>
public sealed record DayQuery(
    DateTime FromDay, DateTime ToDay,
    Guid? ShiftId = null, Guid? UserId = null, Guid? TerminalId = null);
/// <summary>Matrah/KDV bir oran için.</summary>
public sealed record VatRow(decimal Rate, decimal Base, decimal Vat, decimal Total);
