/*
 * Builds HQ reports over branch data: which active branches a user may see, how fresh each
 * branch's sync is, period sales totals and a cross-branch stock lookup. SalesAsync and StockAsync
 * both start from VisibleBranchesAsync and can only narrow it further with an optional
 * single-branch id. SalesAsync loads sales, payments, lines, refunds and rejected counts into
 * memory, aggregates them per branch, and uses Freshness to decide whether each branch's figures
 * may be called complete. Status texts are Turkish, and times are shown in local time.
 */
using CalleLix.Domain;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Hq;

/// <summary>HQ raporları — şube filtresi kullanıcının şube yetkisine göre uygulanır.</summary>
public static class HqReports
{
    /// <summary>
    /// Used both for date text in Local and for the culture-aware, case-insensitive name ordering
    /// in StockAsync.
    /// </summary>
    static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    public static async Task<List<HqBranch>> VisibleBranchesAsync(HqDbContext db, HqSessions.HqUserView u)
    {
        var all = await db.Branches.AsNoTracking().Where(b => b.IsActive).OrderBy(b => b.Code).ToListAsync();
        if (u.IsAdmin || u.BranchAccess.Trim() == "*") return all;
        // BranchAccess is read as comma-separated GUIDs. Entries that fail to parse become
        // Guid.Empty instead of throwing, and an empty list leaves the user with no branches.
        var ids = u.BranchAccess.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty).ToHashSet();
        return all.Where(b => ids.Contains(b.Id)).ToList();
    }

    public static BranchView Freshness(HqBranch b, TimeSpan staleAfter, int rejected)
    {
        // Whole minutes, truncated; null when the branch has never synced.
        int? age = b.LastSyncAt is { } ls ? (int)(DateTime.UtcNow - ls).TotalMinutes : null;
        // A branch that has never synced counts as stale. With staleAfter of 15 minutes, a sync 20
        // minutes ago is stale.
        bool stale = b.LastSyncAt == null || DateTime.UtcNow - b.LastSyncAt.Value > staleAfter;
        bool ok = !stale && b.PendingAtLastPush == 0 && rejected == 0;
        // The first matching case wins, in this order: no data, stale, pending at the branch,
        // rejected records, current.
        string status = b.LastSyncAt == null ? "Henüz veri gelmedi"
            : stale ? $"Güncel değil — son senkron {Local(b.LastSyncAt.Value)}"
            : b.PendingAtLastPush > 0 ? $"Aktarım sürüyor — şubede {b.PendingAtLastPush} kayıt bekliyor"
            : rejected > 0 ? $"{rejected} kayıt işlenemedi (inceleme gerekli)"
            : "Güncel";
        return new BranchView(b.Id, b.Code, b.Name, b.LastSyncAt, age, stale, b.PendingAtLastPush,
            rejected, ok, status, b.AppVersion, b.MachineName, b.LastSaleAt);
    }

    static string Local(DateTime utc) => utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr);

    public static async Task<SalesReport> SalesAsync(HqDbContext db, HqSessions.HqUserView u,
        DateTime fromDay, DateTime toDay, Guid? onlyBranch, TimeSpan staleAfter)
    {
        var branches = (await VisibleBranchesAsync(db, u))
            .Where(b => onlyBranch == null || b.Id == onlyBranch).ToList();
        var ids = branches.Select(b => b.Id).ToList();
        // The range is half-open, from midnight of fromDay up to midnight after toDay. A 1st–3rd
        // request therefore covers [1st 00:00, 4th 00:00) before it is converted to UTC.
        var fromUtc = fromDay.Date.ToUniversalTime();
        var toUtc = toDay.Date.AddDays(1).ToUniversalTime();

        var sales = await db.Sales.AsNoTracking()
            .Where(s => ids.Contains(s.BranchId) && s.CreatedAt >= fromUtc && s.CreatedAt < toUtc).ToListAsync();
        // Payments and lines count only for completed sales; cancelled sales show up only in the
        // cancelled count.
        var saleIds = sales.Where(s => s.Status == SaleStatus.Completed).Select(s => s.Id).ToHashSet();
        // Payments and lines are fetched for whole branches with no date filter, then narrowed in
        // memory to the completed sales in the period.
        var payments = (await db.Payments.AsNoTracking()
            .Where(p => ids.Contains(p.BranchId)).ToListAsync())
            .Where(p => saleIds.Contains(p.SaleId)).ToList();
        var lines = await db.SaleLines.AsNoTracking().Where(l => ids.Contains(l.BranchId))
            .ToListAsync();
        lines = lines.Where(l => saleIds.Contains(l.SaleId)).ToList();
        // Refunds are filtered by their own CreatedAt, not by the date of the sale they belong to.
        var refunds = await db.Refunds.AsNoTracking()
            .Where(r => ids.Contains(r.BranchId) && r.CreatedAt >= fromUtc && r.CreatedAt < toUtc).ToListAsync();
        // Rejected counts cover every branch and every date, not just the report period.
        var rejectedByBranch = await db.Rejected.AsNoTracking()
            .GroupBy(r => r.BranchId)
            .Select(g => new { Key = g.Key, N = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.N);

        var rows = new List<string>();
        var list = new List<BranchSales>();
        foreach (var b in branches)
        {
            var branchSales = sales.Where(s => s.BranchId == b.Id).ToList();
            var completedSales = branchSales.Where(s => s.Status == SaleStatus.Completed).ToList();
            var branchPayments = payments.Where(p => p.BranchId == b.Id).ToList();
            var branchLines = lines.Where(l => l.BranchId == b.Id).ToList();
            var gross = completedSales.Sum(s => s.Total);
            var refTotal = refunds.Where(r => r.BranchId == b.Id).Sum(r => r.Total);
            // Null when the branch has no lines at all. Lines without UnitCost are left out of the
            // profit. Example: total 100, unit cost 30, quantity 2 gives 40.
            decimal? gp = branchLines.Count > 0 ? branchLines.Where(l => l.UnitCost != null).Sum(l => l.Total - l.UnitCost!.Value * l.Quantity) : null;
            var fr = Freshness(b, staleAfter, rejectedByBranch.GetValueOrDefault(b.Id));
            // If the period ends in the future, a non-stale sync is enough. For a past period, the
            // last sync must be at or after the period's end.
            bool periodCurrent = toUtc > DateTime.UtcNow;
            bool coversSyncCutoff = b.LastSyncAt is { } lsa && (periodCurrent ? !fr.Stale : lsa >= toUtc);
            bool complete = fr.Complete && coversSyncCutoff;
            // A branch that synced recently enough but is still incomplete gets its Freshness
            // status, such as pending or rejected. Otherwise it gets a warning that later sales
            // may be missing.
            string basis = complete
                ? (periodCurrent ? $"Son senkron {Local(b.LastSyncAt!.Value)} itibarıyla" : $"Tam (son senkron {Local(b.LastSyncAt!.Value)})")
                : b.LastSyncAt != null
                    ? (coversSyncCutoff && !fr.Stale ? fr.Status : $"EKSİK OLABİLİR: son senkron {Local(b.LastSyncAt.Value)}; sonrasındaki satışlar raporda yok")
                : "Bu şubeden henüz veri gelmedi — rapora dahil edilemedi";
            // Collects one warning for each incomplete branch for the report.
            if (!complete) rows.Add($"{b.Code} — {b.Name}: {basis}");
            list.Add(new BranchSales(b.Id, b.Code, b.Name, completedSales.Count,
                branchSales.Count(s => s.Status == SaleStatus.Cancelled),
                gross, refTotal, gross - refTotal,
                branchPayments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount),
                branchPayments.Where(p => p.Method is PaymentMethod.CardExternalManual or PaymentMethod.CardIntegrated).Sum(p => p.Amount),
                branchPayments.Where(p => p.Method == PaymentMethod.Account).Sum(p => p.Amount), gp,
                complete, basis, b.LastSyncAt));
        }
        // An empty branch list is never reported as complete.
        bool allComplete = list.All(r => r.Complete) && list.Count > 0;
        // The total row uses Guid.Empty and code "TOPLAM". Gross profit counts null branches as
        // zero once any branch has a value.
        var total = new BranchSales(Guid.Empty, "TOPLAM", list.Count == 1 ? list[0].Name : $"{list.Count} şube",
            list.Sum(r => r.SaleCount), list.Sum(r => r.CancelledCount),
            list.Sum(r => r.Gross), list.Sum(r => r.Refunds), list.Sum(r => r.Net),
            list.Sum(r => r.Cash), list.Sum(r => r.Card), list.Sum(r => r.Account),
            list.Any(r => r.GrossProfit != null) ? list.Sum(r => r.GrossProfit.GetValueOrDefault()) : null,
            allComplete,
            allComplete ? "Bütün şubelerin verisi güncel" : "Toplam EKSİK OLABİLİR: güncel olmayan şubeler var (aşağıdaki uyarılara bakın)",
            null);
        return new SalesReport(fromDay, toDay, list, total, allComplete, rows, DateTime.UtcNow);
    }

    public static async Task<List<StockRow>> StockAsync(HqDbContext db, HqSessions.HqUserView u,
        string? q, Guid? onlyBranch)
    {
        var branches = (await VisibleBranchesAsync(db, u))
            .Where(b => onlyBranch == null || b.Id == onlyBranch).ToDictionary(b => b.Id);
        var ids = branches.Keys.ToList();
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.BranchId) && p.IsActive).ToListAsync();

        // An empty or null query keeps every product; otherwise name, barcode and stock code are
        // matched after normalization.
        var key = TextNormalizer.Normalize(q ?? "");
        if (key.Length > 0)
            products = products.Where(p => TextNormalizer.Normalize(p.Name + " " + p.Barcode + " " + p.StockCode).Contains(key)).ToList();

        // Groups the same product across branches by barcode, or by normalized name when there is
        // no barcode. The prefixes keep the two kinds of key apart.
        var groups = products.GroupBy(p => string.IsNullOrEmpty(p.Barcode) ? "N:" + TextNormalizer.Normalize(p.Name) : "B:" + p.Barcode!);
        var rows = new List<StockRow>();
        foreach (var g in groups)
        {
            var cells = g.OrderBy(p => branches[p.BranchId].Code)
                .Select(p => new StockBranchCell(p.BranchId, branches[p.BranchId].Code, p.Stock, p.UpdatedAt,
                    p.CriticalStock > 0 && p.Stock <= p.CriticalStock)).ToList();
            rows.Add(new StockRow(g.Key, g.First().Name, g.First().Barcode, g.Sum(p => p.Stock), cells));
        }
        // The 500-row cap applies after grouping and sorting, so it limits product groups, not
        // products.
        return rows.OrderBy(r => r.Name, StringComparer.Create(Tr, true)).Take(500).ToList();
    }
}
