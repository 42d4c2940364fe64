
/*
 * Declares immutable record types that carry report data: product sales figures, per-cashier
 * totals, stock levels, discount entries, and a generic titled table whose cells are all strings.
 */
namespace CalleLix.Application;

public sealed record ProductSalesRow(string Product, decimal Quantity, decimal Revenue, decimal Cost, decimal Profit);
public sealed record CashierRow(string Cashier, int SaleCount, decimal Total, decimal Discount, int RefundCount, decimal Refunds);
public sealed record StockReportRow(string Product, string Barcode, decimal Stock, decimal CriticalStock, decimal PurchasePrice, decimal StockValue, bool Low);
public sealed record DiscountRow(DateTime At, long ReceiptSeq, string Product, decimal Amount, string Reason, string Cashier);

/// <summary>
/// Footer, NumericColumns and SubTitle default to null when omitted, so callers pass only Title,
/// Headers and Rows; each row holds its cells as an array of strings.
/// </summary>
public sealed record ReportTable(string Title, string[] Headers, List<string[]> Rows, string? Footer = null, int[]? NumericColumns = null, string? SubTitle = null);
