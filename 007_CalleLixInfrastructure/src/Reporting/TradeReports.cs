/*
 * Builds read-only report tables covering account balances, open trade documents, daily finance
 * entries, bank transactions, serial units, service cases and supplier shipments. Each public
 * method creates its own context from the injected factory and reads with AsNoTracking. It then
 * loads the needed rows into memory, where it groups, sums and formats them into string rows for a
 * ReportTable, together with a footer summary and a list of amount-column indexes. Shared helpers
 * format money and local-time dates under the Turkish culture, and NamesAsync supplies an
 * account-id-to-name map so rows show names instead of ids. Date ranges are UTC, with an inclusive
 * start and an exclusive end.
 */
using System.Globalization;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Reporting;

/// <summary>
/// Cariler, belge hareketleri, bankalar, gönderim, seri ve servis raporları. Tümü okunur
/// hesaplar; hiçbir ekranın sayısını değiştirmez.
/// </summary>
public sealed class TradeReports
{
    /// <summary>
    /// All numbers and dates use the Turkish culture, so money renders with dot thousand separators
    /// and a comma decimal point, for example 1.234,50.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// A factory rather than one context, so each report call creates and disposes its own context
    /// and calls share no tracking state.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> db;

    public TradeReports(IDbContextFactory<PosDbContext> f) { db = f; }

    /// <summary>
    /// N2 rounds to two decimals with group separators, so 1234.5m becomes 1.234,50; negative
    /// values keep their minus sign.
    /// </summary>
    private static string M(decimal v) => v.ToString("N2", Tr);
    /// <summary>
    /// Converts the stored UTC value to local time through Time.Local and keeps only the date; a
    /// null input yields an empty cell.
    /// </summary>
    private static string D(DateTime? utc) => utc is { } x ? Time.Local(x).ToString("dd.MM.yyyy", Tr) : "";
    /// <summary>
    /// Same local conversion as D, but also shows hours and minutes, and it requires a value.
    /// </summary>
    private static string DT(DateTime utc) => Time.Local(utc).ToString("dd.MM.yyyy HH:mm", Tr);
    /// <summary>
    /// Every type other than Customer or Supplier, including Both, falls through to the combined
    /// label.
    /// </summary>
    private static string TypeText(AccountType t) => t switch
    {
        AccountType.Customer => "Müşteri",
        AccountType.Supplier => "Tedarikçi",
        _ => "Müşteri ve tedarikçi"
    };

