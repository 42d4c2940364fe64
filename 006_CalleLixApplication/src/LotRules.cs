namespace CalleLix.Application;

/// <summary>SKT/lot tüketim kuralları, saf.
/// Tüketim sırası FEFO: en yakın son kullanma tarihi; tarihsiz (null) partiler en sona,
/// eşitlikte teslim alma tarihi eskiye.</summary>
public static class LotRules
{
    /// <summary>
    /// Dated lots come first because false sorts before true. For example, dates 5 Mar, 1 Mar and
    /// null give 1 Mar, 5 Mar, null. Ties keep input order.
    /// </summary>
    public static IEnumerable<T> Fefo<T>(IEnumerable<T> lots, Func<T, DateTime?> expiry, Func<T, DateTime> received)
        => lots.OrderBy(l => !expiry(l).HasValue).ThenBy(expiry).ThenBy(received);

    /// <summary>Son kullanma tarihi bugünden önce mi.</summary>
    public static bool IsExpired(DateTime? expiry, DateTime today)
        => expiry.HasValue && expiry.Value.Date < today.Date;

    /// <summary>Kalan gün; SKT yoksa null.</summary>
    public static int? DaysLeft(DateTime? expiry, DateTime today)
        => expiry is { } e ? (int)(e.Date - today.Date).TotalDays : null;
}
