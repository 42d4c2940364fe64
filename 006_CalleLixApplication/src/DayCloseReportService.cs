namespace CalleLix.Application;

/// <summary>Per-shift row for the "Day close" report.</summary>
public sealed record DayShiftRow(
    Guid ShiftId,
    string Cashier,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    string ClosedBy,
    decimal OpeningCash,
    decimal Expected,
    decimal? Counted,
    decimal? Difference,
    string Note);

/// <summary>Per-product rollup for the day.</summary>
public sealed record DayProductRow(
    string Product,
    string Category,
    decimal Quantity,
    decimal Revenue,
    decimal Discount,
    decimal RefundedQty,
    decimal RefundedAmount,
    decimal? Cost,
    decimal? Profit);

/// <summary>Per-category rollup.</summary>
public sealed record DayCategoryRow(
    string Category,
    decimal Quantity,
    decimal Revenue);

/// <summary>Per-cashier rollup.</summary>
public sealed record DayStaffRow(
    string Name,
    int SaleCount,
    decimal SalesTotal,
    decimal Collections,
    decimal Discount,
    int RefundCount,
    decimal RefundTotal,
    int CancelCount,
    int ShiftsOpened,
    int ShiftsClosed,
    decimal CashDifference);
