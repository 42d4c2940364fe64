/*
 * Builds the start-screen summary of the current business day for a user allowed to view reports.
 * Today's sales, refund, payment and profit figures come from a single day-end report. A database
 * context supplies a seven-day sales series, the open shifts and last week's cash differences.
 * Stock, debtor accounts, recent sales, backups and terminals come from their services. Alerts are
 * derived from these values, and everything is returned in one Overview object.
 */
using System.Globalization;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Reporting;

/// <summary>
/// Başlangıç ekranı görünümü — bugünün iş günü özeti. Gün rakamları DayEndService'ten alınır;
/// stok, cari, son satışlar, vardiyalar, yedek ve terminaller ilgili servislerden toplanır.
/// </summary>
public sealed class OverviewService(
    IDbContextFactory<PosDbContext> f,
    ISettingsService settings,
    IDayEndService dayEnd,
    IShiftManagement shifts,
    IReportService reports,
    IAccountService accounts,
    ISalesService sales,
    IBackupService backups,
    ITerminalService terminals) : IOverviewService
{
    /// <summary>
    /// Formats an amount with two decimals in the Tr culture and appends the lira sign, for use in
    /// alert texts.
    /// </summary>
    private static string M(decimal v) => v.ToString("N2", Tr) + " ₺";

    public async Task<Overview> BuildAsync(SessionUser by)
    {
        // The permission check runs before any settings, report or database access.
        if (!by.Can(Permission.ViewReports))
            throw new PosException("Genel bakışı görme yetkiniz yok.");
        var cfg = await settings.GetAsync();
        // TEK kaynak: bugünün iş günü (DayEndService.BuildAsync).
        var today = BusinessDay.Of(DateTime.Now, cfg.DayStartHour);
        // The null filters mean the day-end report covers all of the single business day `today`.
        var r = await dayEnd.BuildAsync(new DayQuery(today, today, null, null, null), by);
        var (fromUtc, toUtc) = BusinessDay.Window(today, today, cfg.DayStartHour);
        // The window starts at the business-day boundary six days before today and shares `toUtc`
        // with the daily window, so it spans seven business days including today.
        var (weekFromUtc, _) = BusinessDay.Window(today.AddDays(-6), today, cfg.DayStartHour);
        var openShifts = new List<OverviewShift>();
        List<OverviewDay> week;
        int weekShiftCount = 0; decimal weekDifference = 0;
        // The context is disposed at the end of this block, so every query that needs it runs
        // inside.
        await using (var ctx = f.CreateDbContext())
        {
            // Halihazırda açık vardiyalar + son 7 günde fiilen kapanmış vardiyaların fark toplamı.
            var byDay = (await ctx.Sales.AsNoTracking()
                .Where(s => s.Status == SaleStatus.Completed && s.CreatedAt >= weekFromUtc && s.CreatedAt < toUtc)
                .Select(s => new { s.CreatedAt, s.Total })
                .ToListAsync())
                .GroupBy(s => BusinessDay.Of(Time.Local(s.CreatedAt), cfg.DayStartHour))
                .ToDictionary(g => g.Key, g => (Net: g.Sum(x => x.Total), Count: g.Count()));
            // Bugün dahil son 7 iş günü; satışı olmayan gün sıfır olarak yer alır.
            week = Enumerable.Range(0, 7).Select(i => today.AddDays(i - 6))
                .Select(d => byDay.TryGetValue(d, out var a) ? new OverviewDay(d, a.Net, a.Count) : new OverviewDay(d, 0, 0)).ToList();
            // These lookups load every user and terminal. A shift with an unknown user shows "?",
            // and an unknown terminal id yields null.
            var users = await ctx.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
            var terms = await ctx.Terminals.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name);
            // Open shifts are taken oldest first. Each one triggers its own SummaryAsync call for
            // expected cash and sale count.
            var allShifts = await ctx.Shifts.AsNoTracking().Where(s => s.ClosedAt == null).OrderBy(s => s.OpenedAt).ToListAsync();
            foreach (var s in allShifts)
            {
                var sum = await shifts.SummaryAsync(s.Id);
                openShifts.Add(new OverviewShift(users.GetValueOrDefault(s.UserId, "?"), Time.Local(s.OpenedAt), sum.ExpectedCash, sum.SaleCount,
                    s.TerminalId is { } tid ? terms.GetValueOrDefault(tid) : null));
            }
            // Closed shifts with a zero difference are skipped, so the count below is the number
            // of shifts that had a discrepancy. There is no upper bound on ClosedAt.
            var weekDiffs = await ctx.Shifts.AsNoTracking()
                .Where(s => s.ClosedAt != null && s.ClosedAt >= weekFromUtc && s.Difference != 0).Select(s => s.Difference).ToListAsync();
            weekShiftCount = weekDiffs.Count;
            weekDifference = weekDiffs.Sum();
        }
        var stock = await reports.StockAsync();
        // Products are sorted by their margin to the critical level, worst first. For example,
        // stock 2 with critical 10 (−8) comes before stock 5 with critical 5 (0).
        var low = stock.Where(x => x.Low).OrderBy(x => x.Stock - x.CriticalStock).ToList();
        var debtors = await accounts.ListAsync(null, false, onlyDebtors: true);
        var recent = await sales.GetHistoryAsync(fromUtc, toUtc, 8);
        var bl = await backups.ListAsync();
        var lastBackup = bl.FirstOrDefault(b => b.Error == null); // bozuk/başarısız dosya son başarılı yedeği örtemez
        var yesterday = today.AddDays(-1);
        // A day-end close recorded for yesterday suppresses the missing-close alert below.
        var closes = await dayEnd.ClosesAsync(yesterday, yesterday);
        var closed = closes.Count > 0;
        // The week list runs from six days ago at index 0 to today at index 6, so the
        // second-to-last entry is yesterday.
        var day = week[^2]; // DÜN
        var alerts = new List<OverviewAlert>();
        if (lastBackup == null) alerts.Add(new OverviewAlert("Henüz hiç yedek alınmamış. Yönetim → Yedekleme bölümünden yedek alın.", Critical: true));
        else if (DateTime.UtcNow - lastBackup.CreatedAt > TimeSpan.FromHours(Math.Max(48, cfg.AutoBackupHours * 2)))
            alerts.Add(new OverviewAlert($"Son yedek {Time.Local(lastBackup.CreatedAt):dd.MM.yyyy HH:mm} tarihli; yeni yedek alınmalı.", Critical: true));
        // OpenedAt was converted to local time above, so it is compared against local now.
        foreach (var s in openShifts.Where(s => DateTime.Now - s.OpenedAt > TimeSpan.FromHours(24)))
            alerts.Add(new OverviewAlert($"{s.Cashier} kasası {s.OpenedAt:dd.MM HH:mm} tarihinden beri açık; sayım yapılıp kapatılmalı.", Critical: true));
        // A missing close is reported only if yesterday had completed sales.
        if (!closed && day.SaleCount > 0)
            alerts.Add(new OverviewAlert($"Dün ({yesterday:dd.MM}) için gün sonu kapanışı yapılmadı.", Critical: false));
        if (weekShiftCount > 0)
            alerts.Add(new OverviewAlert($"Son 7 günde {weekShiftCount} vardiyada kasa farkı var (toplam {(weekDifference > 0 ? "+" : "")}{M(weekDifference)}).", Critical: weekDifference < 0));
        if (low.Count > 0) alerts.Add(new OverviewAlert($"{low.Count} üründe stok kritik seviyede veya altında.", Critical: false));
        var overdue = debtors.Sum(a => a.Overdue);
        if (overdue > 0) alerts.Add(new OverviewAlert("Vadesi geçmiş cari alacak: " + M(overdue) + ".", Critical: false));
        if (!r.ProfitComplete) // maliyeti eksik satırlar kârdan düşülmüyor — gizli kaybı göster
            alerts.Add(new OverviewAlert($"Bugün {r.MissingCostLines} satış satırında alış maliyeti kayıtlı değil; kâr eksik hesaplanıyor.", Critical: false));
        var terminalList = await terminals.ListAsync();
        // DayClosed reflects a close of today's business day. ExpectedCash is summed over the
        // currently open shifts only.
        var last = new Overview
        {
            BusinessDay = today,
            GeneratedAt = DateTime.Now,
            SaleCount = r.SaleCount,
            CancelledCount = r.CancelledCount,
            RefundCount = r.RefundCount,
            NetSales = r.NetSales,
            RefundTotal = r.RefundTotal,
            DiscountTotal = r.DiscountTotal,
            AverageBasket = r.AverageBasket,
            YesterdayNetSales = day.NetSales,
            CashSales = r.CashSales,
            CardSales = r.CardSales,
            AccountSales = r.AccountSales,
            Collections = r.CashCollections + r.CardCollections,
            Profit = r.Profit,
            ProfitComplete = r.ProfitComplete,
            MissingCostLines = r.MissingCostLines,
            ExpectedCash = openShifts.Sum(s => s.ExpectedCash),
            DayClosed = (r.Close != null),
            OpenShifts = openShifts,
            LowStock = low.Take(8).Select(r => new OverviewStock(r.Product, r.Stock, r.CriticalStock)).ToList(),
            LowStockCount = low.Count,
            DebtTotal = debtors.Sum(a => a.Balance),
            DebtorCount = debtors.Count,
            OverdueTotal = overdue,
            RecentSales = recent.Select(r => new OverviewSale(r.ReceiptSeq, r.At, r.Total, r.Cashier, r.PaymentSummary, r.Status)).ToList(),
            Week = week,
            Alerts = alerts,
            LastBackupAt = lastBackup != null ? Time.Local(lastBackup.CreatedAt) : null,
            Terminals = terminalList,
        };
        return last;
    }

    /// <summary>
    /// The shared formatting culture from DayEndFormatter keeps the formatting used by M consistent
    /// with the day-end output.
    /// </summary>
    private static readonly CultureInfo Tr = DayEndFormatter.Tr;
}
