/*
 * Applies a branch's pushed sync batch to the HQ database inside one transaction, taking items in
 * ascending sequence order, and returns the highest sequence seen together with per-item
 * rejections. ApplyAsync decides for each item whether to skip, apply or reject it, and
 * ApplyItemAsync upserts one item into the sale, refund, product or transfer tables according to
 * its kind. Failed items are stored in the Rejected table keyed by branch and sequence. A later
 * push that resends such a sequence is retried even when it is at or below the branch's LastSeq.
 * After the loop the branch's sync bookkeeping is updated and the transaction committed.
 */
using System.Text.Json;
using CalleLix.Application;
using CalleLix.Domain;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Hq;

public static class HqIngest
{
    public static async Task<SyncPushResponse> ApplyAsync(HqDbContext db, HqBranch branch, SyncPushRequest req)
    {
        var rejected = new List<SyncRejected>();
        // ack is the highest Seq in the batch, rejected items included; a failure is kept as a
        // Rejected row rather than holding back the acknowledgement. For items 5, 6 and 7 with 6
        // failing, ack is 7.
        long ack = 0;
        var accepted = 0;

        await using var tx = await db.Database.BeginTransactionAsync();

        // Loaded once before the loop and kept current: a successful retry removes its entry and a
        // failure adds one.
        var retry = await db.Rejected.Where(r => r.BranchId == branch.Id).ToDictionaryAsync(r => r.Seq);

        foreach (var it in req.Items.OrderBy(i => i.Seq))
        {
            ack = Math.Max(ack, it.Seq);
            // Already covered by LastSeq and never rejected means the item was applied before, so
            // it is counted as accepted without reapplying. With LastSeq 10, a resent Seq 8 is
            // skipped.
            if (it.Seq <= branch.LastSeq && !retry.ContainsKey(it.Seq))
            {
                accepted++;
                continue;
            }

            try
            {
                await ApplyItemAsync(db, branch, it);
                // Saving after each item confines a failure to that item's own changes.
                await db.SaveChangesAsync();
                if (retry.Remove(it.Seq, out var old)) { db.Rejected.Remove(old); await db.SaveChangesAsync(); }
                accepted++;
            }
            catch (Exception ex) when (ex is JsonException or PosException or InvalidOperationException
                                         or ArgumentException or DbUpdateException)
            {
                // Clearing drops the failed item's pending changes so the next save writes only
                // the rejection. It also detaches the existing Rejected row and the branch, which
                // is why the row is re-attached below and the branch reloaded.
                db.ChangeTracker.Clear();
                var msg = ex is DbUpdateException d ? "veritabanına yazılamadı: " + (d.InnerException?.Message ?? d.Message) : ex.Message;
                if (retry.TryGetValue(it.Seq, out var row)) { db.Rejected.Attach(row); row.Error = msg; row.At = DateTime.UtcNow; }
                else db.Rejected.Add(retry[it.Seq] = new HqRejected { BranchId = branch.Id, Seq = it.Seq, Kind = it.Kind, EntityId = it.EntityId, Error = msg, Payload = it.Payload });
                await db.SaveChangesAsync();
                rejected.Add(new SyncRejected(it.Seq, msg));
                // Reloaded so later items update a tracked branch; unsaved branch changes from the
                // failed item, such as LastSaleAt, are lost.
                branch = await db.Branches.FirstAsync(x => x.Id == branch.Id);
            }
        }

        // Prefers the instance the context already tracks, so the updates below land on it instead
        // of on a second copy of the same key.
        var tracked = db.Branches.Local.FirstOrDefault(x => x.Id == branch.Id) ?? await db.Branches.FirstAsync(x => x.Id == branch.Id);
        branch = tracked;
        // Max keeps LastSeq from moving backwards when a batch holds only older sequences.
        branch.LastSeq = Math.Max(branch.LastSeq, ack);
        branch.LastSyncAt = DateTime.UtcNow;
        // Accepted counts skipped duplicates too; the result is floored at zero.
        branch.PendingAtLastPush = Math.Max(0, req.PendingTotal - accepted);
        branch.AppVersion = req.AppVersion;

        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return new SyncPushResponse(true, ack, rejected, null);
    }

