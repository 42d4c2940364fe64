using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Garanti hesabı: başlangıç tarihi + ay = bitiş tarihi. Tüm tarihler UTC.</summary>
public static class WarrantyMath
{
    /// <summary>Garanti süresi varsa (ay > 0) (başlangıç, bitiş) döner; yoksa null.</summary>
    public static (DateTime Start, DateTime End)? Period(DateTime startUtc, int months)
        => months > 0 ? (startUtc, startUtc.AddMonths(months)) : null;

    /// <summary>
    /// Bir serinin güncel garanti durumu. <paramref name="end"/> null ise
    /// (başlangıç yok / planlanmış seri / garantisiz ürün) garanti takip edilmez.
    /// </summary>
    public static (WarrantyState State, int DaysLeft) State(
        SerialStatus status, DateTime? start, DateTime? end, DateTime nowUtc)
    {
        // Status rules take precedence over dates, so returned serials never count as Active.
        if (status == SerialStatus.Returned) return (start is null ? WarrantyState.NotTracked : WarrantyState.Ended, 0);
        if (status is SerialStatus.Scrapped or SerialStatus.ReturnedToSupplier)
            return (start is null ? WarrantyState.NotTracked : WarrantyState.Ended, 0);
        if (start is null || end is null) return (WarrantyState.NotTracked, 0);
        // The end instant itself already counts as expired.
        if (nowUtc >= end) return (WarrantyState.Expired, 0);
        // Partial days round up: 1.2 days left reports 2, so an active warranty never shows 0.
        return (WarrantyState.Active, (int)Math.Ceiling((end.Value - nowUtc).TotalDays));
    }
}
