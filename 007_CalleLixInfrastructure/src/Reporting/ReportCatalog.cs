/*
 * Builds the shop's report tables from the point-of-sale database: a fixed catalogue of report
 * definitions, a licence-aware listing of them, and one dispatch method that turns a report key
 * and a UTC period into a formatted ReportTable. Sales reports have two builders each, chosen by
 * the constructor flag: a fast one that adds up per-day aggregates loaded by DailySummary, and an
 * exact one that reloads every sale, refund and referenced sale line of the period. Both share the
 * same column layout, formatting helpers and costing rule, so their figures line up. Other reports
 * are delegated to sibling services or read tables directly, and BuildAsync stamps the title and
 * subtitle on every result.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;

namespace CalleLix.Infrastructure.Reporting;

/// <summary>
/// <see cref="IReportCatalog"/> implementation — identical figures in both speed modes.
/// The set is deliberately not an SQL-report engine, not a designer and not Crystal:
/// it is the reports a small retail shop runs, over the same tables the till writes.
/// <para>
/// The rules that make the business owner able to check a number against paper:
/// • cancelled sales are excluded from every figure, and listed as a count only;
/// • a collection (a cash receipt posted to a current account — veresiye payment) is not a
///   sale and is reported on its own; it settles a previously sold amount;
/// • profit uses the unit cost FROZEN at the moment of sale — the purchase price on screen
///   moves tomorrow, the report of yesterday does not move with it; a sold product whose cost
///   was never recorded is counted, never assumed, and never folded into an average.
/// </para>
/// </summary>
public sealed class ReportCatalog : IReportCatalog
{
    /// <summary>
    /// Turkish culture used for every number, date and name comparison. For example, M(1234.5)
    /// gives "1.234,50" and month names come out in Turkish.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Each builder opens its own short-lived context from this factory. No context is kept between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;
    /// <summary>
    /// Optional. When null, ListAsync shows every report regardless of module.
    /// </summary>
    private readonly ILicenseGate? _license;
    /// <summary>
    /// Optional. When null, the business day starts at hour 0.
    /// </summary>
    private readonly ISettingsService? _settings;
    /// <summary>
    /// True selects the DailySummary-based builders for the sales reports; false selects the exact
    /// rescans of the sale lines.
    /// </summary>
    private readonly bool _summaries;

    /// <summary>
    /// Only the factory is required. Leaving out the licence gate or settings widens the listing or
    /// fixes the day start at 0, as described on the fields.
    /// </summary>
    public ReportCatalog(IDbContextFactory<PosDbContext> f, ILicenseGate? license = null, ISettingsService? settings = null, bool summaries = true)
    {
        _factory = f;
        _license = license;
        _settings = settings;
        _summaries = summaries;
    }

    /// <summary>The business day start in effect for every date chosen at this till.</summary>
    private async Task<int> DayStartAsync() =>
        _settings is null ? 0 : BusinessDay.Clamp((await _settings.GetAsync()).DayStartHour);

    /// <summary>
    /// Two-decimal money with Turkish grouping. For example, 1234.5 becomes "1.234,50" and -3
    /// becomes "-3,00".
    /// </summary>
    private static string M(decimal v) => v.ToString("N2", Tr);
    /// <summary>Whole suffices for piece counts; the stock forms show three places.</summary>
    private static string Q(decimal v) => v.ToString("0.###", Tr);
    /// <summary>
    /// Blank rather than a division error when the whole is zero. Otherwise part as a percentage
    /// with one decimal, so 25 of 200 gives "12,5".
    /// </summary>
    private static string Pct(decimal part, decimal whole) =>
        whole == 0 ? "" : (part * 100 / whole).ToString("0.0", Tr);
    /// <summary>
    /// Groups both card kinds into one "Kart" figure for the summary and grouped reports. The
    /// payments report keeps them on separate rows instead.
    /// </summary>
    private static bool IsCard(PaymentMethod m) => m is PaymentMethod.CardExternalManual or PaymentMethod.CardIntegrated;

    // ————————————————————— Catalogue —————————————————————

    private static readonly ReportDef[] Defs =
    [
        new("sales-summary", "Satış özeti", "Satış", true),
        new("sales-daily", "Günlük satış", "Satış", true),
        new("sales-weekly", "Haftalık satış", "Satış", true),
        new("sales-monthly", "Aylık satış", "Satış", true),
        new("payments", "Nakit / kart / cari dağılımı", "Satış", true),
        new("products", "Ürün bazlı satış ve kâr tahmini", "Satış", true),
        new("staff", "Personel performansı", "Personel ve kasa", true),
        new("shifts", "Vardiya raporu", "Personel ve kasa", true),
        new("handovers", "Kasa devir teslimleri", "Personel ve kasa", true),
        new("discounts", "İndirimler", "Satış", true),
        new("refunds", "İadeler", "Satış", true),
        new("accounts-balance", "Cari borç / alacak", "Cari", false, "accounts"),
        new("accounts-debtors", "Borçlu cariler", "Cari", false, "accounts"),
        new("collections", "Cari tahsilatlar", "Cari", true, "accounts"),
        new("stock", "Stok durumu ve değeri", "Stok", false),
        new("stock-low", "Kritik stok", "Stok", false),
        new("stock-moves", "Stok hareketleri", "Stok", true),
        new("warranty", "Garanti kayıtları", "Stok", false, "serial"),
        // Ön muhasebe — documents and settlements that already exist (no second ledger).
        new("supplier-balances", "Tedarikçi bakiyeleri", "Ön muhasebe", false, "accounts"),
        new("customer-balances", "Müşteri bakiyeleri ve açık belgeler", "Ön muhasebe", false, "accounts"),
        new("open-docs", "Ödenmemiş belgeler", "Ön muhasebe", false, "accounts"),
        new("overdue-docs", "Vadesi geçmiş belgeler", "Ön muhasebe", false, "accounts"),
        new("finance-daily", "Günlük tahsilat ve ödemeler", "Ön muhasebe", true, "accounts"),
        new("bank-moves", "Banka hareketleri", "Ön muhasebe", true, "accounts"),
        new("purchases-by-supplier", "Tedarikçi bazlı alışlar", "Ön muhasebe", true, "accounts"),
        new("sales-by-customer", "Müşteri bazlı toptan satışlar", "Ön muhasebe", true, "accounts"),
        // Trade service & warranty.
        new("supplier-serials", "Tedarikçiden gelen seri numaraları", "Servis ve garanti", true, "serial"),
        new("service-cases", "Servis kayıtları", "Servis ve garanti", true, "serial"),
        new("supplier-shipments", "Tedarikçiye gönderimler", "Servis ve garanti", true, "serial"),
    ];

    /// <summary>
    /// Lists the catalogue in array order. An entry is shown when it has no module, when no licence
    /// gate was supplied, when its module is licensed, or when rows already exist for it (any
    /// account for "accounts", any serial unit for "serial"). Both existence queries run on every
    /// call, even when the gate would pass anyway.
    /// </summary>
    public async Task<IReadOnlyList<ReportDef>> ListAsync()
    {
        await using var db = _factory.CreateDbContext();
        var hasAccounts = await db.Accounts.AnyAsync();
        var hasSerials = await db.SerialUnits.AnyAsync();
        return Defs.Where(d => d.Module is null || _license is null || _license.HasModule(d.Module)
                               || (d.Module == "accounts" && hasAccounts)
                               || (d.Module == "serial" && hasSerials)).ToList();
    }

    /// <summary>
    /// Entry point for every report. The permission check runs before anything else, so an
    /// unauthorised user gets the same error for valid and unknown keys. fromUtc is inclusive and
    /// toUtc is exclusive throughout.
    /// </summary>
    public async Task<ReportTable> BuildAsync(string key, DateTime fromUtc, DateTime toUtc, SessionUser by)
    {
        if (!by.Can(Permission.ViewReports)) throw new PosException("Raporları görme yetkiniz yok.");
        // The catalogue lookup and the switch's default arm both reject unknown keys. A key has to
        // be added in both places to become buildable.
        var def = Defs.FirstOrDefault(d => d.Key == key) ?? throw new PosException("Rapor bulunamadı.");
        // One second is taken off the exclusive end so the label names the last day actually
        // covered. A period from local midnight 1 March to local midnight 2 March reads as
        // "01.03.yyyy – 01.03.yyyy".
        var period = $"{Time.Local(fromUtc):dd.MM.yyyy} – {Time.Local(toUtc.AddSeconds(-1)):dd.MM.yyyy}";
        // Only the seven sales reports switch on _summaries. The rest always use their single
        // builder, often a new sibling service constructed on the same factory.
        ReportTable t = key switch
        {
            // Fast and Exact produce identical figures; Fast sums the daily totals
            // (DailySummary), Exact re-reads every sale line of the period.
            "sales-summary" => _summaries ? await FastSummaryAsync(fromUtc, toUtc) : await SummaryAsync(fromUtc, toUtc),
            "sales-daily" => _summaries ? await FastGroupedAsync(fromUtc, toUtc, d => d, d => d.ToString("dd.MM.yyyy ddd", Tr), "Gün") : await GroupedAsync(fromUtc, toUtc, d => d, d => d.ToString("dd.MM.yyyy ddd", Tr), "Gün"),
            "sales-weekly" => _summaries ? await FastGroupedAsync(fromUtc, toUtc, WeekStart, d => $"{d:dd.MM.yyyy} haftası", "Hafta") : await GroupedAsync(fromUtc, toUtc, WeekStart, d => $"{d:dd.MM.yyyy} haftası", "Hafta"),
            "sales-monthly" => _summaries ? await FastGroupedAsync(fromUtc, toUtc, d => new DateTime(d.Year, d.Month, 1), d => d.ToString("MMMM yyyy", Tr), "Ay") : await GroupedAsync(fromUtc, toUtc, d => new DateTime(d.Year, d.Month, 1), d => d.ToString("MMMM yyyy", Tr), "Ay"),
            "payments" => _summaries ? await FastPaymentsAsync(fromUtc, toUtc) : await PaymentsAsync(fromUtc, toUtc),
            "products" => _summaries ? await FastProductsAsync(fromUtc, toUtc) : await ProductsAsync(fromUtc, toUtc),
            "staff" => _summaries ? await FastStaffAsync(fromUtc, toUtc) : await StaffAsync(fromUtc, toUtc),
            "shifts" => await ShiftsAsync(fromUtc, toUtc),
            "handovers" => await HandoversAsync(fromUtc, toUtc),
            "discounts" => await DiscountsAsync(fromUtc, toUtc),
            "refunds" => await RefundsAsync(fromUtc, toUtc),
            "accounts-balance" => await new AccountService(_factory).BalanceReportAsync(false),
            "accounts-debtors" => await new AccountService(_factory).BalanceReportAsync(true),
            "collections" => await CollectionsAsync(fromUtc, toUtc),
            "stock" => await StockAsync(false),
            "stock-low" => await StockAsync(true),
            "stock-moves" => await StockMovesAsync(fromUtc, toUtc),
            "warranty" => await new Services.SerialService(_factory).WarrantyReportAsync(false),
            // Ön muhasebe.
            "supplier-balances" => await new TradeReports(_factory).BalancesAsync(true),
            "customer-balances" => await new TradeReports(_factory).BalancesAsync(false),
            "open-docs" => await new TradeReports(_factory).OpenDocsAsync(false),
            "overdue-docs" => await new TradeReports(_factory).OpenDocsAsync(true),
            "finance-daily" => await new TradeReports(_factory).FinanceDailyAsync(fromUtc, toUtc),
            "bank-moves" => await new TradeReports(_factory).BankMovesAsync(fromUtc, toUtc),
            "purchases-by-supplier" => await new TradeReports(_factory).ByAccountAsync(true, fromUtc, toUtc),
            "sales-by-customer" => await new TradeReports(_factory).ByAccountAsync(false, fromUtc, toUtc),
            "supplier-serials" => await new TradeReports(_factory).SupplierSerialsAsync(fromUtc, toUtc),
            "service-cases" => await new TradeReports(_factory).ServiceCasesAsync(fromUtc, toUtc),
            "supplier-shipments" => await new TradeReports(_factory).ShipmentsAsync(fromUtc, toUtc),
            _ => throw new PosException("Rapor bulunamadı."),
        };
        // Overwrites the title with the catalogue name. The subtitle starts with the period for
        // period reports, or the current local time for snapshot reports, and any subtitle the
        // builder set is appended after " · ". The account balance reports get columns 3 to 5
        // marked numeric when their builder left NumericColumns null.
        return t with
        {
            Title = def.Name,
            SubTitle = $"{(def.UsesPeriod ? "Dönem: " + period : "Durum tarihi: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", Tr))}" + (t.SubTitle == null ? "" : " · " + t.SubTitle),
            NumericColumns = t.NumericColumns ?? (key is "accounts-balance" or "accounts-debtors"
                ? new[] { 3, 4, 5 } : null),
        };
    }

    // =========================================================================
    //  Daily summary speed path (Fast and Exact)
    // =========================================================================
    //
    // Every figure here is a sum of daily totals (DailySummary): a range ADDS the days,
    // it does not re-read the sale lines.

    /// <summary>Opens the summary context, waits for the shop's day start (which is not part of
    /// <see cref="DailySummary"/> — it is a setting read through its own service) and reads
    /// the days covering <c>[fromUtc, toUtc)</c>.  Dispose the returned context when the
    /// figures have been read; the figures themselves are plain data.</summary>
    private async Task<(Dictionary<DateTime, DayAgg> Days, PosDbContext Db)> DaysAsync(
        DateTime fromUtc, DateTime toUtc, bool products = false)
    {
        // The context is returned undisposed alongside the loaded days, so the caller owns it.
        // Callers that run no further queries dispose it at once; callers that do use it under
        // await using.
        var db = _factory.CreateDbContext();
        return (await DailySummary.LoadAsync(db, fromUtc, toUtc, await DayStartAsync(), products), db);
    }

    private async Task<ReportTable> FastSummaryAsync(DateTime fromUtc, DateTime toUtc)
    {
        // Disposed straight away because this report needs nothing beyond the aggregated days.
        var (days, udb) = await DaysAsync(fromUtc, toUtc);
        await udb.DisposeAsync();
        var a = DayAgg.Sum(days.Values);
        // Refunds are counted by their own date, so a refund in this period reduces it even when
        // the sale fell earlier. Net 5.000 with 300 refunded gives 4.700.
        var netAfterRefunds = a.Net - a.RefundTotal;
        var rows = new List<string[]>
        {
            new[] { "Satış adedi", a.Sales.ToString() },
            new[] { "İptal edilen satış", a.Cancelled.ToString() },
            new[] { "Brüt satış", M(a.Subtotal) },
            new[] { "İndirim", M(a.Discount) },
            new[] { "Net satış (KDV dahil)", M(a.Net) },
            new[] { "KDV", M(a.Vat) },
            new[] { "Ortalama sepet", a.Sales == 0 ? "" : M(a.Net / a.Sales) },
            new[] { "", "" },
            new[] { "Nakit", M(a.Cash) },
            new[] { "Kart", M(a.Card) },
            new[] { "Veresiye (cari)", M(a.Account) },
            new[] { "", "" },
            new[] { "İade adedi", a.Refunds.ToString() },
            new[] { "İade tutarı", M(a.RefundTotal) },
            new[] { "  nakit iade", M(a.RefundCash) },
            new[] { "  kart iade", M(a.RefundCard) },
            new[] { "  cariye iade", M(a.RefundAccount) },
            new[] { "İade sonrası net satış", M(netAfterRefunds) },
            new[] { "", "" },
            new[] { "Maliyet (satış anındaki alış fiyatıyla)", M(a.Cost) },
            // SUMMING RULE: with a missing cost the profit covers only the lines whose cost
            // is known; nothing is imputed.
            new[] { a.Missing == 0 ? "Brüt kâr" : "Brüt kâr — EKSİK (yalnızca maliyeti kayıtlı satışlar)", M(a.Revenue - a.Cost) },
            new[] { "Brüt kâr marjı %", Pct(a.Revenue - a.Cost, a.Revenue) },
        };
        // The single numeric column is index 1, the value column. The footnote gains the
        // missing-cost warning only when a.Missing is above zero.
        return new ReportTable("", ["Kalem", "Değer"], rows,
            "Kâr, satış anında kaydedilen maliyetle hesaplanır; alış fiyatı sonradan değişse de geçmiş rapor değişmez." + MissingNote(a.Missing), [1]);
    }

    /// <summary>
    /// bucket maps each business-day key to its period start (the same day, the Monday of its week,
    /// or the first of its month). label turns that start into row text, and header names the first
    /// column.
    /// </summary>
    private async Task<ReportTable> FastGroupedAsync(DateTime fromUtc, DateTime toUtc, Func<DateTime, DateTime> bucket, Func<DateTime, string> label, string header)
    {
        var (days, udb) = await DaysAsync(fromUtc, toUtc);
        // Grouping works on the already loaded days, so the context is closed before any
        // aggregation.
        await udb.DisposeAsync();
        // The days of one period are ADDED in date order — no averaging.
        var list = days.Select(kv => new { Key = bucket(kv.Key), kv.Value }).GroupBy(x => x.Key).OrderBy(g => g.Key)
            .Select(g => (Day: g.Key, Agg: DayAgg.Sum(g.Select(x => x.Value)))).Where(g => g.Agg.Sales > 0 || g.Agg.Refunds > 0)
            .Select(g => Row(label(g.Day), g.Agg)).ToList();
        // The total row is built over all loaded days, including days dropped from the visible
        // rows for having no sales or refunds. Only its cells are used, in the footnote: index 1
        // is the sale count, 4 net, 5 cash, 6 card, 7 account, 8 refunds, 9 net after refunds and
        // 10 gross profit.
        var tot = Row("TOPLAM", DayAgg.Sum(days.Values));
        // DayAgg.Sum over all days is computed again here just to read Missing for the footnote.
        return new ReportTable("", [header, "Satış", "Brüt", "İndirim", "Net", "Nakit", "Kart", "Veresiye", "İade", "İade sonrası", "Brüt kâr"], list,
            $"Toplam: {tot[1]} satış · net {tot[4]} · nakit {tot[5]} · kart {tot[6]} · veresiye {tot[7]} · iade {tot[8]} · iade sonrası {tot[9]} · brüt kâr {tot[10]}" + MissingNote(DayAgg.Sum(days.Values).Missing), [1, 2, 3, 4, 5, 6, 7, 8, 9, 10]);
    }

    /// <summary>
    /// Eleven cells in the same order as the grouped header. Profit is Revenue − Cost, which covers
    /// only lines with a recorded cost.
    /// </summary>
    private static string[] Row(string name, DayAgg a) =>
        [name, a.Sales.ToString(), M(a.Subtotal), M(a.Discount), M(a.Net), M(a.Cash), M(a.Card), M(a.Account), M(a.RefundTotal), M(a.Net - a.RefundTotal), M(a.Revenue - a.Cost)];

    /// <summary>
    /// Fast counterpart of PaymentsAsync. Sale payments come from the daily aggregates, while
    /// account collections are still read from AccountTransactions through the context that
    /// DaysAsync returned.
    /// </summary>
    private async Task<ReportTable> FastPaymentsAsync(DateTime fromUtc, DateTime toUtc)
    {
        var (days, udb) = await DaysAsync(fromUtc, toUtc);
        // Kept open under await using because two more queries follow.
        await using var db = udb;
        // The percentage base is the sum of the four sale payment kinds. Refunds and collections
        // are not part of it.
        var all = DayAgg.Sum(days.Values);
        // Percentages are rounded only here, at presentation.
        var total = all.Cash + all.CardManual + all.CardIntegrated + all.Account;
        // Only Collection-type transactions created inside the period are considered.
        var collections = await db.AccountTransactions.AsNoTracking().Where(t => t.Type == AccountTxType.Collection && t.CreatedAt >= fromUtc && t.CreatedAt < toUtc)
            .ToListAsync();
        // Reversal ids are read with no date filter, so a collection made in the period but
        // reversed later is still removed.
        var reversedIds = await db.AccountTransactions.AsNoTracking().Where(t => t.ReversalOfId != null).Select(t => t.ReversalOfId!.Value).ToListAsync();
        var reversed = reversedIds.ToHashSet();
        // Collections only: credits already reversed are excluded.
        collections = collections.Where(t => !reversed.Contains(t.Id)).ToList();
        // Capacity 8 matches the four method rows, the total row, the spacer and the two
        // collection rows.
        var rows = new List<string[]>(8);
        // Columns are name, count, amount, share of total, refunded and amount minus refunded.
        // Cash 600 of a total of 1.000, with 50 refunded, reads "600,00 · 60,0 · 50,00 · 550,00".
        string[] Line(string name, int n, decimal amount, decimal refunded) => [name, n.ToString(), M(amount), Pct(amount, total), M(refunded), M(amount - refunded)];
        rows.Add(Line("Nakit", all.CashN, all.Cash, all.RefundCash));
        rows.Add(Line("Kart (harici terminal, kasiyer beyanı)", all.CardManualN, all.CardManual, all.RefundCardManual));
        rows.Add(Line("Kart (yazarkasa POS, cihaz onaylı)", all.CardIntegratedN, all.CardIntegrated, all.RefundCardIntegrated));
        rows.Add(Line("Veresiye (cari hesaba)", all.AccountN, all.Account, all.RefundAccount));
        // The total share is written as the fixed text "100,0" rather than computed, and left
        // blank when nothing was paid.
        rows.Add(new[] { "TOPLAM", all.PayCount.ToString(), M(total), total == 0 ? "" : "100,0", M(all.RefundTotal), M(total - all.RefundTotal) });
        rows.Add(new[] { "", "", "", "", "", "" });
        // Collections are split only into cash and everything else. Any non-cash method counts as
        // card here, and the share and refund columns stay blank because collections are not
        // sales.
        rows.Add(new[] { "Cari tahsilat — nakit", collections.Count(t => t.Method == PaymentMethod.Cash).ToString(), M(collections.Where(t => t.Method == PaymentMethod.Cash).Sum(t => t.Credit)), "", "", "" });
        rows.Add(new[] { "Cari tahsilat — kart", collections.Count(t => t.Method != PaymentMethod.Cash).ToString(), M(collections.Where(t => t.Method != PaymentMethod.Cash).Sum(t => t.Credit)), "", "", "" });
        return new ReportTable("", ["Ödeme şekli", "İşlem", "Tutar", "Pay %", "İade", "Net"], rows, "Cari tahsilatlar satış değildir; daha önce veresiye satılan tutarın tahsilidir.", [1, 2, 3, 4, 5]);
    }

    /// <summary>
    /// Fast counterpart of StaffAsync. Per-user figures come from the aggregated UserAgg entries,
    /// and the user list is read through the returned context.
    /// </summary>
    private async Task<ReportTable> FastStaffAsync(DateTime fromUtc, DateTime toUtc)
    {
        var (days, udb) = await DaysAsync(fromUtc, toUtc);
        await using var db = udb;
        var all = DayAgg.Sum(days.Values);
        // Every user is loaded, and one with no aggregate gets an empty UserAgg so all counters
        // are zero.
        var list = (await db.Users.AsNoTracking().ToListAsync()).Select(u =>
        {
            // Looked up by user id. Aggregates for ids that are not in Users are never shown.
            var u2 = all.Users.GetValueOrDefault(u.Id) ?? new UserAgg();
            return (u.DisplayName, Role: StaffService.RoleName(u.Role), u2.Count, u2.Total, u2.Disc, u2.RefCount, u2.RefTotal, u2.Cancels);
        }).Where(x => x.Count > 0 || x.RefCount > 0 || x.Cancels > 0).OrderByDescending(x => x.Total).ToList();
        // The average basket is blank for staff with only refunds or cancellations, which avoids
        // dividing by zero.
        var arows = list.Select(x => new[] { x.DisplayName, x.Role, x.Count.ToString(), M(x.Total), x.Count == 0 ? "" : M(x.Total / x.Count), M(x.Disc), x.RefCount.ToString(), M(x.RefTotal), x.Cancels.ToString() }).ToList();
        // Numeric columns start at 2 because the name and role are text. The footnote total is the
        // sum of the listed staff's turnover.
        return new ReportTable("", ["Personel", "Rol", "Satış", "Ciro", "Ortalama sepet", "İndirim", "İade adedi", "İade tutarı", "İptal"], arows, $"{list.Count} personel · toplam ciro {M(list.Sum(x => x.Total))}", [2, 3, 4, 5, 6, 7, 8]);
    }

    /// <summary>
    /// Loads the days with products set so each day carries its per-product aggregates.
    /// </summary>
    private async Task<ReportTable> FastProductsAsync(DateTime fromUtc, DateTime toUtc)
    {
        var (days, udb) = await DaysAsync(fromUtc, toUtc, true);
        await udb.DisposeAsync();
        // Merges per-product aggregates across days. The first occurrence creates the ProdAgg and
        // every later one is added to it.
        var agg = new Dictionary<Guid, ProdAgg>();
        foreach (var day in days.Values)
            foreach (var (id, p) in day.Products)
            {
                if (agg.TryGetValue(id, out var a)) a.Add(p);
                else { var n = new ProdAgg(); agg[id] = n; n.Add(p); }
            }
        // A product that appears only in cancelled or empty days is dropped. Anything with a sale
        // line or a refund line is kept.
        return ProductTable(agg.Where(kv => kv.Value.Lines > 0 || kv.Value.RefLines > 0)
            .Select(kv => (Id: kv.Key, Name: kv.Value.DisplayName, Qty: kv.Value.Qty, Rev: kv.Value.Rev, Cost: kv.Value.Cost, Missing: kv.Value.Missing)).ToList());
    }

    // =========================================================================
    //  Exact path — rescan the lines
    // =========================================================================

    private static DateTime WeekStart(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7));

    /// <summary>Cost of sold lines whose unit cost is unknown is simply counted and reported
    /// as such — never assumed, never folded into an average.</summary>
    private static (decimal Revenue, decimal Cost, int Missing) Costing(List<Sale> sales, List<Refund> refunds, Dictionary<Guid, SaleLine> src)
    {
        // Revenue and cost move together. Only lines with a recorded unit cost add to either, so
        // the margin compares like with like. A line without a cost only increments missing.
        decimal revenue = 0, cost = 0; var missing = 0;
        // Cost is quantity × frozen unit cost, rounded per line with Money.Round. 3 units at a
        // cost of 12,50 add 37,50 to cost and the line total to revenue.
        foreach (var l in sales.SelectMany(s => s.Lines)) { if (l.UnitCost is { } c) { revenue += l.Total; cost += Money.Round(l.Quantity * c); } else missing++; }
        // Refund lines are matched to their original sale line through src, which LoadAsync filled
        // even for sales outside the period.
        foreach (var l in refunds.SelectMany(r => r.Lines))
        {
            // A refund line whose original line is unknown or has no cost is ignored entirely. It
            // neither lowers revenue nor adds to missing.
            if (src.TryGetValue(l.SaleLineId, out var sl) && sl.UnitCost is { } c) { revenue -= l.Amount; cost -= Money.Round(l.Quantity * c); }
        }
        // missing counts sale lines only, never refund lines.
        return (revenue, cost, missing);
    }

    /// <summary>
    /// Suffix appended to footnotes. It is empty when every line is costed, so an exact report adds
    /// nothing.
    /// </summary>
    private static string MissingNote(int missing) => missing == 0 ? "" : $" · {missing} satış satırının maliyeti kayıtlı değil: kâr EKSİKTİR";

    /// <summary>
    /// Exact counterpart of the DayAgg Row, with the same eleven cells. Costing's missing count is
    /// discarded here; callers compute it separately for their footnotes.
    /// </summary>
    private static string[] Row(string name, List<Sale> sales, List<Refund> refs, Dictionary<Guid, SaleLine> src)
    {
        var (revenue, cost, _) = Costing(sales, refs, src);
        // Payments are taken only from the sales passed in, which callers restrict to completed
        // sales.
        var pays = sales.SelectMany(s => s.Payments).ToList();
        var net = sales.Sum(s => s.Total);
        // Refund totals are counted by refund date bucket, independent of which bucket the
        // original sale fell in.
        var refunded = refs.Sum(r => r.Total);
        return [name, sales.Count.ToString(), M(sales.Sum(s => s.Subtotal)), M(sales.Sum(s => s.DiscountTotal)), M(net),
            M(pays.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount)), M(pays.Where(p => IsCard(p.Method)).Sum(p => p.Amount)),
            M(pays.Where(p => p.Method == PaymentMethod.Account).Sum(p => p.Amount)), M(refunded), M(net - refunded), M(revenue - cost)];
    }

    /// <summary>
    /// Result of one exact load: completed sales, the number of cancelled sales, the refunds of the
    /// period with their lines, and the original sale lines those refunds point at, keyed by id.
    /// </summary>
    private record SaleData(List<Sale> Done, int Cancelled, List<Refund> Refunds, Dictionary<Guid, SaleLine> Src);

    /// <summary>
    /// All exact builders go through this load, so they share one definition of what belongs to a
    /// period.
    /// </summary>
    private async Task<SaleData> LoadAsync(PosDbContext db, DateTime fromUtc, DateTime toUtc)
    {
        // Sales are selected by creation time within [fromUtc, toUtc).
        var sales = await SaleLoader.LoadAsync(db, db.Sales.AsNoTracking().Where(s => s.CreatedAt >= fromUtc && s.CreatedAt < toUtc));
        // Refunds are selected by their own creation time, not the time of the sale they reverse.
        var refunds = await db.Refunds.AsNoTracking().Include(r => r.Lines).Where(r => r.CreatedAt >= fromUtc && r.CreatedAt < toUtc).ToListAsync();
        // Distinct ids keep the IN list short when one sale line was refunded more than once.
        var ids = refunds.SelectMany(r => r.Lines).Select(l => l.SaleLineId).Distinct().ToList();
        // These lines may belong to sales outside the period. They exist only to supply the unit
        // cost a refund line is reversed at.
        var src = await db.SaleLines.AsNoTracking().Where(l => ids.Contains(l.Id)).ToDictionaryAsync(l => l.Id);
        // Only Completed sales feed the figures and only Cancelled ones are counted. A sale in any
        // other status appears in neither.
        return new SaleData(sales.Where(s => s.Status == SaleStatus.Completed).ToList(), sales.Count(s => s.Status == SaleStatus.Cancelled), refunds, src);
    }

    /// <summary>
    /// Exact counterpart of FastSummaryAsync, with the same rows and labels, computed straight from
    /// the loaded sales, payments and refunds.
    /// </summary>
    private async Task<ReportTable> SummaryAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _factory.CreateDbContext();
        // The cancelled count is shown as a row only. It adds nothing to any amount.
        var (done, cancelled, refunds, src) = await LoadAsync(db, fromUtc, toUtc);
        var pays = done.SelectMany(s => s.Payments).ToList();
        var netSales = done.Sum(s => s.Total); var refundNet = refunds.Sum(r => r.Total);
        // revenue here is the costed part of sales minus refunds, so it can be smaller than
        // netSales whenever some line has no cost.
        var (revenue, costSum, missing) = Costing(done, refunds, src);
        var netAfterRefunds = netSales - refundNet;
        var rows = new List<string[]>
        {
            new[] { "Satış adedi", done.Count.ToString() },
            new[] { "İptal edilen satış", cancelled.ToString() },
            new[] { "Brüt satış", M(done.Sum(s => s.Subtotal)) },
            new[] { "İndirim", M(done.Sum(s => s.DiscountTotal)) },
            new[] { "Net satış (KDV dahil)", M(netSales) },
            new[] { "KDV", M(done.Sum(s => s.VatTotal)) },
            new[] { "Ortalama sepet", done.Count == 0 ? "" : M(netSales / done.Count) },
            new[] { "", "" },
            new[] { "Nakit", M(pays.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount)) },
            new[] { "Kart", M(pays.Where(p => IsCard(p.Method)).Sum(p => p.Amount)) },
            new[] { "Veresiye (cari)", M(pays.Where(p => p.Method == PaymentMethod.Account).Sum(p => p.Amount)) },
            new[] { "", "" },
            new[] { "İade adedi", refunds.Count.ToString() },
            new[] { "İade tutarı", M(refundNet) },
            new[] { "  nakit iade", M(refunds.Where(r => r.Method == PaymentMethod.Cash).Sum(r => r.Total)) },
            new[] { "  kart iade", M(refunds.Where(r => IsCard(r.Method)).Sum(r => r.Total)) },
            new[] { "  cariye iade", M(refunds.Where(r => r.Method == PaymentMethod.Account).Sum(r => r.Total)) },
            new[] { "İade sonrası net satış", M(netAfterRefunds) },
            new[] { "", "" },
            new[] { "Maliyet (satış anındaki alış fiyatıyla)", M(costSum) },
            // SUMMING RULE: unpriced lines contribute nothing to revenue or cost; nothing is imputed.
            new[] { missing == 0 ? "Brüt kâr" : "Brüt kâr — EKSİK (yalnızca maliyeti kayıtlı satışlar)", M(revenue - costSum) },
            new[] { "Brüt kâr marjı %", Pct(revenue - costSum, revenue) },
        };
        // The same footnote as the fast summary, so both modes present identical text for
        // identical data.
        return new ReportTable("", ["Kalem", "Değer"], rows,
            "Kâr, satış anında kaydedilen maliyetle hesaplanır; alış fiyatı sonradan değişse de geçmiş rapor değişmez." + MissingNote(missing), [1]);
    }

    /// <summary>
    /// Exact counterpart of FastGroupedAsync. It takes the same bucket, label and header arguments.
    /// </summary>
    private async Task<ReportTable> GroupedAsync(DateTime fromUtc, DateTime toUtc, Func<DateTime, DateTime> bucket, Func<DateTime, string> label, string header)
    {
        await using var db = _factory.CreateDbContext();
        // The cancelled count is not used by the grouped reports.
        var (done, _, refunds, src) = await LoadAsync(db, fromUtc, toUtc);
        // Each sale and refund falls into the bucket of its local business day.
        var dayStart = await DayStartAsync();
        // Converts a UTC timestamp to local time, maps it to its business day using the configured
        // day start, then applies the period bucket. With a day start of 4, a sale at 02:30 local
        // belongs to the previous day.
        DateTime Bucket(DateTime utc) => bucket(BusinessDay.Of(Time.Local(utc), dayStart));
        // Sales and refunds are bucketed independently, so a refund lands in the period of its own
        // date.
        var sbuckets = done.GroupBy(s => Bucket(s.CreatedAt)).ToDictionary(g => g.Key, g => g.ToList());
        var rbuckets = refunds.GroupBy(r => Bucket(r.CreatedAt)).ToDictionary(g => g.Key, g => g.ToList());
        // Union of both key sets, sorted, so a period with refunds but no sales still gets a row.
        // A period with neither has no key and no row, which matches the fast path's filter.
        var keys = sbuckets.Keys.Concat(rbuckets.Keys).Distinct().OrderBy(x => x).ToList();
        var rows = new List<string[]>();
        foreach (var k in keys)
        {
            // An empty list stands in for a side that has nothing in this bucket, so Row always
            // receives two lists.
            rows.Add(Row(label(k), sbuckets.GetValueOrDefault(k) ?? [], rbuckets.GetValueOrDefault(k) ?? [], src));
        }
        // The total is built from the full sets rather than by adding the rows, which gives the
        // same figures.
        var tot = Row("TOPLAM", done, refunds, src);
        // Costing runs again over the full sets only to obtain the missing-line count for the
        // footnote.
        return new ReportTable("", [header, "Satış", "Brüt", "İndirim", "Net", "Nakit", "Kart", "Veresiye", "İade", "İade sonrası", "Brüt kâr"], rows,
            $"Toplam: {tot[1]} satış · net {tot[4]} · nakit {tot[5]} · kart {tot[6]} · veresiye {tot[7]} · iade {tot[8]} · iade sonrası {tot[9]} · brüt kâr {tot[10]}" + MissingNote(Costing(done, refunds, src).Missing), [1, 2, 3, 4, 5, 6, 7, 8, 9, 10]);
    }

    /// <summary>
    /// Exact counterpart of FastPaymentsAsync, with the same rows, columns and footnote.
    /// </summary>
    private async Task<ReportTable> PaymentsAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _factory.CreateDbContext();
        var (done, _, refunds, _) = await LoadAsync(db, fromUtc, toUtc);
        var pays = done.SelectMany(s => s.Payments).ToList();
        // The percentage base is the sum of all payments on completed sales.
        var total = pays.Sum(p => p.Amount);
        // Collections are filtered to the period by creation time, then reversed ones are removed
        // below.
        var collections = await db.AccountTransactions.AsNoTracking().Where(t => t.Type == AccountTxType.Collection && t.CreatedAt >= fromUtc && t.CreatedAt < toUtc)
            .ToListAsync();
        // Reads every reversal in the table, whatever its date.
        var reversedIds = await db.AccountTransactions.AsNoTracking().Where(t => t.ReversalOfId != null).Select(t => t.ReversalOfId!.Value).ToListAsync();
        var reversed = reversedIds.ToHashSet();
        // Collections only: credits already reversed are excluded.
        collections = collections.Where(t => !reversed.Contains(t.Id)).ToList();
        // Builds one method row. pred selects the sale payments and refPred selects the refunds
        // made with the same method.
        string[] Line(string name, Func<Payment, bool> pred, Func<Refund, bool> refPred)
        {
            // REPORT RULE: pay % = amount / total of all sale payments, here at presentation.
            var amount = pays.Where(pred).ToList();
            // Refunds are matched by the refund's own method, not by how the original sale was
            // paid.
            var refunded = refunds.Where(refPred).Sum(r => r.Total);
            // The count is the number of payment records, so a sale split across two methods
            // counts once under each.
            return [name, amount.Count.ToString(), M(amount.Sum(p => p.Amount)), Pct(amount.Sum(p => p.Amount), total), M(refunded), M(amount.Sum(p => p.Amount) - refunded)];
        }
        // Rows appear in the same order as the fast path's rows, so both modes print identical
        // tables.
        var rows = new List<string[]>
        {
            Line("Nakit", p => p.Method == PaymentMethod.Cash, r => r.Method == PaymentMethod.Cash),
            // The two card kinds stay on separate rows: a manually declared entry and a
            // device-confirmed one are not the same fact and a row total must not hide the difference.
            Line("Kart (harici terminal, kasiyer beyanı)", p => p.Method == PaymentMethod.CardExternalManual, r => r.Method == PaymentMethod.CardExternalManual),
            Line("Kart (yazarkasa POS, cihaz onaylı)", p => p.Method == PaymentMethod.CardIntegrated, r => r.Method == PaymentMethod.CardIntegrated),
            Line("Veresiye (cari hesaba)", p => p.Method == PaymentMethod.Account, r => r.Method == PaymentMethod.Account),
            new[] { "TOPLAM", pays.Count.ToString(), M(total), total == 0 ? "" : "100,0", M(refunds.Sum(r => r.Total)), M(total - refunds.Sum(r => r.Total)) },
            new[] { "", "", "", "", "", "" },
            new[] { "Cari tahsilat — nakit", collections.Count(t => t.Method == PaymentMethod.Cash).ToString(), M(collections.Where(t => t.Method == PaymentMethod.Cash).Sum(t => t.Credit)), "", "", "" },
            new[] { "Cari tahsilat — kart", collections.Count(t => t.Method != PaymentMethod.Cash).ToString(), M(collections.Where(t => t.Method != PaymentMethod.Cash).Sum(t => t.Credit)), "", "", "" },
        };
        // Columns 1 to 5 are numeric, while column 0 holds the method name.
        return new ReportTable("", ["Ödeme şekli", "İşlem", "Tutar", "Pay %", "İade", "Net"], rows, "Cari tahsilatlar satış değildir; daha önce veresiye satılan tutarın tahsilidir.", [1, 2, 3, 4, 5]);
    }

    /// <summary>
    /// Exact counterpart of FastProductsAsync. It aggregates completed sale lines and refund lines
    /// per product id.
    /// </summary>
    private async Task<ReportTable> ProductsAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _factory.CreateDbContext();
        // Sale lines and refund lines are aggregated in separate loops, sales first.
        var (done, _, refunds, src) = await LoadAsync(db, fromUtc, toUtc);
        var agg = new Dictionary<Guid, ProdAgg>();
        // Returns the product's aggregate, creating and storing it on first use.
        ProdAgg Of(Guid id) => agg.TryGetValue(id, out var a) ? a : agg[id] = new ProdAgg();
        foreach (var s in done)
            foreach (var l in s.Lines)
                Of(l.ProductId).AddLine(s.Id, l.ProductName, l.Quantity, l.Total, l.UnitCost);
        // Refunds are booked against the product with the unit cost of the original sale line, when known.
        foreach (var r in refunds)
            foreach (var l in r.Lines)
                Of(l.ProductId).AddRefund(r.CreatedAt, l.ProductName, l.Quantity, l.Amount, src.TryGetValue(l.SaleLineId, out var sl) ? sl.UnitCost : null);
        // No filter is needed, because every aggregate here was created by at least one sale or
        // refund line.
        return ProductTable(agg.Select(kv => (Id: kv.Key, Name: kv.Value.DisplayName, Qty: kv.Value.Qty, Rev: kv.Value.Rev, Cost: kv.Value.Cost, Missing: kv.Value.Missing)).ToList());
    }

    /// <summary>
    /// Shared by both modes. Each tuple is one product's quantity, revenue, cost and missing-cost
    /// count, with refunds already deducted.
    /// </summary>
    private static ReportTable ProductTable(List<(Guid Id, string Name, decimal Qty, decimal Rev, decimal Cost, int Missing)> list)
    {
        // Ordered by revenue descending, then by name using the Turkish culture and case-sensitive
        // comparison, then by id, so ties always come out in the same order.
        var sorted = list.OrderByDescending(x => x.Rev).ThenBy(x => x.Name, StringComparer.Create(Tr, false)).ThenBy(x => x.Id).ToList();
        // A product with even one uncosted line has its cost, profit and margin cells blanked and
        // is left out of the footer profit.
        var priced = sorted.Where(x => x.Missing == 0).ToList();
        // Quantity uses Q, so 2 prints as "2" and 1.25 as "1,25".
        var rows = sorted.Select(x => new[] { x.Name, Q(x.Qty), M(x.Rev), x.Missing == 0 ? M(x.Cost) : "", x.Missing == 0 ? M(x.Rev - x.Cost) : "", x.Missing == 0 ? Pct(x.Rev - x.Cost, x.Rev) : "" }).ToList();
        // The footer revenue covers every product. The footer profit covers only fully costed
        // ones, and the warning gives how many products are excluded.
        return new ReportTable("", ["Ürün", "Miktar", "Ciro", "Maliyet", "Brüt kâr", "Marj %"], rows,
            $"{sorted.Count} ürün · ciro {M(sorted.Sum(x => x.Rev))} · brüt kâr {M(priced.Sum(x => x.Rev - x.Cost))} (iadeler düşülmüştür; maliyet satış anındaki alış fiyatıdır)" + (priced.Count == sorted.Count ? "" : $" · {sorted.Count - priced.Count} ürünün maliyeti kayıtlı değil: kâr EKSİKTİR"), [1, 2, 3, 4, 5]);
    }

    /// <summary>
    /// Exact counterpart of FastStaffAsync. Sales and refunds are attributed by their UserId, and
    /// cancellations come from a separate query.
    /// </summary>
    private async Task<ReportTable> StaffAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _factory.CreateDbContext();
        // Sales and refunds come from the shared load. The cancellation ids below are read by
        // CancelledAt, so a sale cancelled in this period counts even if it was rung up earlier.
        var (done, _, refunds, _) = await LoadAsync(db, fromUtc, toUtc);
        // Cancellations are counted for the user who cancelled — a voided sale belongs to the
        // cashier who cancelled it, not always to the one who rung it.
        var cancels = await db.Sales.AsNoTracking().Where(s => s.CancelledAt >= fromUtc && s.CancelledAt < toUtc && s.CancelledByUserId != null).Select(s => s.CancelledByUserId!.Value).ToListAsync();
        // All users are loaded, and each one's sales, refunds and cancellations are counted in
        // memory.
        var users = await db.Users.AsNoTracking().ToListAsync();
        var list = users.Select(u =>
        {
            // Only completed sales of the period count toward turnover and the average basket.
            var uSales = done.Where(s => s.UserId == u.Id).ToList();
            // Refunds are credited to the user who made the refund.
            var uRefunds = refunds.Where(r => r.UserId == u.Id).ToList();
            // Cancels counts how many cancellation ids match this user. One cancelled sale adds
            // one.
            return (u.DisplayName, Role: StaffService.RoleName(u.Role), Count: uSales.Count, Total: uSales.Sum(s => s.Total), Disc: uSales.Sum(s => s.DiscountTotal),
                    RefCount: uRefunds.Count, RefTotal: uRefunds.Sum(r => r.Total), Cancels: cancels.Count(c => c == u.Id));
        }).Where(x => x.Count > 0 || x.RefCount > 0 || x.Cancels > 0).OrderByDescending(x => x.Total).ToList();
        // The average basket is blank when a user has no sales, for example staff who only
        // processed refunds.
        var rows = list.Select(x => new[] { x.DisplayName, x.Role, x.Count.ToString(), M(x.Total), x.Count == 0 ? "" : M(x.Total / x.Count), M(x.Disc), x.RefCount.ToString(), M(x.RefTotal), x.Cancels.ToString() }).ToList();
        // Sorted by turnover descending. The footer sums turnover over listed staff only.
        return new ReportTable("", ["Personel", "Rol", "Satış", "Ciro", "Ortalama sepet", "İndirim", "İade adedi", "İade tutarı", "İptal"], rows,
            $"{list.Count} personel · toplam ciro {M(list.Sum(x => x.Total))}", [2, 3, 4, 5, 6, 7, 8]);
    }

    /// <summary>
    /// Formats the shift list from ShiftManagementService, one row per shift, with opening and
    /// closing times shown in local time.
    /// </summary>
    private async Task<ReportTable> ShiftsAsync(DateTime fromUtc, DateTime toUtc)
    {
        // The service's period filter applies as it defines it. This method only formats the
        // result.
        var list = await new Services.ShiftManagementService(_factory).ListAsync(fromUtc, toUtc);
        // An open shift has no counted amount yet, so Counted and Difference stay BLANK —
        // never 0, which would read as a balanced drawer.
        var rows = list.Select(s => new[]
        {
            s.Cashier, Time.Local(s.OpenedAt).ToString("dd.MM.yyyy HH:mm", Tr), s.ClosedAt is { } c ? Time.Local(c).ToString("dd.MM.yyyy HH:mm", Tr) : "AÇIK", M(s.OpeningCash),
            M(s.CashSales - s.Cancellations), M(s.CardSales), M(s.AccountSales), M(s.CashCollections), M(s.CashRefunds), M(s.CashIn), M(s.CashOut), M(s.ExpectedCash),
            s.CountedCash is { } cb ? M(cb) : "", s.Difference is { } d ? M(d) : "",
        }).ToList();
        // Cash sales are shown net of the shift's cancellations. The footer adds the drawer
        // differences, treating open shifts (null) as zero. Columns 3 to 13 are numeric.
        return new ReportTable("", ["Personel", "Açılış", "Kapanış", "Açılış nakdi", "Nakit satış", "Kart", "Veresiye", "Nakit tahsilat", "Nakit iade", "Giriş", "Çıkış", "Beklenen", "Sayılan", "Fark"], rows,
            $"{list.Count} vardiya · toplam kasa farkı {M(list.Sum(s => s.Difference ?? 0))}", [3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13]);
    }

    /// <summary>
    /// One row per cash-drawer handover, with the expected and counted cash and their difference.
    /// </summary>
    private async Task<ReportTable> HandoversAsync(DateTime fromUtc, DateTime toUtc)
    {
        var list = await new Services.ShiftManagementService(_factory).HandoversAsync(fromUtc, toUtc);
        // At is formatted as the service returns it, with no local conversion here. A missing
        // terminal or note prints blank.
        var rows = list.Select(h => new[] { h.At.ToString("dd.MM.yyyy HH:mm", Tr), h.Terminal ?? "", h.From, h.To, M(h.Expected), M(h.Counted), M(h.Difference), h.Note ?? "" }).ToList();
        // Columns 4 to 6, the expected, counted and difference amounts, are numeric. The footer
        // sums the differences.
        return new ReportTable("", ["Tarih", "Kasa", "Devreden", "Devralan", "Beklenen nakit", "Sayılan nakit", "Fark", "Açıklama"], rows,
            $"{list.Count} devir · toplam fark {M(list.Sum(h => h.Difference))}", [4, 5, 6]);
    }

    /// <summary>
    /// One row per discount entry from ReportService, in the order the service returns them.
    /// </summary>
    private async Task<ReportTable> DiscountsAsync(DateTime fromUtc, DateTime toUtc)
    {
        var list = await new ReportService(_factory).DiscountsAsync(fromUtc, toUtc);
        // Receipt numbers are zero-padded to six digits, so 42 prints as "000042".
        var rows = list.Select(r => new[] { Time.Local(r.At).ToString("dd.MM.yyyy HH:mm", Tr), r.ReceiptSeq.ToString("D6"), r.Product, M(r.Amount), r.Reason ?? "", r.Cashier }).ToList();
        // Only column 3, the amount, is numeric. The footer gives the count and the total
        // discounted.
        return new ReportTable("", ["Tarih", "Fiş", "Ürün / kapsam", "İndirim", "Neden", "Personel"], rows,
            $"{list.Count} indirim · toplam {M(list.Sum(r => r.Amount))}", [3]);
    }

    /// <summary>
    /// One row per refund from RefundService, with the refund number and the original sale's
    /// receipt number.
    /// </summary>
    private async Task<ReportTable> RefundsAsync(DateTime fromUtc, DateTime toUtc)
    {
        var list = await new RefundService(_factory).ListAsync(fromUtc, toUtc);
        // Cash and account methods get their own labels, and every other method prints as "Kart".
        var rows = list.Select(r => new[] { Time.Local(r.At).ToString("dd.MM.yyyy HH:mm", Tr), r.RefundSeq.ToString("D6"), r.SaleSeq.ToString("D6"), M(r.Total),
            r.Method == PaymentMethod.Cash ? "Nakit" : r.Method == PaymentMethod.Account ? "Cari hesaba" : "Kart", r.Reason, r.User }).ToList();
        // The footer total is the sum of refund totals, not split by method.
        return new ReportTable("", ["Tarih", "İade no", "Satış fişi", "Tutar", "Şekil", "Neden", "Personel"], rows,
            $"{list.Count} iade · toplam {M(list.Sum(r => r.Total))}", [3]);
    }

    /// <summary>
    /// Lists account collections from AccountService, one row per collection.
    /// </summary>
    private async Task<ReportTable> CollectionsAsync(DateTime fromUtc, DateTime toUtc)
    {
        var list = await new AccountService(_factory).CollectionsAsync(fromUtc, toUtc);
        // Any non-cash method is labelled "Kart", and the footer uses the same cash versus
        // non-cash split.
        var rows = list.Select(r => new[] { r.At.ToString("dd.MM.yyyy HH:mm", Tr), r.Account, M(r.Amount), r.Method == PaymentMethod.Cash ? "Nakit" : "Kart", r.Description ?? "", r.User }).ToList();
        // Only column 2, the amount, is numeric.
        return new ReportTable("", ["Tarih", "Cari", "Tutar", "Şekil", "Açıklama", "Personel"], rows,
            $"{list.Count} tahsilat · nakit {M(list.Where(r => r.Method == PaymentMethod.Cash).Sum(r => r.Amount))} · kart {M(list.Where(r => r.Method != PaymentMethod.Cash).Sum(r => r.Amount))}", [2]);
    }

    /// <summary>
    /// Snapshot report with no period, so BuildAsync labels it with the current time. onlyLow keeps
    /// just the rows the service flags as Low.
    /// </summary>
    private async Task<ReportTable> StockAsync(bool onlyLow)
    {
        var list = await new ReportService(_factory).StockAsync();
        // The filter relies on the service's Low flag. This method applies no threshold of its
        // own.
        if (onlyLow) list = list.Where(r => r.Low).ToList();
        // Stock at or below zero reads "Tükendi" even when Low is also set, and only otherwise
        // does Low print "Kritik". A stock of 0 with Low true prints "Tükendi".
        var rows = list.Select(r => new[] { r.Product, r.Barcode ?? "", Q(r.Stock), Q(r.CriticalStock), M(r.PurchasePrice), M(r.StockValue), r.Stock <= 0 ? "Tükendi" : r.Low ? "Kritik" : "" }).ToList();
        // The footer's stock value is the sum of the service's StockValue over the listed rows.
        // For the critical report that means the low items only.
        return new ReportTable("", ["Ürün", "Barkod", "Stok", "Kritik stok", "Alış fiyatı", "Stok değeri", "Durum"], rows,
            $"{list.Count} ürün · stok değeri (alış fiyatıyla) {M(list.Sum(r => r.StockValue))}", [2, 3, 4, 5]);
    }

    /// <summary>
    /// Any movement type not listed falls to the default arm and is labelled "İade".
    /// </summary>
    private static string MoveLabel(StockMovementType t) => t switch
    {
        StockMovementType.Opening => "Açılış", StockMovementType.PurchaseIn => "Giriş", StockMovementType.StockOut => "Çıkış",
        StockMovementType.Sale => "Satış", StockMovementType.SaleCancel => "Satış iptali", StockMovementType.Adjustment => "Düzeltme",
        StockMovementType.Count => "Sayım", _ => "İade",
    };

    /// <summary>
    /// Newest movements first, limited to 5000 rows, with product names loaded through Include.
    /// </summary>
    private async Task<ReportTable> StockMovesAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _factory.CreateDbContext();
        // Take(5000) is applied after ordering, so in a busy period the oldest movements beyond
        // the limit are the ones left out.
        var rows = await db.StockMovements.AsNoTracking().Include(m => m.Product)
            .Where(m => m.CreatedAt >= fromUtc && m.CreatedAt < toUtc).OrderByDescending(m => m.CreatedAt)
            .Take(5000).ToListAsync();
        // User names are looked up in memory. A movement whose user id is unknown prints a blank
        // name, and a missing product prints "?".
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        var list = rows.Select(m => new[] { Time.Local(m.CreatedAt).ToString("dd.MM.yyyy HH:mm", Tr), m.Product?.Name ?? "?", MoveLabel(m.Type),
            Q(m.Quantity), m.Reason ?? "", m.UserId is { } u ? users.GetValueOrDefault(u, "") : "" }).ToList();
        // The footer counts the loaded rows, so it never exceeds 5000 even when the period holds
        // more movements.
        return new ReportTable("", ["Tarih", "Ürün", "Hareket", "Miktar", "Açıklama", "Personel"], list,
            $"{rows.Count} hareket", [3]);
    }

}
