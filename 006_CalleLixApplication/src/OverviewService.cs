/*
 * Two immutable records carry per-shift cash totals and per-product stock levels.
 */
namespace CalleLix.Application;

public sealed record OverviewShift(string Cashier, DateTime OpenedAt,
    decimal ExpectedCash, int SaleCount, string Terminal);

public sealed record OverviewStock(string Product, decimal Stock, decimal Critical);
