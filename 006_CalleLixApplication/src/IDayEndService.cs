namespace CalleLix.Application;

/// <summary>Gün Sonu Raporu — toplamlar (z-rapor), KDV kırılımı, ödeme kırılımı,
/// top ürünler, belge listesi, nakit sayımı ve ESC/POS fiş çıktısı.</summary>
public interface IDayEndService
{
    /// <summary>
    /// Takes the acting SessionUser, so building a report is tied to a user.
    /// </summary>
    Task<DayReport> BuildAsync(DayQuery q, SessionUser by);
    /// <summary>Tarih aralığındaki vardiyalar.</summary>
    Task<List<DayShiftOption>> ShiftOptionsAsync(DateTime fromDay, DateTime toDay);
    /// <summary>Personel seçenekleri.</summary>
    Task<List<(Guid Id, string Name)>> StaffOptionsAsync();
    /// <summary>Terminal seçenekleri.</summary>
    Task<List<(Guid Id, string Name)>> TerminalOptionsAsync();
    /// <summary>
    /// Use this instead of the machine clock so every caller works from the same business day.
    /// </summary>
    Task<DateTime> TodayAsync();

    /// <summary>Gün sonu kapama + DayReport snapshot. 1 iş günü = 1 kapama.</summary>
    Task<DayCloseInfo> CloseDayAsync(DateTime businessDay, string? note, bool acceptOpenShifts, SessionUser by);
    /// <summary>Bu aralıktaki tüm kapamalar.</summary>
    Task<List<DayCloseInfo>> ClosesAsync(DateTime fromDay, DateTime toDay);
    /// <summary>ESC/POS fiş olarak yazıcıya gönderir.</summary>
    Task PrintThermalAsync(DayReport report, SessionUser by);
}
