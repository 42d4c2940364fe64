/*
 * Declares shift handling: opening, cash movements, summaries, closing with a counted cash amount,
 * listings, reports and handover to another user. IShiftService exposes a single call that returns
 * a shift id for a user.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Vardiya açma/kapama, kasa hareketleri ve devir.</summary>
public interface IShiftManagement
{
    /// <summary>
    /// The result is nullable, so a user may have no open shift.
    /// </summary>
    Task<Guid?> GetOpenAsync(Guid userId);
    Task<Guid> OpenAsync(Guid userId, decimal openingCash);
    Task CashMoveAsync(Guid userId, CashMovementType type, decimal amount, string description);
    Task<ShiftSummary> SummaryAsync(Guid shiftId);
    Task<ShiftSummary> CloseAsync(Guid shiftId, decimal countedCash, string note, SessionUser by);
    Task<List<ShiftSummary>> ListAsync(DateTime fromUtc, DateTime toUtc);
    /// <summary>
    /// openOnly defaults to false; the range is in UTC.
    /// </summary>
    Task<List<ShiftSummary>> ListForAsync(SessionUser by, DateTime fromUtc, DateTime toUtc, bool openOnly = false);
    Task<List<CashMoveRow>> MovementsAsync(Guid shiftId);
    Task SetOpeningCashAsync(Guid shiftId, decimal openingCash, SessionUser by);
    Task<ReportTable> ReportAsync(Guid shiftId);
    Task<HandoverInfo> HandoverAsync(Guid fromShiftId, Guid toUserId, decimal countedCash, string note, SessionUser by);
    Task<List<HandoverInfo>> HandoversAsync(DateTime fromUtc, DateTime toUtc);
    Task PrintReportAsync(Guid shiftId, SessionUser by);
}

public interface IShiftService
{
    Task<Guid> GetOrOpenAsync(Guid userId);
}
