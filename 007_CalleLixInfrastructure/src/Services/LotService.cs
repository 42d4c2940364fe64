/*
 * Manages lot-tracked stock: receiving quantities into lots, listing a product's lots, building
 * one lot's movement history, finding near-expiry or expired lots, and writing off expired lots as
 * waste. Each public method opens its own short-lived context from the factory and saves at most
 * once. Receiving and write-off both require the StockChange permission, keep product Stock in
 * step with lot Remaining and log a stock movement. MovementsAsync finds write-offs by the reason
 * prefix WriteOffExpiredAsync writes, so those two string formats must stay identical.
 */
using System.Linq.Expressions;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

public sealed class LotService(IDbContextFactory<PosDbContext> f) : ILotService
{
    /// <summary>
    /// Days left and expired flag are computed against the caller's date, so one listing uses a
    /// single consistent day.
    /// </summary>
    private static LotInfo Info(StockLot l, string name, DateTime today) =>
        new(l.Id, l.ProductId, name, l.LotNo, l.ExpiryDate, l.Remaining,
            LotRules.DaysLeft(l.ExpiryDate, today), LotRules.IsExpired(l.ExpiryDate, today));

    public async Task<LotInfo> ReceiveAsync(LotReceipt r, Guid? userId)
    {
        if (r.Quantity <= 0m) throw new PosException("Lot miktarı sıfırdan büyük olmalı.");
        // A null lot number becomes empty and fails the length check; trimming makes " A1 " and
        // "A1" the same lot.
        var no = (r.LotNo ?? "").Trim();
        if (no.Length is > 40 or 0) throw new PosException("Lot numarası 1–40 karakter olmalı.");

        await using var db = f.CreateDbContext();
        await Authz.RequireAsync(db, userId, Permission.StockChange, "Lot girişi");

        var p = await db.Products.FindAsync(r.ProductId) ?? throw new PosException("Ürün bulunamadı.");
        if (p.TrackSerial || p.IsBundle || p.IsService)
            throw new PosException("Seri takipli ürün, set veya hizmet kaleminde lot takibi yapılamaz.");
        if (p.NoStockTracking)
            throw new PosException("Stoksuz satış ürününde lot takibi yapılamaz.");

        // Expiry is cut to its date part so lots match regardless of time; a null expiry matches
        // only lots that also have none.
        var exp = r.ExpiryDate?.Date;
        // Only a lot with stock left is reused, so an emptied lot with the same number and expiry
        // gets a fresh row. Example: receiving 5 into lot A1 with 3 left gives Remaining 8 and
        // raises Received by 5.
        var existing = await db.StockLots.FirstOrDefaultAsync(l =>
            l.ProductId == p.Id && l.LotNo == no && l.ExpiryDate == exp && l.Remaining > 0);
        StockLot lot;
        if (existing is not null) { existing.Remaining += r.Quantity; existing.Received += r.Quantity; lot = existing; }
        else
        {
            db.StockLots.Add(lot = new StockLot
            {
                ProductId = p.Id, LotNo = no, ExpiryDate = exp,
                Received = r.Quantity, Remaining = r.Quantity,
                SupplierAccountId = r.SupplierAccountId, Note = r.Note
            });
        }

        p.Stock += r.Quantity;
        // Any lot receipt switches the product to lot tracking; nothing here turns it back off.
        p.TrackLots = true;
        db.StockMovements.Add(new StockMovement
        {
            ProductId = p.Id, Quantity = r.Quantity, Type = StockMovementType.Adjustment,
            UserId = userId, Reason = "Lot girişi " + no + (exp is { } e ? $" SKT {e:dd.MM.yyyy}" : "")
        });
        await db.SaveChangesAsync();
        return Info(lot, p.Name, DateTime.Today);
    }

    public async Task<IReadOnlyList<LotInfo>> LotsAsync(Guid productId, bool includeEmpty = false)
    {
        await using var db = f.CreateDbContext();
        // An unknown product yields an empty name rather than an error.
        var name = await db.Products.AsNoTracking().Where(p => p.Id == productId)
            .Select(p => p.Name).FirstOrDefaultAsync() ?? "";
        var rows = await db.StockLots.AsNoTracking()
            .Where(l => l.ProductId == productId && (includeEmpty || l.Remaining > 0))
            .ToListAsync();
        var today = DateTime.Today;
        // LotRules.Fefo orders the rows using expiry date and receipt time as its keys.
        return LotRules.Fefo(rows, l => l.ExpiryDate, l => l.ReceivedAt).Select(l => Info(l, name, today)).ToList();
    }

