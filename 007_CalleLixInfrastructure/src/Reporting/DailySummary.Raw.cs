using Microsoft.EntityFrameworkCore;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;

namespace CalleLix.Infrastructure.Reporting;

public static partial class DailySummary
{
    /// <summary>
    /// Reads <c>[fromUtc, toUtc)</c> from the tables and folds it into one <see cref="DayAgg"/> per
    /// business day, by the same rules as the exact report path: completed sales by CreatedAt,
    /// cancelled sales counted on their own day, refunds by their own date with the source line's
    /// unit cost, and cancellations credited to the canceller on the day of CancelledAt.
    /// </summary>
    private static async Task<Dictionary<DateTime, DayAgg>> RawAsync(PosDbContext db, DateTime fromUtc, DateTime toUtc, int h)
    {
        var result = new Dictionary<DateTime, DayAgg>();
        DayAgg Of(DateTime utc)
        {
            var d = DayOf(utc, h);
            return result.TryGetValue(d, out var a) ? a : result[d] = new DayAgg();
        }

        var sales = await SaleLoader.LoadAsync(db,
            db.Sales.AsNoTracking().Where(s => s.CreatedAt >= fromUtc && s.CreatedAt < toUtc));
        foreach (var s in sales)
        {
            if (s.Status == SaleStatus.Cancelled) { Of(s.CreatedAt).Cancelled++; continue; }
            // Drafts and sales still waiting for the fiscal device are not sales yet.
            if (s.Status != SaleStatus.Completed) continue;
            var a = Of(s.CreatedAt);
            a.Sales++;
            a.Subtotal += s.Subtotal; a.Discount += s.DiscountTotal; a.Net += s.Total; a.Vat += s.VatTotal;
            foreach (var p in s.Payments)
            {
                switch (p.Method)
                {
                    case PaymentMethod.Cash: a.CashN++; a.Cash += p.Amount; break;
                    case PaymentMethod.CardExternalManual: a.CardManualN++; a.CardManual += p.Amount; break;
                    case PaymentMethod.CardIntegrated: a.CardIntegratedN++; a.CardIntegrated += p.Amount; break;
                    case PaymentMethod.Account: a.AccountN++; a.Account += p.Amount; break;
                }
            }
            var u = a.User(s.UserId);
            u.Count++; u.Total += s.Total; u.Disc += s.DiscountTotal;
            foreach (var l in s.Lines)
            {
                // Only lines with a unit cost frozen at sale time enter revenue and cost.
                if (l.UnitCost is { } c) { a.Revenue += l.Total; a.Cost += Money.Round(l.Quantity * c); }
                else a.Missing++;
                a.Product(l.ProductId).AddLine(s.Id, l.ProductName, l.Quantity, l.Total, l.UnitCost);
            }
        }

        var refunds = await db.Refunds.AsNoTracking().Include(r => r.Lines)
            .Where(r => r.CreatedAt >= fromUtc && r.CreatedAt < toUtc).ToListAsync();
        var ids = refunds.SelectMany(r => r.Lines).Select(l => l.SaleLineId).Distinct().ToList();
        // Source sale lines are read whatever their date, for the unit cost of the refunded goods.
        var src = await db.SaleLines.AsNoTracking().Where(l => ids.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.UnitCost);
        foreach (var r in refunds)
        {
            var a = Of(r.CreatedAt);
            a.Refunds++; a.RefundTotal += r.Total;
            switch (r.Method)
            {
                case PaymentMethod.Cash: a.RefundCash += r.Total; break;
                case PaymentMethod.CardExternalManual: a.RefundCardManual += r.Total; break;
                case PaymentMethod.CardIntegrated: a.RefundCardIntegrated += r.Total; break;
                case PaymentMethod.Account: a.RefundAccount += r.Total; break;
            }
            var u = a.User(r.UserId);
            u.RefCount++; u.RefTotal += r.Total;
            foreach (var l in r.Lines)
            {
                var cost = src.GetValueOrDefault(l.SaleLineId);
                if (cost is { } c) { a.Revenue -= l.Amount; a.Cost -= Money.Round(l.Quantity * c); }
                a.Product(l.ProductId).AddRefund(r.CreatedAt, l.ProductName, l.Quantity, l.Amount, cost);
            }
        }

        var cancels = await db.Sales.AsNoTracking()
            .Where(s => s.CancelledAt >= fromUtc && s.CancelledAt < toUtc && s.CancelledByUserId != null)
            .Select(s => new { At = s.CancelledAt!.Value, By = s.CancelledByUserId!.Value }).ToListAsync();
        foreach (var c in cancels) Of(c.At).User(c.By).Cancels++;

        return result;
    }
}
