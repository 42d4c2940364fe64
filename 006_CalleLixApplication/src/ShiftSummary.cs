/*
 * Immutable record of one shift's sales, refunds, cash movements and closing figures, with derived
 * open state and totals.
 */
namespace CalleLix.Application;

public sealed record ShiftSummary(
    Guid ShiftId,
    string Cashier,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    decimal OpeningCash,
    int SaleCount,
    decimal CashSales,
    decimal CardSales,
    decimal CashRefunds,
    decimal CardRefunds,
    decimal CashIn,
    decimal CashOut,
    decimal Cancellations,
    decimal ExpectedCash,
    decimal? CountedCash,
    decimal? Difference,
    decimal DiscountTotal,
    bool AutoOpened,
    string Note,
    decimal AccountSales = 0,
    decimal CashCollections = 0,
    decimal CardCollections = 0,
    decimal AccountRefunds = 0,
    decimal Expenses = 0,
    Guid UserId = default,
    string? ClosedBy = null)
{
    /// <summary>
    /// A shift counts as open while no closing time is set.
    /// </summary>
    public bool IsOpen => ClosedAt is null;
    /// <summary>
    /// Expected cash minus opening float, e.g. 350 - 100 = 250.
    /// </summary>
    public decimal NetCash => ExpectedCash - OpeningCash;
    /// <summary>
    /// Adds only the three sales figures; refunds and collections are left out.
    /// </summary>
    public decimal TotalSales => CashSales + CardSales + AccountSales;
}