    /// <summary>
    /// Each kind checks that the payload id matches the item's EntityId, then upserts by branch and
    /// id. Changes are only tracked here; the caller saves them.
    /// </summary>
    private static async Task ApplyItemAsync(HqDbContext db, HqBranch branch, SyncItem it)
    {
        var bid = branch.Id;

        switch (it.Kind)
        {
            case "sale":
            {
                var s = SyncJson.Read<SyncSale>(it.Payload);
                if (s.Id != it.EntityId) throw new ArgumentException("Kayıt kimliği içerikle uyuşmuyor.");
                var row = await db.Sales.FindAsync(bid, s.Id);
                if (row is null) { row = new HqSale { BranchId = bid, Id = s.Id }; db.Sales.Add(row); }
                row.ReceiptSeq = s.ReceiptSeq; row.CreatedAt = s.CreatedAt; row.Status = s.Status; row.Subtotal = s.Subtotal;
                row.DiscountTotal = s.DiscountTotal; row.VatTotal = s.VatTotal; row.Total = s.Total;
                row.RefundedTotal = s.RefundedTotal; row.TerminalId = s.TerminalId; row.CancelledAt = s.CancelledAt; row.Seq = it.Seq;

                // A null Lines list leaves stored lines untouched, while a non-null one, even
                // empty, replaces all of them; payments below follow the same rule.
                if (s.Lines is not null)
                {
                    db.SaleLines.RemoveRange(await db.SaleLines.Where(l => l.BranchId == bid && l.SaleId == s.Id).ToListAsync());
                    db.SaleLines.AddRange(s.Lines.Select(l => new HqSaleLine
                    {
                        BranchId = bid, Id = l.Id, SaleId = s.Id, ProductId = l.ProductId, ProductName = l.ProductName,
                        Quantity = l.Quantity, UnitPrice = l.UnitPrice, Discount = l.Discount, Total = l.Total, UnitCost = l.UnitCost,
                    }));
                }
                if (s.Payments is not null)
                {
                    db.Payments.RemoveRange(await db.Payments.Where(p => p.BranchId == bid && p.SaleId == s.Id).ToListAsync());
                    db.Payments.AddRange(s.Payments.Select(p => new HqPayment
                    { BranchId = bid, SaleId = s.Id, Method = p.Method, Amount = p.Amount }));
                }
                // LastSaleAt only moves forward, so an older sale arriving late does not lower it.
                if (branch.LastSaleAt is null || s.CreatedAt > branch.LastSaleAt) branch.LastSaleAt = s.CreatedAt;
                break;
            }
            case "refund":
            {
                var r = SyncJson.Read<SyncRefund>(it.Payload);
                if (r.Id != it.EntityId) throw new ArgumentException("Kayıt kimliği içerikle uyuşmuyor.");
                var row = await db.Refunds.FindAsync(bid, r.Id);
                if (row is null) { row = new HqRefund { BranchId = bid, Id = r.Id }; db.Refunds.Add(row); }
                row.SaleId = r.SaleId; row.RefundSeq = r.RefundSeq; row.CreatedAt = r.CreatedAt;
                row.Method = r.Method; row.Total = r.Total; row.Reason = r.Reason;
                break;
            }
            case "product":
            {
                var p = SyncJson.Read<SyncProduct>(it.Payload);
                if (p.Id != it.EntityId) throw new ArgumentException("Kayıt kimliği içerikle uyuşmuyor.");
                var row = await db.Products.FindAsync(bid, p.Id);
                // An existing product with a higher stored Seq is newer, so a late or retried
                // older update leaves it unchanged; an equal Seq is reapplied.
                if (row is null) { row = new HqProduct { BranchId = bid, Id = p.Id }; db.Products.Add(row); }
                else if (row.Seq > it.Seq) break;
                row.Name = p.Name; row.Barcode = p.Barcode; row.StockCode = p.StockCode; row.SalePrice = p.SalePrice;
                row.PurchasePrice = p.PurchasePrice; row.Stock = p.Stock; row.CriticalStock = p.CriticalStock;
                row.Unit = p.Unit; row.IsActive = p.IsActive; row.UpdatedAt = it.ChangedAt; row.Seq = it.Seq;
                break;
            }
            case "transfer":
            {
                var t = SyncJson.Read<SyncTransfer>(it.Payload);
                if (t.Id != it.EntityId) throw new ArgumentException("Kayıt kimliği içerikle uyuşmuyor.");
                // Transfers are keyed by id alone because one record is shared by the sending and
                // receiving branches.
                var row = await db.Transfers.FindAsync(t.Id);
                if (row is null)
                {
                    // Only the sending branch can create a transfer, and its destination must be
                    // this branch or an active registered branch.
                    if (t.FromBranchId != bid) throw new PosException("Transfer bu şubeden gönderilmemiş; kabul edilmedi.");
                    if (t.ToBranchId != bid && !await db.Branches.AnyAsync(x => x.Id == t.ToBranchId && x.IsActive))
                        throw new PosException("Hedef şube genel merkezde kayıtlı/etkin değil.");
                    db.Transfers.Add(new HqTransfer
                    {
                        Id = t.Id, FromBranchId = bid, ToBranchId = t.ToBranchId, Status = t.Status,
                        CreatedAt = t.CreatedAt, UpdatedAt = DateTime.UtcNow, Payload = it.Payload,
                    });
                }
                else if (bid == row.ToBranchId && row.Status == TransferStatus.InTransit && t.Status != TransferStatus.InTransit)
                {
                    // When the receiving branch moves an in-transit transfer to another status,
                    // only the receipt fields are merged into the stored payload. Each line takes
                    // ReceivedQuantity from the incoming line with the same Id, or null when none
                    // matches.
                    var me = SyncJson.Read<SyncTransfer>(row.Payload);
                    var next = me with
                    {
                        Status = t.Status, ReceivedAt = t.ReceivedAt, ReceivedBy = t.ReceivedBy,
                        ReceiveNote = t.ReceiveNote,
                        Lines = me.Lines.Select(l => l with
                            { ReceivedQuantity = t.Lines.FirstOrDefault(x => x.Id == l.Id)?.ReceivedQuantity }).ToList(),
                    };
                    row.Status = t.Status;
                    row.UpdatedAt = DateTime.UtcNow;
                    row.Payload = SyncJson.Write(next);
                }
                else if (bid != row.FromBranchId && bid != row.ToBranchId)
                    throw new PosException("Başka şubelerin transferi değiştirilemez.");
                // Other pushes on an existing transfer, such as the sender resending it or the
                // receiver after it left InTransit, are accepted without change.
                break;
            }
            default:
                // Any unrecognised kind becomes a rejection for that item.
                throw new PosException("Bilinmeyen kayıt türü: " + it.Kind);
        }
    }
}
