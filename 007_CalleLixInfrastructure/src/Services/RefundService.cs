/*
 * Computes what is still refundable on a sale and records refunds against it, with a new
 * PosDbContext from the factory for each public call. GetRefundableAsync and CreateAsync share
 * RefundableAsync, which adds up the earlier refund lines for each sale line; CreateAsync calls it
 * inside its transaction. CreateAsync checks the request, replays an earlier result for a repeated
 * ClientRequestId, prices and restocks each line, and caps the total by how the sale was paid. It
 * then saves refund, cash, account and audit rows in one SaveChangesAsync before committing.
 * ListAsync reports refunds in a UTC range.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

public sealed class RefundService : IRefundService
{
    /// <summary>
    /// Each method creates and disposes its own context, so no tracked entities carry over between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;

    public RefundService(IDbContextFactory<PosDbContext> f) => _factory = f;

    /// <summary>Bir satıştan iade edilebilir kalanlar.</summary>
    public async Task<List<RefundableLine>> GetRefundableAsync(Guid saleId)
    {
        await using var db = _factory.CreateDbContext();
        return await RefundableAsync(db, saleId);
    }

    private static async Task<List<RefundableLine>> RefundableAsync(PosDbContext db, Guid saleId)
    {
        // A sale with no lines yields empty ids, so both follow-up queries match nothing and the
        // result is an empty list.
        var lines = await db.SaleLines.AsNoTracking().Where(l => l.SaleId == saleId).ToListAsync();
        var ids = lines.Select(l => l.Id).ToList();
        // Refund lines are matched by sale line id, so every earlier refund of this sale counts
        // toward the refunded totals.
        var done = await db.RefundLines.AsNoTracking().Where(r => ids.Contains(r.SaleLineId)).ToListAsync();
        var units = await db.SerialUnits.AsNoTracking().Where(u => u.SaleId == saleId).ToListAsync();
        // Refunded quantity and amount sum every earlier refund line of the sale line. Serials are
        // null for lines without serials, otherwise the sale's units for that line that are Sold
        // or InService, the ones SerialRules.RefundAsync accepts.
        return lines.Select(l => new RefundableLine(
            l.Id, l.ProductId, l.ProductName, l.Quantity,
            done.Where(d => d.SaleLineId == l.Id).Sum(d => d.Quantity),
            l.Total, done.Where(d => d.SaleLineId == l.Id).Sum(d => d.Amount),
            string.IsNullOrWhiteSpace(l.Serials) ? null
                : units.Where(u =>
                    u.SaleLineId == l.Id &&
                    (u.Status == SerialStatus.Sold || u.Status == SerialStatus.InService))
                    .Select(u => new SerialPick(u.Id, u.Serial, Time.Local(u.CreatedAt))).ToList())).ToList();
    }

    /// <summary>
    /// İade/iptalin gerçeği. Kısmi iade doğal olarak hesaplanır
    /// (sonrasındaki iadede alınan kalmaz, kalan tutar güncellenir);
    /// idempotent — tekrar deneme çift kayıt üretemez; nakit iadesi vardiyaya düşer.
    /// </summary>
    public async Task<RefundResult> CreateAsync(RefundRequest r, SessionUser by)
    {
        // These checks need no database, so they run before a context is created.
        if (!by.Can(Permission.Refund))
            throw new PosException("İade yetkiniz yok.");
        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new PosException("İade nedeni gerekli.");
        // Only cash, manual external card and account refunds are accepted; any other method is
        // rejected.
        if (r.Method is not (PaymentMethod.Cash or PaymentMethod.CardExternalManual or PaymentMethod.Account))
            throw new PosException("Geçersiz iade yöntemi.");

        await using var db = _factory.CreateDbContext();

        // Aynı istek tekrar gelirse önceki iade sonucu döner.
        var dup = await db.Refunds.AsNoTracking()
            .FirstOrDefaultAsync(x => x.ClientRequestId == r.ClientRequestId);
        // The final true flag marks a replayed request: the stored id, sequence and total are
        // returned and nothing is written.
        if (dup is not null)
            return new RefundResult(dup.Id, dup.RefundSeq, dup.Total, true);

        // The sale is read, totals are computed and all rows are written inside this transaction.
        await using var tx = await db.Database.BeginTransactionAsync();

        var sale = await db.Sales.FirstOrDefaultAsync(s => s.Id == r.SaleId)
                   ?? throw new PosException("Satış bulunamadı.");
        // Only completed sales can be refunded.
        if (sale.Status != SaleStatus.Completed)
            throw new PosException("İptal edilmiş satışa iade yapılamaz.");

        // Yazarkasa POS ile yapılmış satışın iadesi cihaz üzerinden yapılmalı.
        bool invoiced = await db.FiscalTransactions.AnyAsync(t => t.SaleId == sale.Id);
        // A single fiscal transaction for the sale is enough to block the refund here.
        if (invoiced)
            throw new PosException($"Bu satış yazarkasa POS ile yapılmış. Mali iade cihaz üzerinden yapılmalı; cihaz desteği olmadan iade tamamlanmış sayılmaz.");

        // Kalan hesabı idempotency ile yarış yapmasın (iki dokunmanın ikisi
        // de "kalan tam"ı okuyup birlikte iadesiz kalmasın) diye İŞLEM
        // İÇİNDE hesaplanır.
        var cfg = await RefundableAsync(db, sale.Id);
        var saleLines = cfg.ToDictionary(x => x.SaleLineId);

        // Entries with zero or negative quantity are dropped without error; the request fails only
        // if none remain.
        var lines = r.Lines.Where(l => l.Quantity > 0).ToList();
        if (lines.Count == 0) throw new PosException("İade edilecek ürün seçin.");

        var refund = new Refund
        {
            ClientRequestId = r.ClientRequestId, SaleId = sale.Id,
            UserId = by.Id, Method = r.Method, Reason = r.Reason.Trim()
        };

        foreach (var l in lines)
        {
            if (!saleLines.TryGetValue(l.SaleLineId, out var src))
                throw new PosException("Satış satırı bulunamadı.");
            // The same sale line may appear more than once in one request, so quantity and amount
            // already taken by this refund are subtracted. With 3 left and two entries of 2, the
            // first passes and the second sees 1 left and throws.
            var takenQty = refund.Lines.Where(x => x.SaleLineId == src.SaleLineId).Sum(x => x.Quantity);
            var takenAmount = refund.Lines.Where(x => x.SaleLineId == src.SaleLineId).Sum(x => x.Amount);
            var leftQty = src.RefundableQty - takenQty;
            // Partial quantities are priced as LineTotal × quantity / SoldQty through Money.Round.
            // A quantity equal to what is left takes LineTotal minus everything already refunded,
            // so a 10.00 line sold as 3 and refunded one unit at a time sums to exactly 10.00.
            if (l.Quantity > leftQty)
                throw new PosException($"“{src.Name}” için en fazla {leftQty:0.###} iade edilebilir.");
            // Son parça: kuruş yuvarlaması yüzünden satış toplamı aşılmaz.
            var amount = l.Quantity == leftQty
                ? src.LineTotal - src.RefundedAmount - takenAmount
                : Money.Round(src.LineTotal * l.Quantity / src.SoldQty);
            // Serial handling runs before the line is added and gets the refund being built. Its
            // return value is stored in the line's Serials.
            var serial = await SerialRules.RefundAsync(db, sale, refund, src.SaleLineId, src.Name, l.Quantity, l.SerialIds, l.Restock, by.Id, r.Reason.Trim());
            refund.Lines.Add(new RefundLine
            {
                SaleLineId = src.SaleLineId, ProductId = src.ProductId, ProductName = src.Name,
                Quantity = l.Quantity, Amount = amount, Restocked = l.Restock,
                Serials = serial
            });

            // Stock changes only when the entry asks for restocking; the refund line is recorded
            // either way.
            if (l.Restock)
            {
                var product = await db.Products.FindAsync(src.ProductId);
                // Bundles go through BundleStock. Products that are missing or have
                // NoStockTracking get no stock change.
                if (product is { IsBundle: true })
                    await BundleStock.ApplyAsync(db, product, l.Quantity, 1,
                        StockMovementType.Return, sale.Id, by.Id,
                        $"İade #{sale.ReceiptSeq:D6}: {r.Reason.Trim()}", DateTime.Today);
                else if (product is not null && !product.NoStockTracking)
                {
                    // The stock increase and its movement row are saved with the refund, so they
                    // commit or roll back together.
                    product.Stock += l.Quantity;
                    db.StockMovements.Add(new StockMovement
                    {
                        ProductId = product.Id, Quantity = l.Quantity,
                        Type = StockMovementType.Return, SaleId = sale.Id,
                        UserId = by.Id,
                        Reason = $"İade #{sale.ReceiptSeq:D6}: {r.Reason.Trim()}"
                    });
                    // İade edilen miktar satışın partilerine geri döner.
                    if (product.TrackLots) await LotStock.RestoreAsync(db, sale.Id, product.Id, l.Quantity);
                }
            }
        }
        // The refund total is the sum of the computed line amounts.
        refund.Total = refund.Lines.Sum(l => l.Amount);

        // Cariye iade cari ödenen tutarı, diğer iadeler kalan ödenen tutarı aşamaz.
        var onAccount = await db.Payments.AsNoTracking()
            .Where(p => p.SaleId == sale.Id && p.Method == PaymentMethod.Account).Select(p => p.Amount).ToListAsync();
        // Bu satışa daha önce yapılmış iadeler, yöntemine göre ayrılır.
        var priorRefunds = await db.Refunds.AsNoTracking()
            .Where(x => x.SaleId == sale.Id).Select(x => new { x.Method, x.Total }).ToListAsync();
        var priorAccount = priorRefunds.Where(x => x.Method == PaymentMethod.Account).Sum(x => x.Total);
        var priorOther = priorRefunds.Where(x => x.Method != PaymentMethod.Account).Sum(x => x.Total);
        // For a 100 sale with 40 paid on account and earlier refunds of 10 on account and 20
        // otherwise, accountDue is 30 and cashTotal is 100 − 40 − 20 = 40.
        var accountDue = onAccount.Sum() - priorAccount;
        var cashTotal  = sale.Total - onAccount.Sum() - priorOther;
        if (r.Method == PaymentMethod.Account)
        {
            // An account refund needs both an account on the sale and at least one account
            // payment.
            if (sale.AccountId is null || onAccount.Count == 0)
                throw new PosException("Bu satış veresiye değil; cariye iade yapılamaz.");
            if (refund.Total > accountDue)
                throw new PosException($"Cariye en fazla {accountDue:N2} TL iade edilebilir; kalan tutarı nakit/kart olarak iade edin.");
            db.AccountTransactions.Add(new AccountTransaction
            {
                AccountId = sale.AccountId.Value, Type = AccountTxType.Refund, Credit = refund.Total,
                SaleId = sale.Id, RefundId = refund.Id, UserId = by.Id,
                Description = $"İade (satış #{sale.ReceiptSeq:D6}): {r.Reason.Trim()}"
            });
        }
        else if (refund.Total > cashTotal)
            throw new PosException(
                accountDue > 0
                    ? $"Bu satışın {accountDue:N2} TL'si veresiyedir; nakit/kart olarak en fazla {Math.Max(0, cashTotal):N2} TL iade edilebilir. Kalanı cariye iade edin."
                    : "İade tutarı ödenen tutarı aşamaz.");

        // The refund is tied to the user's shift, which is opened if needed.
        refund.ShiftId = await ShiftHelper.GetOrOpenAsync(db, by.Id);
        // The (long?) cast makes MaxAsync return null on an empty table instead of throwing. null
        // + 1 stays null, so the first refund gets 1.
        refund.RefundSeq = await db.Refunds.MaxAsync(x => (long?)x.RefundSeq) + 1 ?? 1;

        // RefundedTotal grows by each refund's total.
        sale.RefundedTotal += refund.Total;
        db.Refunds.Add(refund);
        // Only cash refunds create a negative cash movement on the shift; card and account refunds
        // do not.
        if (r.Method == PaymentMethod.Cash)
            db.CashMovements.Add(new CashMovement
            {
                ShiftId = refund.ShiftId, SaleId = sale.Id, Type = CashMovementType.Refund,
                Amount = -refund.Total, UserId = by.Id,
                Description = $"İade #{refund.RefundSeq:D6} (satış #{sale.ReceiptSeq:D6})"
            });
        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id, Action = "İade",
            Detail = $"#{refund.RefundSeq:D6} satış #{sale.ReceiptSeq:D6}, {refund.Total:N2} TL, " +
                     $"{(r.Method == PaymentMethod.Cash ? "nakit" : r.Method == PaymentMethod.Account ? "cari hesaba" : "kart (harici terminalden yapılmalı)")}: {r.Reason.Trim()}"
        });

        // Any exception before this point leaves the transaction uncommitted, and it is disposed
        // by await using.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return new RefundResult(refund.Id, refund.RefundSeq, refund.Total, false);
    }

    public async Task<List<RefundRow>> ListAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _factory.CreateDbContext();
        // The range is half-open: fromUtc inclusive, toUtc exclusive, newest first.
        var list = await db.Refunds.AsNoTracking()
            .Where(x => x.CreatedAt >= fromUtc && x.CreatedAt < toUtc)
            .OrderByDescending(x => x.CreatedAt).ToListAsync();
        // Every sale and user is loaded into lookups. A missing sale gives a receipt sequence of 0
        // and a missing user gives "?".
        var seqs = await db.Sales.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.ReceiptSeq);
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        return list.Select(x => new RefundRow(
            x.Id, x.RefundSeq, x.CreatedAt, seqs.GetValueOrDefault(x.SaleId),
            x.Total, x.Method, x.Reason, users.GetValueOrDefault(x.UserId, "?"))).ToList();
    }
}
