/*
 * Three immutable record types that carry data and hold no logic: a summary snapshot with counts,
 * money totals and lists, a query record with a time range and optional filters, and a category
 * row.
 */
namespace CalleLix.Application;

/// <summary>
/// Every property is init-only, so its value is fixed once the object initializer finishes. The
/// list properties start as empty lists, so readers get an empty list rather than null unless an
/// initializer assigns one.
/// </summary>
public sealed record Overview
{
    public DateTime BusinessDay { get; init; }
    public DateTime GeneratedAt { get; init; }
    public int SaleCount { get; init; }
    public int CancelledCount { get; init; }
    public int RefundCount { get; init; }
    public decimal NetSales { get; init; }
    public decimal RefundTotal { get; init; }
    public decimal DiscountTotal { get; init; }
    public decimal AverageBasket { get; init; }
    public decimal YesterdayNetSales { get; init; }
    public decimal CashSales { get; init; }
    public decimal CardSales { get; init; }
    public decimal AccountSales { get; init; }
    public decimal Collections { get; init; }
    public decimal Profit { get; init; }
    public bool ProfitComplete { get; init; }
    public int MissingCostLines { get; init; }
    public decimal ExpectedCash { get; init; }
    public bool DayClosed { get; init; }
    public List<OverviewShift>    OpenShifts   { get; init; } = new();
    public List<OverviewStock>    LowStock     { get; init; } = new();
    public int LowStockCount { get; init; }
    public decimal DebtTotal { get; init; }
    public int DebtorCount { get; init; }
    public decimal OverdueTotal { get; init; }
    public List<OverviewSale>     RecentSales  { get; init; } = new();
    public List<OverviewDay>      Week         { get; init; } = new();
    public List<OverviewAlert>    Alerts       { get; init; } = new();
    public DateTime? LastBackupAt { get; init; }
    public List<TerminalInfo>     Terminals    { get; init; } = new();
}

/// <summary>
/// When callers omit them, UserId and Text default to null and Take defaults to 2000. As a record,
/// two queries with equal arguments compare equal.
/// </summary>
public sealed record AuditQuery(DateTime FromUtc, DateTime ToUtc,
    Guid? UserId = null, string? Text = null, int Take = 2000);
/// <summary>
/// ProductCount is a stored value passed in at construction, not computed by this type.
/// </summary>
public sealed record CategoryRow(Guid Id, string Name, int SortOrder,
    bool IsActive, int ProductCount);