    public async Task<IReadOnlyList<LotMovement>> MovementsAsync(Guid lotId)
    {
        await using var db = f.CreateDbContext();
        var lot = await db.StockLots.AsNoTracking().FirstOrDefaultAsync(l => l.Id == lotId)
                  ?? throw new PosException("Lot bulunamadı.");
        // The receipt row shows the total Received, including later top-ups merged by
        // ReceiveAsync, all at the lot's first receipt time.
        var rows = new List<LotMovement>
        {
            new(lot.ReceivedAt.ToLocalTime(), "Giriş", lot.Received, "Lot " + lot.LotNo + " girişi")
        };
        var cons = await db.LotConsumptions.AsNoTracking().Where(c => c.LotId == lotId).ToListAsync();
        var saleIds = cons.Select(c => c.SaleId).ToList();
        var sales = await db.Sales.AsNoTracking().Where(s => saleIds.Contains(s.Id))
            .Select(s => new { s.Id, s.ReceiptSeq, s.CreatedAt })
            .ToDictionaryAsync(s => s.Id);
        foreach (var c in cons)
        {
            var s = sales.GetValueOrDefault(c.SaleId);
            // A consumption whose sale is not found is stamped with the current time and gets no
            // receipt number.
            var at = s?.CreatedAt.ToLocalTime() ?? DateTime.Now;
            // Receipt numbers are zero-padded to six digits, e.g. 42 becomes #000042.
            var no = s is null ? "" : $"#{s.ReceiptSeq:D6}";
            rows.Add(new LotMovement(at, "Satış", -c.Quantity, "Satış " + no));
            // Restored quantity appears as its own positive row at the sale's time.
            if (c.Restored > 0m)
                rows.Add(new LotMovement(at, "İade/iptal", c.Restored, "Satış " + no + " iptal/iade"));
        }
        // Waste rows are linked to the lot only through the reason text; the trailing ": " keeps
        // lot "A1" from matching "A10".
        var moves = await db.StockMovements.AsNoTracking()
            .Where(m => m.ProductId == lot.ProductId
                        && m.Type == StockMovementType.Waste
                        && m.Reason != null && m.Reason.StartsWith("SKT geçmiş lot " + lot.LotNo + ": "))
            .ToListAsync();
        foreach (var m in moves)
            rows.Add(new LotMovement(m.CreatedAt.ToLocalTime(), "Fire", m.Quantity, m.Reason ?? "Fire"));
        return rows.OrderBy(x => x.At).ToList();
    }

    private async Task<List<LotInfo>> QueryAsync(Func<StockLot, bool> pred, DateTime today)
    {
        await using var db = f.CreateDbContext();
        // The predicate is a plain delegate, so it runs in memory after loading every lot with
        // stock left and an expiry date.
        var rows = (await db.StockLots.AsNoTracking().Where(l => l.Remaining > 0 && l.ExpiryDate != null)
            .ToListAsync()).Where(pred).ToList();
        var ids = rows.Select(l => l.ProductId).Distinct().ToList();
        var names = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);
        // Results are ordered earliest expiry first.
        return rows.OrderBy(l => l.ExpiryDate)
            .Select(l => Info(l, names.GetValueOrDefault(l.ProductId, ""), today)).ToList();
    }

    public async Task<IReadOnlyList<LotInfo>> NearExpiryAsync(int days, DateTime? today = null)
    {
        var t = (today ?? DateTime.Today).Date;
        // Already-expired lots are excluded; a non-expired lot with 5 days left is included when
        // days is 7.
        return await QueryAsync(l => !LotRules.IsExpired(l.ExpiryDate, t)
                                     && LotRules.DaysLeft(l.ExpiryDate, t) <= days, t);
    }

    public async Task<IReadOnlyList<LotInfo>> ExpiredAsync(DateTime? today = null)
    {
        var t = (today ?? DateTime.Today).Date;
        return await QueryAsync(l => LotRules.IsExpired(l.ExpiryDate, t), t);
    }

    public async Task<decimal> WriteOffExpiredAsync(Guid lotId, string? reason, Guid? userId, DateTime? today = null)
    {
        await using var db = f.CreateDbContext();
        var t = (today ?? DateTime.Today).Date;
        await Authz.RequireAsync(db, userId, Permission.StockChange, "Fire düşme");
        var lot = await db.StockLots.FindAsync(lotId) ?? throw new PosException("Lot bulunamadı.");
        // Expiry is checked before the reason, so a non-expired lot is rejected even when no
        // reason is given.
        if (!LotRules.IsExpired(lot.ExpiryDate, t))
            throw new PosException("Yalnızca süresi geçmiş lot fire olarak düşülebilir.");
        if (string.IsNullOrWhiteSpace(reason)) throw new PosException("Fire nedeni gerekli.");
        var p = await db.Products.FindAsync(lot.ProductId) ?? throw new PosException("Ürün bulunamadı.");
        var qty = lot.Remaining;
        // An already-empty lot returns 0 without saving, logging or auditing anything.
        if (qty <= 0m) return 0m;
        lot.Remaining = 0m;
        p.Stock -= qty;
        // This reason format is what MovementsAsync searches for to show the write-off in the
        // lot's history.
        db.StockMovements.Add(new StockMovement
        {
            ProductId = p.Id, Quantity = -qty, Type = StockMovementType.Waste,
            UserId = userId, Reason = "SKT geçmiş lot " + lot.LotNo + ": " + reason.Trim()
        });
        db.AuditLogs.Add(new AuditLog
        {
            UserId = userId, Action = "SKT geçmiş lot fire",
            Detail = $"{p.Name} lot {lot.LotNo}: {qty:0.###}"
        });
        await db.SaveChangesAsync();
        return qty;
    }
}
