/*
 * Builds read-only sales, product, cashier, stock and discount reports from the point-of-sale
 * database. Each public method creates and disposes its own context from the factory, reads
 * without change tracking, and does the aggregation in memory. Date filters are half-open, from
 * inclusive and to exclusive, so adjacent periods never count a record twice. Sales count only
 * when completed, while refunds are filtered by their own date, whatever the date of the original
 * sale.
 */
using System.Globalization;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Reporting;
using Microsoft.EntityFrameworkCore;
namespace CalleLix.Infrastructure.Services;
public sealed class ReportService : IReportService
{
    private readonly IDbContextFactory<PosDbContext> _f;
    public ReportService(IDbContextFactory<PosDbContext> f) => _f = f;
    public async Task<SalesSummary> SummaryAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _f.CreateDbContext();
        // The count of everything loaded minus the completed sales becomes the summary's count of
        // non-completed sales in the range.
        var all = await SaleLoader.LoadAsync(db, db.Sales.AsNoTracking().Where(s => s.CreatedAt >= fromUtc && s.CreatedAt < toUtc));
        var sales = all.Where(s => s.Status == SaleStatus.Completed).ToList();
        var refunds = await db.Refunds.AsNoTracking().Include(r => r.Lines).Where(r => r.CreatedAt >= fromUtc && r.CreatedAt < toUtc).ToListAsync();
        // Refund lines carry no cost of their own, so cost is taken from the sale line each one
        // points back to.
        var srcIds = refunds.SelectMany(r => r.Lines).Select(l => l.SaleLineId).Distinct().ToList();
        var src = await db.SaleLines.AsNoTracking().Where(l => srcIds.Contains(l.Id)).ToDictionaryAsync(l => l.Id);
        // Each line is rounded before summing. A refund line whose source line is missing or has
        // no unit cost subtracts 0, so cost shrinks only for refunds whose cost is known.
        var cost = sales.SelectMany(s => s.Lines).Where(l => l.UnitCost.HasValue).Sum(l => Money.Round(l.Quantity * l.UnitCost!.Value))
            - refunds.SelectMany(r => r.Lines).Sum(l => src.TryGetValue(l.SaleLineId, out var x) && x.UnitCost is decimal c ? Money.Round(l.Quantity * c) : 0m);
        var total = sales.Sum(s => s.Total);
        var refundTotal = refunds.Sum(r => r.Total);
        // Net is sales total minus refunds. Profit is net minus the cost above. Payments and
        // refunds are split into cash and everything else by method.
        return new SalesSummary(sales.Count, all.Count - sales.Count, sales.Sum(s => s.Subtotal), sales.Sum(s => s.DiscountTotal), total, sales.Sum(s => s.VatTotal),
            sales.SelectMany(s => s.Payments).Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount),
            sales.SelectMany(s => s.Payments).Where(p => p.Method != PaymentMethod.Cash).Sum(p => p.Amount),
            refunds.Count, refundTotal,
            refunds.Where(r => r.Method == PaymentMethod.Cash).Sum(r => r.Total), refunds.Where(r => r.Method != PaymentMethod.Cash).Sum(r => r.Total),
            total - refundTotal,
            cost,
            total - refundTotal - cost);
    }
    /// <summary>
    /// Looks up each product's current purchase price once per distinct id, multiplies it by each
    /// quantity, and rounds only the grand total. Unknown product ids price at 0.
    /// </summary>
    private static async Task<decimal> CostAsync(PosDbContext db, IEnumerable<(Guid l, decimal q)> items)
    {
        var list = items.ToList();
        var ids = list.Select(i => i.l).Distinct().ToList();
        var prices = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.PurchasePrice);
        return Money.Round(list.Sum(i => i.q * prices.GetValueOrDefault(i.l)));
    }
    public async Task<List<ProductSalesRow>> ProductSalesAsync(DateTime fromUtc, DateTime toUtc, bool ascending, int take = 50)
    {
        await using var db = _f.CreateDbContext();
        var lines = await db.SaleLines.AsNoTracking().Join(db.Sales.Where(s => s.Status == SaleStatus.Completed && s.CreatedAt >= fromUtc && s.CreatedAt < toUtc), l => l.SaleId, s => s.Id, (l, s) => l).ToListAsync();
        // Refund lines are taken by refund date alone and are not tied to completed sales inside
        // the range.
        var rlines = await db.RefundLines.AsNoTracking().Join(db.Refunds.Where(r => r.CreatedAt >= fromUtc && r.CreatedAt < toUtc), l => l.RefundId, r => r.Id, (l, r) => l).ToListAsync();
        // Inactive products appear only if they sold in the range. An inactive product with
        // refunds but no sales is left out.
        var rows = (await db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id)).Values.Where(p => p.IsActive || lines.Any(l => l.ProductId == p.Id)).Select(p =>
        {
            // Net quantity and total can go negative when refunds in the range exceed sales, for
            // example 2 sold and 5 refunded gives -3.
            var qty = lines.Where(l => l.ProductId == p.Id).Sum(l => l.Quantity) - rlines.Where(l => l.ProductId == p.Id).Sum(l => l.Quantity);
            var total = lines.Where(l => l.ProductId == p.Id).Sum(l => l.Total) - rlines.Where(l => l.ProductId == p.Id).Sum(l => l.Amount);
            // Cost here uses the product's current purchase price, not the unit cost stored on
            // each sale line as the summary does.
            var cost = Money.Round(qty * p.PurchasePrice);
            return new ProductSalesRow(p.Name, qty, total, cost, total - cost);
        });
        // Case-insensitive Turkish comparison breaks quantity ties by product name.
        var tr = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true);
        return (ascending
            ? rows.OrderBy(r => r.Quantity).ThenBy(r => r.Product, tr)
            : rows.OrderByDescending(r => r.Quantity).ThenBy(r => r.Product, tr)).Take(take).ToList();
    }
    /// <summary>
    /// Refunds are credited to the user who recorded the refund. Users with neither sales nor
    /// refunds in the range are dropped.
    /// </summary>
    public async Task<List<CashierRow>> CashiersAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _f.CreateDbContext();
        var sales = await db.Sales.AsNoTracking().Where(s => s.Status == SaleStatus.Completed && s.CreatedAt >= fromUtc && s.CreatedAt < toUtc).ToListAsync();
        var refunds = await db.Refunds.AsNoTracking().Where(r => r.CreatedAt >= fromUtc && r.CreatedAt < toUtc).ToListAsync();
        var users = await db.Users.AsNoTracking().ToListAsync();
        return users.Select(u => new CashierRow(u.DisplayName, sales.Count(s => s.UserId == u.Id), sales.Where(s => s.UserId == u.Id).Sum(s => s.Total),
            sales.Where(s => s.UserId == u.Id).Sum(s => s.DiscountTotal), refunds.Count(r => r.UserId == u.Id), refunds.Where(r => r.UserId == u.Id).Sum(r => r.Total)))
            .Where(r => r.SaleCount > 0 || r.RefundCount > 0).OrderByDescending(r => r.Total).ToList();
    }
    public async Task<List<StockReportRow>> StockAsync()
    {
        await using var db = _f.CreateDbContext();
        var tr = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true);
        var products = await db.Products.AsNoTracking().Where(p => p.IsActive && !p.NoStockTracking).ToListAsync();
        // Negative stock is valued as 0. A product is low only when a critical level above 0 is
        // set, and descending order on that flag puts low items first.
        return products.Select(p => new StockReportRow(p.Name, p.Barcode, p.Stock, p.CriticalStock, p.PurchasePrice,
            Money.Round(Math.Max(0, p.Stock) * p.PurchasePrice), p.CriticalStock > 0 && p.Stock <= p.CriticalStock))
            .OrderByDescending(r => r.Low).ThenBy(r => r.Product, tr).ToList();
    }
    public async Task<List<DiscountRow>> DiscountsAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _f.CreateDbContext();
        var sales = await db.Sales.AsNoTracking().Include(s => s.Lines)
            .Where(s => s.Status == SaleStatus.Completed && s.DiscountTotal > 0 && s.CreatedAt >= fromUtc && s.CreatedAt < toUtc)
            .ToListAsync();
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        var rows = new List<DiscountRow>();
        // Newest sales come first. Within a sale, line-discount rows precede the single
        // cart-discount row, and an unknown user shows as "?".
        foreach (var s in sales.OrderByDescending(s => s.CreatedAt))
        {
            foreach (var l in s.Lines.Where(l => l.LineDiscount > 0))
                rows.Add(new DiscountRow(s.CreatedAt, s.ReceiptSeq, l.ProductName, l.LineDiscount, l.DiscountReason,
                    users.GetValueOrDefault(s.UserId, "?")));
            if (s.CartDiscount > 0)
                rows.Add(new DiscountRow(s.CreatedAt, s.ReceiptSeq, "(Sepet indirimi)", s.CartDiscount, s.DiscountReason,
                    users.GetValueOrDefault(s.UserId, "?")));
        }
        return rows;
    }
}
