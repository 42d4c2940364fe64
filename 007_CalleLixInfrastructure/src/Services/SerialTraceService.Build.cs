/*
 * Builds a read-only trace of one serial unit. It loads the unit's related rows without change
 * tracking: product, purchase supplier and document, sale receipt or sale document, customer,
 * terminal, event log, service cases and replacement links. These are packed into a SerialTrace.
 * Each lookup runs only when its key is set, so a missing link yields null or fallback text. User
 * display names are loaded once and reused for event users and the seller.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

public sealed partial class SerialTraceService
{
    /// <summary>
    /// Tek bir seri kaydının zinciri: alış kaynağı → stok girişi → satış (fiş veya belge) →
    /// olay günlüğü ve servis kayıtları. Olaylar eskiden yeniye sıralıdır. Tarihler yerel saatle.
    /// </summary>
    private static async Task<SerialTrace> BuildAsync(PosDbContext db, SerialUnit u)
    {
        var p = await db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == u.ProductId);
        // Loads every user into an Id-to-DisplayName map once, so event rows and the seller name
        // resolve without further queries.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.DisplayName);

        // Alış: tedarikçi ve belge yalnız kayıtlıysa; yoksa kaynak bilinmiyor.
        var supplier = u.SupplierAccountId is { } sid
            ? await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == sid) : null;
        var purchaseDoc = u.PurchaseDocumentId is { } pdid
            ? await db.TradeDocuments.AsNoTracking().FirstOrDefaultAsync(d => d.Id == pdid) : null;

        // Satış: fişle (SaleId/SaleLineId) ya da satış belgesiyle (SaleDocumentId).
        var sale = u.SaleId is { } saleId
            ? await db.Sales.AsNoTracking().FirstOrDefaultAsync(s => s.Id == saleId) : null;
        var line = u.SaleLineId is { } lineId
            ? await db.SaleLines.AsNoTracking().FirstOrDefaultAsync(l => l.Id == lineId) : null;
        var saleDoc = u.SaleDocumentId is { } sdid
            ? await db.TradeDocuments.AsNoTracking().FirstOrDefaultAsync(d => d.Id == sdid) : null;
        // Only the first line of the sale document for this product, ordered by LineNo, feeds the
        // unit price; other lines for the same product are ignored.
        var docLine = saleDoc is null ? null : await db.TradeLines.AsNoTracking()
            .Where(l => l.DocumentId == saleDoc.Id && l.ProductId == u.ProductId)
            .OrderBy(l => l.LineNo).FirstOrDefaultAsync();

        // A receipt sale shows its sequence padded to six digits, so 42 becomes #000042; otherwise
        // the sale document number is used, or null with neither.
        string? saleNo = sale is not null ? $"#{sale.ReceiptSeq:D6}" : saleDoc?.No;
        // Birim başına ödenen (indirimler düşülmüş) tutar.
        decimal? salePrice = line is { Quantity: > 0 } ? Money.Round(line.Total / line.Quantity)
            : docLine is { Quantity: > 0 } ? Money.Round(docLine.LineTotal / docLine.Quantity) : null;
        var terminalId = sale?.TerminalId ?? saleDoc?.TerminalId;
        var terminal = terminalId is { } tid
            ? await db.Terminals.AsNoTracking().Where(t => t.Id == tid).Select(t => t.Name).FirstOrDefaultAsync() : null;

        // The customer stored on the unit wins over the receipt's account, which wins over the
        // sale document's account.
        var customerId = u.CustomerAccountId ?? sale?.AccountId ?? saleDoc?.AccountId;
        var customerName = customerId is { } cid
            ? await db.Accounts.AsNoTracking().Where(a => a.Id == cid).Select(a => a.Name).FirstOrDefaultAsync() : null;
        var hasSale = sale is not null || saleDoc is not null;
        // Satış bağı kalsa da iade/değişimle geri alınan ya da stoğa dönen seri satılmış sayılmaz.
        var sold = hasSale && u.Status is SerialStatus.Sold or SerialStatus.InService or SerialStatus.AtSupplier;
        // With a sale but no resolved customer name, a cash-sale label is shown; with no sale, the
        // customer stays empty.
        var customer = customerName ?? (hasSale ? "Peşin satış (cari yok)" : "");

        // The state is computed against the current UTC time; the day count appears in the text
        // only for an active warranty.
        var (state, days) = WarrantyMath.State(u.Status, u.WarrantyStart, u.WarrantyEnd, DateTime.UtcNow);
        var warranty = state switch
        {
            WarrantyState.Active => $"Devam ediyor · {days} gün kaldı",
            WarrantyState.Expired => "Süresi doldu",
            WarrantyState.Ended => "Sona erdi",
            WarrantyState.NotSold => "Henüz satılmadı",
            _ => null,
        };

        // Events are sorted oldest first in memory after loading; a missing user id or one not in
        // the map shows an empty name.
        var events = (await db.SerialEvents.AsNoTracking().Where(e => e.SerialUnitId == u.Id).ToListAsync())
            .OrderBy(e => e.CreatedAt)
            .Select(e => new SerialTraceEvent(Time.Local(e.CreatedAt), EventText(e.Type), e.Detail ?? "",
                e.UserId is { } x && users.TryGetValue(x, out var nm) ? nm : ""))
            .ToList();

        var cases = await db.ServiceCases.AsNoTracking().Where(c => c.SerialUnitId == u.Id)
            .OrderBy(c => c.ReceivedAt).ToListAsync();
        // Distinct supplier ids from all cases are collected so one query fetches their names; a
        // case whose supplier is not found shows an empty name.
        var caseSuppliers = cases.Where(c => c.SupplierAccountId != null).Select(c => c.SupplierAccountId!.Value).Distinct().ToList();
        var supNames = await db.Accounts.AsNoTracking().Where(a => caseSuppliers.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.Name);
        var services = cases.Select(c => new SerialServiceRow(c.Id, c.No, Time.Local(c.ReceivedAt), c.Status, c.Fault,
            c.SupplierAccountId is { } cs ? supNames.GetValueOrDefault(cs, "") : "")).ToList();

        // Each replacement link resolves only to the other unit's serial text, or null when the
        // link is unset or the row is missing.
        var replaces = u.ReplacesSerialUnitId is { } rid
            ? await db.SerialUnits.AsNoTracking().Where(x => x.Id == rid).Select(x => x.Serial).FirstOrDefaultAsync() : null;
        var replacedBy = u.ReplacedBySerialUnitId is { } rbid
            ? await db.SerialUnits.AsNoTracking().Where(x => x.Id == rbid).Select(x => x.Serial).FirstOrDefaultAsync() : null;

        // Purchase date prefers the unit's PurchasedAt and falls back to the purchase document
        // date. The purchase-known flag is true when either the supplier or the document id is
        // set, even if that row was not found.
        return new SerialTrace(
            u.Id, u.Serial, u.Status,
            u.ProductId, p?.Name ?? "?", p?.Brand, p?.Model, p?.Barcode, p?.StockCode,
            u.SupplierAccountId.HasValue || u.PurchaseDocumentId.HasValue,
            supplier?.Id, supplier?.Code ?? "", supplier?.Name ?? "Bilinmiyor",
            purchaseDoc?.No, purchaseDoc?.Id,
            u.PurchasedAt is { } pa ? Time.Local(pa) : purchaseDoc is not null ? Time.Local(purchaseDoc.DocDate) : null,
            u.PurchasePrice, u.PurchaseSourceNote,
            sold, customer, customerId, saleNo,
            u.SoldAt is { } sa ? Time.Local(sa) : null, salePrice,
            u.SoldByUserId is { } sb ? users.GetValueOrDefault(sb) : null, terminal,
            u.WarrantyStart is { } ws ? Time.Local(ws) : null,
            u.WarrantyEnd is { } we ? Time.Local(we) : null, warranty,
            events, services, replaces, replacedBy);
    }
}
