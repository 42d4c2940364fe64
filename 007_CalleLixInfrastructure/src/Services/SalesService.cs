/*
 * Reads point-of-sale sales for history and filtered search, and cancels completed sales. Every
 * method opens its own short-lived database context from the injected factory, so calls share no
 * state except that factory. The read paths load sales without change tracking and resolve user,
 * account and terminal names through in-memory dictionaries, building display text with
 * PaymentText and SaleLabels. Cancellation runs inside one transaction: it validates the sale,
 * marks it cancelled, restores stock, posts cash and account reversals, writes an audit entry, and
 * then saves once and commits.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

public sealed class SalesService : ISalesService
{
    /// <summary>
    /// Context factory; each method creates and disposes its own context from it.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _f;

    public SalesService(IDbContextFactory<PosDbContext> f)
    {
        _f = f;
    }

    /// <summary>Tarih aralığındaki satışlar, yeniden eskiye.</summary>
    public async Task<List<SaleRow>> GetHistoryAsync(DateTime fromUtc, DateTime toUtc, int take = 500)
    {
        await using var db = _f.CreateDbContext();
        // The range is half-open, from fromUtc inclusive to toUtc exclusive. Rows come newest
        // first, capped at take, and payments are included so PaymentText can label them.
        var rows = await db.Sales.AsNoTracking()
            .Include(s => s.Payments)
            .Where(s => s.CreatedAt >= fromUtc && s.CreatedAt < toUtc)
            .OrderByDescending(s => s.CreatedAt).Take(take).ToListAsync();
        // Every user is loaded into a dictionary; a sale whose user id is missing shows "?".
        var users = await db.Users.AsNoTracking()
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        return rows.Select(s => new SaleRow(s.Id, s.ReceiptSeq, Time.Local(s.CreatedAt),
                s.Total, s.Status,
                users.GetValueOrDefault(s.UserId, "?"),
                PaymentText(s.Payments))).ToList();
    }

    /// <summary>Çok filtreli satış araması — YALNIZ okur, para/stok izine dokunmaz. Satış
    /// DB'de süzülür (tarih+kullanıcı+terminal+durum+ödeme); metin arama normalize anahtarla
    /// — fiş no, ürün adı, barkod, stok kodu, seri numarası, kasiyer ve cari eşleşmesi.</summary>
    public async Task<SalesPage> SearchAsync(SalesQuery q)
    {
        await using var db = _f.CreateDbContext();
        // This dictionary serves both for cashier names in the rows and for matching the search
        // text against normalized display names.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);

        IQueryable<Sale> qry = db.Sales.AsNoTracking()
            .Where(s => s.CreatedAt >= q.FromUtc && s.CreatedAt < q.ToUtc);
        if (q.UserId is { } uid) qry = qry.Where(s => s.UserId == uid);
        if (q.TerminalId is { } tid) qry = qry.Where(s => s.TerminalId == tid);
        // Refunded is tested through RefundedTotal > 0 rather than status, so a partially refunded
        // sale that is still Completed matches. Any other filter value leaves the query
        // unfiltered.
        qry = q.Status switch
        {
            SaleStatusFilter.Completed => qry.Where(s => s.Status == SaleStatus.Completed),
            SaleStatusFilter.Cancelled => qry.Where(s => s.Status == SaleStatus.Cancelled),
            SaleStatusFilter.Refunded => qry.Where(s => s.RefundedTotal > 0),
            _ => qry
        };
        // Card covers both integrated and external manual card payments; a sale with mixed
        // payments can match more than one filter.
        qry = q.Payment switch
        {
            PaymentFilter.Cash => qry.Where(s => s.Payments.Any(p => p.Method == PaymentMethod.Cash)),
            PaymentFilter.Card => qry.Where(s => s.Payments.Any(p => p.Method == PaymentMethod.CardIntegrated
                || p.Method == PaymentMethod.CardExternalManual)),
            PaymentFilter.Account => qry.Where(s => s.Payments.Any(p => p.Method == PaymentMethod.Account)),
            _ => qry
        };

        // Null text becomes empty, which skips text matching entirely.
        var raw = (q.Text ?? "").Trim();
        if (raw.Length > 0)
        {
            var key = TextNormalizer.Normalize(raw);
            // "#" ön eki atılır; pozitif sayı ise fiş numarası olarak da aranır
            var seq = long.TryParse(raw.TrimStart('#'), out var n) && n > 0 ? n : (long?)null;
            // kısa sayı: yalnız fiş no + tam barkod/stok kodu eşleşmesi
            var seqOnly = seq.HasValue && raw.TrimStart('#').Length <= 6;
            // Example: "#1234" parses to 1234 and has 4 characters, so seqOnly is true; "1234567"
            // still searches receipt 1234567 but also runs the full text search; "0" or "-5" gives
            // no receipt number.
            var userIds = seqOnly
                ? new List<Guid>()
                : users.Where(u => TextNormalizer.Normalize(u.Value).Contains(key)).Select(u => u.Key).ToList();
            // Phone matching needs at least 4 digits from the text and compares them with the
            // stored phone after spaces are removed.
            var digits = new string(raw.Where(char.IsDigit).ToArray());
            var accountIds = seqOnly
                ? new List<Guid>()
                : await db.Accounts.AsNoTracking()
                    .Where(a => a.SearchKey.Contains(key) || a.Code == raw ||
                                (digits.Length >= 4 && a.Phone != null && a.Phone.Replace(" ", "")
                                    .Contains(digits)))
                    .Select(a => a.Id).Take(500).ToListAsync();
            IQueryable<Product> prodMatch = db.Products.AsNoTracking();
            // A short number matches products only by exact barcode or stock code. Otherwise the
            // normalized search key, exact codes and a barcode prefix also match.
            prodMatch = seqOnly
                ? prodMatch.Where(p => p.Barcode == raw || p.StockCode == raw)
                : prodMatch.Where(p => p.SearchKey.Contains(key) || p.Barcode == raw ||
                                       p.StockCode == raw || (p.Barcode != null && p.Barcode.StartsWith(raw)));
            // At most 500 matching products are used, so a very broad text can leave out sales of
            // further matches.
            var productIds = await prodMatch.Select(p => p.Id).Take(500).ToListAsync();
            // When no product matched, the line check is dropped and only the receipt number is
            // compared.
            if (seqOnly)
                qry = productIds.Count != 0
                    ? qry.Where(s => s.ReceiptSeq == seq || s.Lines.Any(l => productIds.Contains(l.ProductId)))
                    : qry.Where(s => s.ReceiptSeq == seq);
            else
            {
                // Bracket, percent and underscore characters are stripped so the text is matched
                // literally inside the LIKE pattern; "AB_1%" becomes "%AB1%".
                var like = "%" + raw.Replace("[", "").Replace("%", "").Replace("_", "") + "%";
                // The conditions are OR'ed: a receipt, cashier, account, product or serial match
                // is enough for a sale to qualify.
                qry = qry.Where(s => (seq != null && s.ReceiptSeq == seq)
                    || userIds.Contains(s.UserId)
                    || (s.AccountId != null && accountIds.Contains(s.AccountId.Value))
                    || s.Lines.Any(l => productIds.Contains(l.ProductId)
                        || (l.Serials != null && EF.Functions.Like(l.Serials, like))));
            }
        }

        // Summary figures cover the whole filtered set before paging; only three columns per sale
        // are loaded for them. The refunded total sums across all statuses, while the sales total
        // counts Completed only.
        var byStatus = await qry.Select(s => new { s.Status, s.Total, s.RefundedTotal }).ToListAsync();
        var completed = byStatus.Where(t => t.Status == SaleStatus.Completed).ToList();
        // Unknown sort values fall back to creation time, descending unless Descending is false.
        var sorted = (q.Sort, q.Descending) switch
        {
            (SaleSort.Receipt, true) => qry.OrderByDescending(s => s.ReceiptSeq),
            (SaleSort.Receipt, false) => qry.OrderBy(s => s.ReceiptSeq),
            (SaleSort.Total, true) => qry.OrderByDescending(s => s.Total).ThenByDescending(s => s.CreatedAt),
            (SaleSort.Total, false) => qry.OrderBy(s => s.Total).ThenByDescending(s => s.CreatedAt),
            (_, false) => qry.OrderBy(s => s.CreatedAt),
            _ => qry.OrderByDescending(s => s.CreatedAt)
        };
        // Sayfalama SQL'de (Skip/Take) — tüm filtreli set RAM'e gelmez.
        var rows = await sorted.Skip(Math.Max(0, q.Skip)).Take(Math.Clamp(q.Take, 1, 1000))
            .Include(s => s.Payments).Include(s => s.Lines).ToListAsync();

        // Customer names are fetched only for accounts that appear on this page.
        var custIds = rows.Where(s => s.AccountId.HasValue)
            .Select(s => s.AccountId!.Value).Distinct().ToList();
        var customers = custIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Accounts.AsNoTracking().Where(a => custIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Name);
        var terminals = await db.Terminals.AsNoTracking()
            .ToDictionaryAsync(t => t.Id, t => t.Name);
        // Turkish-culture, case-insensitive ordering of product names before the first two are
        // picked for the label.
        var trCompare = StringComparer.Create(
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true);
        string Labels(List<SaleLine> all) => SaleLabels(all.OrderBy(l => l.ProductName, trCompare).ToList());
        // An account or terminal id with no matching record yields a null name.
        var list = rows.Select(s => new SaleListRow(s.Id, s.ReceiptSeq, Time.Local(s.CreatedAt),
                s.Total, s.Status, users.GetValueOrDefault(s.UserId, "?"),
                PaymentText(s.Payments),
                s.AccountId is { } a ? customers.GetValueOrDefault(a) : null,
                Labels(s.Lines), s.RefundedTotal,
                s.TerminalId is { } tm ? terminals.GetValueOrDefault(tm) : null)).ToList();
        return new SalesPage(list, byStatus.Count, completed.Count,
            completed.Sum(t => t.Total), byStatus.Count(t => t.Status == SaleStatus.Cancelled), byStatus.Sum(t => t.RefundedTotal));
    }

    /// <summary>
    /// Labels are de-duplicated and joined with " + "; two cash payments and one integrated card
    /// give "Nakit + Kart (yazarkasa)". Any method other than the three named gets the external
    /// card label, and no payments give an empty string.
    /// </summary>
    public static string PaymentText(IEnumerable<Payment> payments) => string.Join(" + ",
        payments.Select(p => p.Method switch
        {
            PaymentMethod.Cash => "Nakit",
            PaymentMethod.CardIntegrated => "Kart (yazarkasa)",
            PaymentMethod.Account => "Cari (veresiye)",
            _ => "Kart (harici)"
        }).Distinct());

    /// <summary>
    /// Returns null when no sale has this id; the result is untracked, so changes to it are not
    /// saved.
    /// </summary>
    public async Task<Sale?> GetAsync(Guid id)
    {
        await using var db = _f.CreateDbContext();
        return await db.Sales.AsNoTracking().Include(s => s.Lines).Include(s => s.Payments)
            .FirstOrDefaultAsync(s => s.Id == id);
    }

    /// <summary>
    /// Permission and reason are checked before any database work starts.
    /// </summary>
    public async Task CancelAsync(Guid saleId, string reason, SessionUser by)
    {
        if (!by.Can(Permission.CancelSale)) throw new PosException("Satış iptali için yetkiniz yok.");
        if (string.IsNullOrWhiteSpace(reason)) throw new PosException("İptal nedeni gerekli.");

        await using var db = _f.CreateDbContext();
        // All changes below commit together; if an exception is thrown before CommitAsync,
        // disposing the transaction rolls it back.
        await using var tx = await db.Database.BeginTransactionAsync();

        // The sale is loaded with tracking so the status fields set below are saved.
        var sale = await db.Sales.Include(s => s.Lines).Include(s => s.Payments)
                       .FirstOrDefaultAsync(s => s.Id == saleId)
                   ?? throw new PosException("Satış bulunamadı.");
        // Only a completed sale with no refunds and no completed fiscal document can be cancelled.
        if (sale.Status != SaleStatus.Completed)
            throw new PosException("Yalnızca tamamlanmış satış iptal edilebilir.");
        if (sale.RefundedTotal > 0)
            throw new PosException("İadesi yapılmış satış iptal edilemez; kalan ürünler için iade kullanın.");
        if (await db.FiscalTransactions.AnyAsync(t => t.SaleId == saleId &&
            t.State == FiscalState.Completed))
            throw new PosException("Mali belgesi düzenlenmiş satış iptal edilemez; iade prosedürü gerekir.");
        sale.Status = SaleStatus.Cancelled;
        sale.CancelledAt = DateTime.UtcNow;
        sale.CancelReason = reason.Trim();
        sale.CancelledByUserId = by.Id;

        // Lines are grouped by product, so repeated lines of one product produce one movement with
        // the summed quantity. Bundles go through BundleStock with direction +1; products that are
        // missing or untracked are skipped.
        foreach (var grp in sale.Lines.GroupBy(l => l.ProductId))
        {
            var p = await db.Products.FindAsync(grp.Key);
            if (p is { IsBundle: true })
                await BundleStock.ApplyAsync(db, p, grp.Sum(l => l.Quantity), +1,
                    StockMovementType.SaleCancel, sale.Id, by.Id, $"İptal #{sale.ReceiptSeq:D6}: {reason}",
                    DateTime.Today);
            else if (p is { NoStockTracking: false })
            {
                var qty = grp.Sum(l => l.Quantity);
                p.Stock += qty;
                db.StockMovements.Add(new StockMovement
                {
                    ProductId = p.Id, Quantity = qty, Type = StockMovementType.SaleCancel,
                    SaleId = sale.Id, UserId = by.Id,
                    Reason = $"İptal #{sale.ReceiptSeq:D6}: {reason}"
                });
                // For lot-tracked products, the lot consumption recorded for this sale is reversed
                // as well.
                if (p.TrackLots)
                    await LotStock.RestoreAsync(db, sale.Id, p.Id, qty); // lot tüketimi ters çevrilir
            }
        }

        // Kasa etkisi: kasaya giren nakdi çıkan olarak geri al
        var cash = sale.Payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);
        // The net cash taken is posted as a negative amount to the shift ShiftHelper returns for
        // the cancelling user.
        if (cash > 0)
        {
            var shiftId = await ShiftHelper.GetOrOpenAsync(db, by.Id);
            db.CashMovements.Add(new CashMovement
            {
                ShiftId = shiftId,
                SaleId = sale.Id,
                Type = CashMovementType.SaleCancelCash,
                Amount = -cash,
                UserId = by.Id,
                Description = $"İptal #{sale.ReceiptSeq:D6}"
            });
        }

        await SerialRules.CancelSaleAsync(db, sale, by.Id, reason.Trim());
        // The first account debit for this sale is reversed by a credit of the same amount, linked
        // through ReversalOfId.
        var debit = await db.AccountTransactions
            .FirstOrDefaultAsync(t => t.SaleId == sale.Id &&
                t.Type == AccountTxType.Sale);
        if (debit != null)
        {
            db.AccountTransactions.Add(new AccountTransaction
            {
                AccountId = debit.AccountId,
                Type = AccountTxType.Reversal,
                Credit = debit.Debit,
                SaleId = sale.Id,
                ReversalOfId = debit.Id,
                UserId = by.Id,
                Description = $"Satış iptali #{sale.ReceiptSeq:D6}: {reason.Trim()}"
            });
        }
        // The audit detail keeps the reason as entered, untrimmed.
        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id,
            Action = "Satış iptali",
            Detail = $"#{sale.ReceiptSeq:D6}: {reason}"
        });

        // A single save writes every change; commit follows only after it succeeds.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// Three lines named A, B and C give "A, B +1"; no lines give an empty string.
    /// </summary>
    internal static string SaleLabels(List<SaleLine> lines) => lines.Count switch
    {
        0 => "",
        1 => lines[0].ProductName,
        2 => lines[0].ProductName + ", " + lines[1].ProductName,
        _ => $"{lines[0].ProductName}, {lines[1].ProductName} +{lines.Count - 2}"
    };
}
