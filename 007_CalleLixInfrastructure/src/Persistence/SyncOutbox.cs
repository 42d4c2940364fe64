/*
 * Holds process-wide sync switches and maps domain entities to sync records. SyncOutboxState keeps
 * an enabled flag per database file, keyed by full path without regard to case. It also keeps an
 * async-flow flag that FromHq raises until the returned object is disposed, and Suppressed reads
 * that flag. SyncMap copies sales, refunds, transfers and products field by field into their sync
 * record types.
 */
using System.Collections.Concurrent;
using CalleLix.Application;
using CalleLix.Domain;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Persistence;

public static class SyncOutboxState
{
    private static readonly ConcurrentDictionary<string, bool> On =
        new(StringComparer.OrdinalIgnoreCase);

    private static string Key(string dataSource) => Path.GetFullPath(dataSource);

    /// <summary>
    /// Returns false for a null or empty path and for any path never passed to Set.
    /// </summary>
    public static bool IsEnabled(string dataSource) =>
        !string.IsNullOrEmpty(dataSource) && On.TryGetValue(Key(dataSource), out var on) && on;

    /// <summary>
    /// Relative and absolute forms of the same file share one entry, because both are resolved
    /// through GetFullPath first.
    /// </summary>
    public static void Set(string dataSource, bool enabled) => On[Key(dataSource)] = enabled;

    private static readonly AsyncLocal<bool> Suppress = new();

    public static bool Suppressed => Suppress.Value;

    public static IDisposable FromHq()
    {
        // Because this method is synchronous, the value stays visible to the caller and flows into
        // async work that the caller starts afterward.
        Suppress.Value = true;
        return new Restore();
    }

    private sealed class Restore : IDisposable
    {
        public void Dispose() => Suppress.Value = false;
    }
}

public static class SyncMap
{
    public static SyncSale Sale(Sale s) => new(
        s.Id, s.ReceiptSeq, s.CreatedAt, s.Status, s.Subtotal, s.DiscountTotal,
        s.VatTotal, s.Total, s.RefundedTotal, s.TerminalId, s.UserId, s.AccountId, s.CancelledAt,
        s.Lines.Count == 0 ? null : s.Lines.Select(l => new SyncSaleLine(l.Id, l.ProductId, l.ProductName,
            l.Quantity, l.UnitPrice, l.VatRate, l.Discount, l.Total, l.UnitCost,
            l.CampaignId, l.CampaignDiscount)).ToList(),
        s.Payments.Count == 0 ? null : s.Payments.Select(p => new SyncPayment(p.Method, p.Amount)).ToList());

    public static SyncRefund Refund(Refund r) => new(
        r.Id, r.RefundSeq, r.SaleId, r.CreatedAt, r.Method, r.Total, r.Reason, r.TerminalId,
        r.Lines.Count == 0 ? null : r.Lines.Select(l => new SyncRefundLine(
            l.ProductId, l.ProductName, l.Quantity, l.Amount, l.Restocked)).ToList());

    public static SyncTransfer Transfer(StockTransfer t) => new(
        t.Id, t.TransferNo, t.FromBranchId, t.FromBranchCode, t.FromBranchName,
        t.ToBranchId, t.ToBranchCode, t.ToBranchName, t.Status, t.CreatedAt, t.CreatedBy,
        t.ReceivedAt, t.ReceivedBy, t.Note, t.ReceiveNote,
        t.Lines.Select(l => new SyncTransferLine(l.Id, l.Barcode, l.StockCode, l.ProductName,
            l.Quantity, l.ReceivedQuantity, l.UnitCost)).ToList());

    public static SyncProduct Product(Product p) => new(
        p.Id, p.Name, p.Barcode, p.StockCode, p.CategoryId, p.SalePrice, p.PurchasePrice,
        p.VatRate, p.Unit, p.Stock, p.CriticalStock, p.IsActive);
}