    /// <summary>
    /// Loads every account, not only those a report references; callers use GetValueOrDefault so a
    /// missing id gets their own fallback such as "?" or an empty string.
    /// </summary>
    private async Task<Dictionary<Guid, string>> NamesAsync(PosDbContext ctx) =>
        await ctx.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Name);

    /// <summary>Carilerin bakiye durumu — borçlular ve alacaklılar ayrı ayrı.</summary>
    public async Task<ReportTable> BalancesAsync(bool suppliers)
    {
        await using var ctx = db.CreateDbContext();
        // Balances come from AccountService.ListAsync, not from this context; accounts of type
        // Both appear in both the supplier and the customer listing.
        var accounts = (await new AccountService(db).ListAsync())
            .Where(a => suppliers
                ? a.Type is AccountType.Supplier or AccountType.Both
                : a.Type is AccountType.Customer or AccountType.Both)
            .ToList();
        // Puts the stored balance in the viewpoint of the chosen side: suppliers use it as is,
        // customers negate it. A customer with Balance -250 gets 250, which lands in the first
        // amount column.
        decimal Mine(AccountRow a) => suppliers ? a.Balance : -a.Balance;
        // Sorted by the signed figure, largest first; the positive part fills one amount column
        // and the negated negative part fills the other, so at most one of them is non-zero, while
        // the last column keeps the sign.
        var rows = accounts
            .OrderByDescending(Mine)
            .Select(a => new[]
            {
                a.Code, a.Name, TypeText(a.Type), a.Phone ?? "",
                M(Mine(a) > 0 ? Mine(a) : 0),
                M(Mine(a) < 0 ? -Mine(a) : 0),
                M(Mine(a))
            })
            .ToList();
        // The trailing array gives the zero-based positions of the amount columns; the footer sums
        // the signed figure across all listed accounts.
        return new ReportTable("",
            new[] { "Kod", "Cari", "Tür", "Telefon", "Verilecek", "Alınacak", "Bakiye" },
            rows,
            $"{rows.Count} cari · toplam net {M(accounts.Sum(a => Mine(a)))}",
            new[] { 4, 5, 6 });
    }

    /// <summary>
    /// Vadesi geçmiş / açık belgeler. <paramref name="onlyOverdue"/> true ise sadece vadesi
    /// geçmiş olanlar (cari listesindeki KIRMIZI satırla aynı tanım).
    /// </summary>
    public async Task<ReportTable> OpenDocsAsync(bool onlyOverdue)
    {
        await using var ctx = db.CreateDbContext();
        // Only purchase and sale documents that are neither drafts nor cancelled are loaded;
        // return kinds are left out, as the footer text says.
        var all = await ctx.TradeDocuments.AsNoTracking()
            .Where(d => (d.Kind == TradeDocKind.Purchase || d.Kind == TradeDocKind.Sale)
                && d.Status != TradeDocStatus.Draft && d.Status != TradeDocStatus.Cancelled)
            .Select(d => new { d.Id, d.No, d.Kind, d.AccountId, d.DocDate, d.DueDate, d.Total, d.ExternalNo })
            .ToListAsync();
        // A document absent from the paid map counts as paid 0 through GetValueOrDefault below.
        var paid = await TradeLedger.PaidAsync(ctx, all.Select(d => d.Id).ToList());
        var names = await NamesAsync(ctx);
        // One captured instant is used both for the overdue filter and for the delay days, so they
        // agree.
        var now = DateTime.UtcNow;
        // Open is Total minus Paid, and rows with Open of zero or less are dropped; Total 1000
        // with Paid 400 gives Open 600. With onlyOverdue, a null DueDate compared with now is
        // false, so documents without a due date are excluded. Ordering uses the due date and
        // falls back to the document date.
        var open = all
            .Select(d => new { d, Paid = paid.GetValueOrDefault(d.Id) })
            .Select(x => new { x.d, x.Paid, Open = x.d.Total - x.Paid })
            .Where(x => x.Open > 0
                && (!onlyOverdue || x.d.DueDate < now))
            .OrderBy(x => x.d.DueDate ?? x.d.DocDate)
            .ToList();
        // The delay cell is filled only when the due date has passed and holds whole days
        // truncated toward zero, so a due date 2.7 days ago shows 2.
        var docs = open
            .Select(x => new[]
            {
                x.d.No, TradeNames.Kind(x.d.Kind), names.GetValueOrDefault(x.d.AccountId, "?"),
                x.d.ExternalNo ?? "", D(x.d.DocDate), D(x.d.DueDate),
                x.d.DueDate is { } dd && dd < now ? ((int)(now - dd).TotalDays).ToString() : "",
                M(x.d.Total), M(x.Paid), M(x.Open)
            })
            .ToList();
        // Purchase and sale open amounts are summed separately for the footer and never netted
        // against each other.
        var payable = open.Where(x => x.d.Kind == TradeDocKind.Purchase).Sum(x => x.Open);
        var receivable = open.Where(x => x.d.Kind == TradeDocKind.Sale).Sum(x => x.Open);
        return new ReportTable("",
            new[] { "Belge", "Tür", "Cari", "Karşı belge", "Tarih", "Vade", "Gecikme (gün)", "Toplam", "Ödenen", "Açık" },
            docs,
            $"{docs.Count} belge · ödenecek (alış) {M(payable)} · tahsil edilecek (satış) {M(receivable)}. İade belgeleri cari bakiyeye işler, burada ayrıca gösterilmez.",
            new[] { 6, 7, 8, 9 });
    }

    /// <summary>
    /// Günlük peşin/tahsilat akışı — cari tahsilatları ve tedarikçi ödemeleri. Kasa/POS
    /// satışları için ayrı kasa raporu var (SalesReports); bu, tahsilat ekranı ile belge
    /// üzerindeki peşin ödemeleri kapsar.
    /// </summary>
    public async Task<ReportTable> FinanceDailyAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var ctx = db.CreateDbContext();
        // Reversed entries are excluded. The projection is materialized first and then wrapped in
        // Fin records, so grouping and sums run in memory.
        var dt = (await ctx.FinanceEntries.AsNoTracking()
                .Where(e => e.Date >= fromUtc && e.Date < toUtc && e.ReversedAt == null)
                .Select(e => new { e.Date, e.Kind, e.Channel, e.Amount })
                .ToListAsync())
            .Select(e => new Fin(e.Date, e.Kind, e.Channel, e.Amount))
            .ToList();
        // Grouping follows each entry's local calendar date, not its UTC date, and days are listed
        // in ascending order.
        var rows = dt.GroupBy(e => Time.Local(e.Date).Date).OrderBy(g => g.Key)
            .Select(g => FinLine(g.Key.ToString("dd.MM.yyyy ddd", Tr), g))
            .ToList();
        // The total row is added only when at least one day exists and is computed from all
        // entries directly, so an empty range gives an empty table.
        if (rows.Count > 0) rows.Add(FinLine("TOPLAM", dt));
        return new ReportTable("",
            new[] { "Gün", "Tahsilat nakit", "Tahsilat kart", "Tahsilat banka", "Tahsilat toplam",
                    "Ödeme nakit", "Ödeme kart", "Ödeme banka", "Ödeme toplam", "Net" },
            rows,
            "Cari tahsilat ve tedarikçi ödemeleri (Tahsilat ekranı ve belge onayındaki peşin ödemeler). Kasa satışları bu rapora dahil değildir; ters kaydedilen kayıtlar hariçtir.",
            new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });
    }

    /// <summary>
    /// The minimal in-memory shape of a finance entry that FinLine needs.
    /// </summary>
    private sealed record Fin(DateTime Date, FinanceKind Kind, FinanceChannel Channel, decimal Amount);

    /// <summary>
    /// An empty sequence sums to 0.
    /// </summary>
    private static decimal FinSum(IEnumerable<Fin> x) => x.Sum(e => e.Amount);

    /// <summary>
    /// Builds one row: collections by cash, card and bank plus their total, the same four values
    /// for payments, then collections minus payments. An entry whose channel is none of the three
    /// counts only in its kind total. Collections of 500 cash and 300 card with a 200 bank payment
    /// give a collection total of 800, a payment total of 200 and a net of 600.
    /// </summary>
    private static string[] FinLine(string label, IEnumerable<Fin> g)
    {
        // Copies the group into a list that the per-column filters scan.
        var arr = g.ToList();
        return new[] { label, M(FinSum(arr.Where(e => e.Kind == FinanceKind.Collection && e.Channel == FinanceChannel.Cash))),
            M(FinSum(arr.Where(e => e.Kind == FinanceKind.Collection && e.Channel == FinanceChannel.Card))),
            M(FinSum(arr.Where(e => e.Kind == FinanceKind.Collection && e.Channel == FinanceChannel.Bank))),
            M(FinSum(arr.Where(e => e.Kind == FinanceKind.Collection))),
            M(FinSum(arr.Where(e => e.Kind == FinanceKind.Payment && e.Channel == FinanceChannel.Cash))),
            M(FinSum(arr.Where(e => e.Kind == FinanceKind.Payment && e.Channel == FinanceChannel.Card))),
            M(FinSum(arr.Where(e => e.Kind == FinanceKind.Payment && e.Channel == FinanceChannel.Bank))),
            M(FinSum(arr.Where(e => e.Kind == FinanceKind.Payment))),
            M(FinSum(g.Where(e => e.Kind == FinanceKind.Collection)) - FinSum(g.Where(e => e.Kind == FinanceKind.Payment))) };
    }

    /// <summary>Banka hareket raporu — giriş/çıkış ayrılmış, banka hesabına göre.</summary>
    public async Task<ReportTable> BankMovesAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var ctx = db.CreateDbContext();
        // Bank account names keyed by id; an unknown id shows "?".
        var banks = await ctx.BankAccounts.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name);
        var names = await NamesAsync(ctx);
        // Every transaction in the range is listed in date order, with no filter on type.
        var txs = await ctx.BankTransactions.AsNoTracking()
            .Where(t => t.Date >= fromUtc && t.Date < toUtc)
            .OrderBy(t => t.Date)
            .ToListAsync();
        // The sign of Amount picks the column: a positive value goes to incoming, a negative one
        // is shown as a positive outflow, and zero leaves both cells empty. The account cell is
        // empty when there is no account or no name is found.
        var rows = txs.Select(t => new[]
        {
            DT(t.Date), banks.GetValueOrDefault(t.BankAccountId, "?"), TxText(t.Type),
            t.AccountId is { } a ? names.GetValueOrDefault(a, "") : "",
            t.Description ?? "",
            t.Amount > 0 ? M(t.Amount) : "",
            t.Amount < 0 ? M(-t.Amount) : ""
        }).ToList();
        return new ReportTable("",
            new[] { "Tarih", "Banka hesabı", "Tür", "Cari", "Açıklama", "Giriş", "Çıkış" },
            rows,
            $"{txs.Count} hareket · giriş {M(txs.Where(t => t.Amount > 0).Sum(t => t.Amount))} · çıkış {M(-txs.Where(t => t.Amount < 0).Sum(t => t.Amount))}. Banka entegrasyonu yoktur; hareketler elle veya tahsilat/ödeme kaydıyla oluşur.",
            new[] { 5, 6 });
    }

    /// <summary>
    /// Any type not listed maps to the generic fallback label.
    /// </summary>
    internal static string TxText(BankTxType t) => t switch
    {
        BankTxType.Collection => "Tahsilat",
        BankTxType.Payment => "Ödeme",
        BankTxType.TransferFromCash => "Kasadan yatırma",
        BankTxType.TransferToCash => "Kasaya çekme",
        BankTxType.Fee => "Masraf",
        BankTxType.Reversal => "Ters kayıt",
        _ => "Diğer"
    };

    /// <summary>Cariye göre satış ya da alış özeti.</summary>
    public async Task<ReportTable> ByAccountAsync(bool purchase, DateTime fromUtc, DateTime toUtc)
    {
        await using var ctx = db.CreateDbContext();
        // main is the document kind for the chosen side and ret is its matching return kind; both
        // are loaded for the date range without drafts or cancellations.
        var main = purchase ? TradeDocKind.Purchase : TradeDocKind.Sale;
        var ret = purchase ? TradeDocKind.PurchaseReturn : TradeDocKind.SaleReturn;
        var docs = (await ctx.TradeDocuments.AsNoTracking()
                .Where(d => (d.Kind == main || d.Kind == ret)
                    && d.Status != TradeDocStatus.Draft && d.Status != TradeDocStatus.Cancelled
                    && d.DocDate >= fromUtc && d.DocDate < toUtc)
                .Select(d => new { d.Id, d.Kind, d.AccountId, d.Subtotal, d.DiscountTotal, d.VatTotal, d.Total })
                .ToListAsync())
            .ToList();
        // Paid amounts are looked up only for main documents; returns carry no paid figure here.
        var paid = await TradeLedger.PaidAsync(ctx, docs.Where(d => d.Kind == main).Select(d => d.Id).ToList());
        var names = await NamesAsync(ctx);
        // One row per account. The VAT-excluded column is Subtotal minus DiscountTotal, net is
        // main totals minus return totals, and open is main totals minus collected without
        // subtracting returns. Sales of 1000 with 300 paid and a 200 return show net 800 and open
        // 700.
        var rows = docs.GroupBy(d => d.AccountId)
            .Select(g =>
            {
                var mine = g.Where(d => d.Kind == main).ToList();
                var back = g.Where(d => d.Kind == ret).ToList();
                var collected = mine.Sum(d => paid.GetValueOrDefault(d.Id));
                var total = mine.Sum(d => d.Total);
                // The raw total travels in the tuple so rows are ordered by amount, not by
                // formatted text; an account with only returns has total 0.
                return (total, new[]
                {
                    names.GetValueOrDefault(g.Key, "?"),
                    mine.Count.ToString(), M(mine.Sum(d => d.Subtotal - d.DiscountTotal)), M(mine.Sum(d => d.VatTotal)),
                    M(mine.Sum(d => d.Total)), M(back.Sum(d => d.Total)), M(mine.Sum(d => d.Total)
                        - back.Sum(d => d.Total)),
                    M(collected),
                    M(total - collected)
                });
            })
            .OrderByDescending(x => x.total)
            .Select(x => x.Item2)
            .ToList();
        return new ReportTable("",
            new[] { purchase ? "Tedarikçi" : "Müşteri", "Belge", "KDV hariç", "KDV", "Toplam", "İade", "Net", purchase ? "Ödenen" : "Tahsil edilen", "Açık" },
            rows,
            $"{docs.Count(d => d.Kind == main)} {(purchase ? "alış" : "satış")} belgesi · toplam {M(docs.Where(d => d.Kind == main).Sum(d => d.Total))} · iade {M(docs.Where(d => d.Kind == ret).Sum(d => d.Total))}. CalleLix belgeleri resmî e-Fatura değildir.",
            new[] { 1, 2, 3, 4, 5, 6, 7, 8 });
    }

    /// <summary>Tedarikçiye göre garanti/servis seri raporu — garanti takibi soruları burada.</summary>
    public async Task<ReportTable> SupplierSerialsAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var ctx = db.CreateDbContext();
        var names = await NamesAsync(ctx);
        // Only serial-tracked products are mapped; a unit whose product is not in this map shows
        // "?".
        var products = await ctx.Products.AsNoTracking().Where(p => p.TrackSerial)
            .ToDictionaryAsync(p => p.Id, p => p.Name);
        // Numbers of every purchase and sale document, with no date filter, used for both the
        // purchase and the sale document columns.
        var docNo = await ctx.TradeDocuments.AsNoTracking()
            .Where(d => d.Kind == TradeDocKind.Purchase || d.Kind == TradeDocKind.Sale)
            .ToDictionaryAsync(d => d.Id, d => d.No);
        // Only units with a recorded supplier and a purchase time in the range become rows, in
        // purchase order.
        var units = await ctx.SerialUnits.AsNoTracking()
            .Where(u => u.SupplierAccountId != null && u.PurchasedAt >= fromUtc && u.PurchasedAt < toUtc)
            .OrderBy(u => u.PurchasedAt)
            .ToListAsync();
        // Counted over all units regardless of the date range, so the footer note can appear even
        // when no rows are listed.
        var unresolved = await ctx.SerialUnits.AsNoTracking()
            .CountAsync(u => u.SupplierAccountId == null);
        // The null-forgiving access on SupplierAccountId relies on the query above keeping only
        // units with a supplier. The purchase cell prefers the document number and otherwise shows
        // the free-text source note.
        var rows = units.Select(u => new[]
        {
            names.GetValueOrDefault(u.SupplierAccountId!.Value, "?"), products.GetValueOrDefault(u.ProductId, "?"),
            u.Serial,
            u.PurchaseDocumentId is { } pd ? docNo.GetValueOrDefault(pd, "") : u.PurchaseSourceNote ?? "",
            D(u.PurchasedAt), u.PurchasePrice is { } pr ? M(pr) : "",
            SerialRules.StatusText(u.Status),
            u.CustomerAccountId is { } ca ? names.GetValueOrDefault(ca, "") : "",
            u.SaleDocumentId is { } sd ? docNo.GetValueOrDefault(sd, "") : "", D(u.WarrantyEnd)
        }).ToList();
        return new ReportTable("",
            new[] { "Tedarikçi", "Ürün", "Seri", "Alış belgesi", "Alış tarihi", "Alış fiyatı", "Durum", "Müşteri", "Satış belgesi", "Garanti bitişi" },
            rows,
            rows.Count + " seri." + (unresolved > 0
                ? $" Ayrıca {unresolved} seri numarasının tedarikçisi kayıtlı değil (eski kayıt; sistem tahmin etmez, Servis ekranından dayanakla düzeltilebilir)."
                : ""),
            new[] { 5 });
    }

    /// <summary>Servis kaydı raporu — kabul, süre, tedarikçi, sonuç.</summary>
    public async Task<ReportTable> ServiceCasesAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var ctx = db.CreateDbContext();
        var names = await NamesAsync(ctx);
        var cases = await ctx.ServiceCases.AsNoTracking()
            .Where(c => c.ReceivedAt >= fromUtc && c.ReceivedAt < toUtc)
            .OrderBy(c => c.ReceivedAt)
            .ToListAsync();
        // Duration is whole days from receipt to ClosedAt when that is set, otherwise days from
        // receipt until now with an open marker. A missing supplier shows a fixed label instead of
        // an empty cell.
        var rows = cases.Select(c => new[]
        {
            c.No, D(c.ReceivedAt), c.ProductName, c.Serial ?? "", c.CustomerName, c.Fault,
            c.UnderWarranty ? "Evet" : "Hayır", TradeNames.Service(c.Status),
            c.SupplierAccountId is { } sup ? names.GetValueOrDefault(sup, "") : "bilinmiyor",
            c.ClosedAt is { } closed ? ((int)(closed - c.ReceivedAt).TotalDays).ToString()
                : ((int)(DateTime.UtcNow - c.ReceivedAt).TotalDays) + " (açık)"
        }).ToList();
        // The open count depends on status alone: anything other than Closed or
        // DeliveredToCustomer counts, whatever ClosedAt holds.
        int open = cases.Count(c => c.Status is not (ServiceStatus.Closed or ServiceStatus.DeliveredToCustomer));
        // No amount-column indexes are passed for this table.
        return new ReportTable("",
            new[] { "Servis no", "Kabul", "Ürün", "Seri", "Müşteri", "Arıza", "Garanti", "Durum", "Tedarikçi", "Süre (gün)" },
            rows,
            $"{rows.Count} kayıt · açık {open} · garanti kapsamında {cases.Count(c => c.UnderWarranty)}.");
    }
    /// <summary>Tedarikçi gönderimi raporu.</summary>
    public async Task<ReportTable> ShipmentsAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var ctx = db.CreateDbContext();
        var names = await NamesAsync(ctx);
        // Lines are loaded with each shipment so line counts and returned counts can be taken in
        // memory.
        var shipments = await ctx.SupplierShipments.AsNoTracking()
            .Include(s => s.Lines)
            .Where(s => s.ShippedAt >= fromUtc && s.ShippedAt < toUtc)
            .OrderBy(s => s.ShippedAt)
            .ToListAsync();
        // Returned counts the lines with ReturnedAt set. Waiting days run from ShippedAt to now
        // for every status except Returned, which leaves the cell empty, so a partially returned
        // shipment keeps counting.
        var rows = shipments.Select(s => new[]
        {
            s.No, D(s.ShippedAt), names.GetValueOrDefault(s.SupplierAccountId, "?"),
            s.Carrier ?? "", s.TrackingNo ?? "", ShipText(s.Status),
            s.Lines.Count.ToString(),
            s.Lines.Count(l => l.ReturnedAt != null).ToString(),
            s.Status == ShipmentStatus.Returned ? "" : ((int)(DateTime.UtcNow - s.ShippedAt).TotalDays).ToString()
        }).ToList();
        return new ReportTable("",
            new[] { "Gönderim", "Tarih", "Tedarikçi", "Kargo", "Takip no", "Durum", "Ürün", "Dönen", "Bekleme (gün)" },
            rows,
            $"{rows.Count} gönderim · {shipments.Sum(s => s.Lines.Count)} ürün · dönmeyen {shipments.Sum(s => s.Lines.Count(l => l.ReturnedAt == null))}.",
            new[] { 6, 7, 8 });
    }

    /// <summary>
    /// Sent, PartiallyReturned and Returned have their own labels; every other status falls to the
    /// cancelled label.
    /// </summary>
    internal static string ShipText(ShipmentStatus s) => s switch
    {
        ShipmentStatus.Sent => "Gönderildi",
        ShipmentStatus.PartiallyReturned => "Kısmen döndü",
        ShipmentStatus.Returned => "Döndü",
        _ => "İptal"
    };
}
