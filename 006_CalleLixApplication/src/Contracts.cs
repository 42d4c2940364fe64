namespace CalleLix.Application;

/// <summary>A shift option to choose from.</summary>
public sealed record DayShiftOption(Guid ShiftId, string Label);

/// <summary>
/// Summary of the day-close report for one day. An immutable snapshot of the day's facts:
/// the date, who closed it and when, sales/refunds, expected and actual cash, the difference,
/// unclosed shifts and a note.
/// </summary>
public sealed record DayCloseInfo(
    DateTime BusinessDate,
    DateTime ClosedAt,
    string ClosedBy,
    int SaleCount,
    decimal NetSales,
    decimal RefundTotal,
    decimal ExpectedCash,
    decimal? CountedCash,
    decimal? Difference,
    int OpenShifts,
    string Note);
