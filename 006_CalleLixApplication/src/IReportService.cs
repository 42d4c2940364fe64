/*
 * Declares fixed sales, cashier, stock and discount reports over a UTC range, and a catalog of
 * reports built by string key into a ReportTable.
 */
namespace CalleLix.Application;

public interface IReportService
{
    Task<SalesSummary> SummaryAsync(DateTime fromUtc, DateTime toUtc);
    /// <summary>
    /// take limits the rows returned, 50 by default.
    /// </summary>
    Task<List<ProductSalesRow>> ProductSalesAsync(DateTime fromUtc, DateTime toUtc, bool ascending, int take = 50);
    Task<List<CashierRow>> CashiersAsync(DateTime fromUtc, DateTime toUtc);
    Task<List<StockReportRow>> StockAsync();
    Task<List<DiscountRow>> DiscountsAsync(DateTime fromUtc, DateTime toUtc);
}

public interface IReportCatalog
{
    Task<IReadOnlyList<ReportDef>> ListAsync();
    Task<ReportTable> BuildAsync(string key, DateTime fromUtc, DateTime toUtc, SessionUser by);
}
