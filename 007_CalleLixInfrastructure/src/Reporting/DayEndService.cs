/*
 * Builds end-of-day reports over business-day windows and records one close per business day. Each
 * public method reads settings for the day start hour and opens a fresh PosDbContext from the
 * factory. The private BuildAsync filters sales, refunds, cash movements, collections and shifts
 * by shift, time window, terminal and user, then folds them into one DayReport. CloseDayAsync
 * calls that same builder inside a transaction, so the stored DayClose snapshot carries the
 * report's own figures. It then writes an audit entry, commits, and may start an automatic backup.
 * PrintThermalAsync queues an already built report as a thermal print job with its own audit
 * entry.
 */
using Microsoft.EntityFrameworkCore;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;

namespace CalleLix.Infrastructure.Reporting;

public sealed class DayEndService : IDayEndService
{
    /// <summary>
    /// Turkish culture shared with DayEndFormatter, used below for case-insensitive ordering of
    /// product names.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = DayEndFormatter.Tr;

    private readonly IDbContextFactory<PosDbContext> _dbf;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Optional dependency; when it is null, closing a day skips the automatic backup step.
    /// </summary>
    private readonly IBackupCenter? _backup;

    public DayEndService(IDbContextFactory<PosDbContext> f, ISettingsService settings, IBackupCenter? backup = null)
    {
        _dbf = f;
        _settings = settings;
        _backup = backup;
    }

    /// <summary>
    /// Both card kinds and Bank count as card in every card total, in mixed-payment detection and
    /// in card collections. For example, a sale paid with CardIntegrated plus Bank counts as one
    /// method, not as mixed.
    /// </summary>
    private static bool IsCard(PaymentMethod m) => m is PaymentMethod.CardExternalManual or PaymentMethod.CardIntegrated or PaymentMethod.Bank;

    /// <summary>Şu an açık iş gününün tarihi.</summary>
    public async Task<DateTime> TodayAsync()
    {
        // Local wall-clock time; BusinessDay.Of maps it to a business date using the configured
        // DayStartHour.
        var now = DateTime.Now;
        var cfg = await _settings.GetAsync();
        return BusinessDay.Of(now, cfg.DayStartHour);
    }

    /// <summary>Aralıkta açılmış kasalar — gün sonundaki "Vardiya" seçicisi için.</summary>
    public async Task<List<DayShiftOption>> ShiftOptionsAsync(DateTime fromDay, DateTime toDay)
    {
        var cfg = await _settings.GetAsync();
        // The inclusive day range becomes an instant range that the query below treats as
        // half-open: OpenedAt >= from and < to.
        var (from, to) = BusinessDay.Window(fromDay, toDay, cfg.DayStartHour);
        await using var db = _dbf.CreateDbContext();
        // All users go into one dictionary, so labels resolve names without joins; an unknown id
        // is shown as "?".
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        // Only shifts opened inside the window are offered, so a shift opened before the window is
        // not listed even if it ran into it.
        var shifts = await db.Shifts.AsNoTracking()
            .Where(s => s.OpenedAt >= from && s.OpenedAt < to)
            .OrderBy(s => s.OpenedAt).ToListAsync();
        // Each label is cashier name, local open time as day.month hour:minute, then the local
        // close time, or "açık" when the shift has no ClosedAt.
        return shifts.Select(s => new DayShiftOption(s.Id,
            $"{users.GetValueOrDefault(s.UserId, "?")} · {Time.Local(s.OpenedAt):dd.MM HH:mm}" +
            $" – {(s.ClosedAt is { } c ? Time.Local(c).ToString("HH:mm") : "açık")}")).ToList();
    }

    public async Task<List<(Guid Id, string Name)>> TerminalOptionsAsync()
    {
        await using var db = _dbf.CreateDbContext();
        // Terminals are offered in creation order, not by name.
        var list = await db.Terminals.AsNoTracking().OrderBy(t => t.CreatedAt).ToListAsync();
        return list.Select(t => (t.Id, t.Name)).ToList();
    }

    public async Task<List<(Guid Id, string Name)>> StaffOptionsAsync()
    {
        await using var db = _dbf.CreateDbContext();
        // Staff are offered sorted by display name and include every user row.
        var list = await db.Users.AsNoTracking().OrderBy(u => u.DisplayName).ToListAsync();
        return list.Select(u => (u.Id, u.DisplayName)).ToList();
    }

    /// <summary>Seçili aralığın gün sonu raporu — iş günü sınırına göre.</summary>
    public async Task<DayReport> BuildAsync(DayQuery q, SessionUser by)
    {
        // The permission check runs before settings or the database are touched.
        if (!by.Can(Permission.ViewReports))
            throw new PosException("Gün sonu raporunu görme yetkiniz yok.");
        // Only the date parts are compared, so a single-day range (from equals to) is valid.
        if (q.ToDay.Date < q.FromDay.Date) throw new PosException("Bitiş tarihi başlangıçtan önce olamaz.");
        var cfg = await _settings.GetAsync();
        await using var db = _dbf.CreateDbContext();
        // Delegates to the shared builder with this context and the settings just read.
        return await BuildAsync(db, q, cfg);
    }

    /// <summary>Günü özetle kapatır ve özeti saklar. Bir iş günü yalnızca bir kez kapatılabilir;
    /// geçmiş bir gün de kapatılabilir, gelecek bir gün kapatılamaz.</summary>
    public async Task<DayCloseInfo> CloseDayAsync(DateTime businessDay, string? note, bool acceptOpenShifts, SessionUser by)
    {
        // The permission for closing a day is separate from ViewReports.
        if (!by.Can(Permission.DayClose))
            throw new PosException("Gün sonu kapanışı yetkiniz yok.");
        var cfg = await _settings.GetAsync();
        var day = businessDay.Date;
        // Any day up to the current business day may be closed, including past days; only a later
        // date is rejected.
        if (day > BusinessDay.Of(DateTime.Now, cfg.DayStartHour))
            throw new PosException("Gelecek bir gün kapatılamaz.");

        await using var db = _dbf.CreateDbContext();
        // Denetim ve kapanış kaydı tek işlemde yazılır; kayıt başarısız olursa işlem geri alınır.
        await using var tx = await db.Database.BeginTransactionAsync();
        // The duplicate check runs inside the transaction; a hit throws with the local close time
        // and the closer's name.
        var existing = await db.DayCloses.AsNoTracking().FirstOrDefaultAsync(d => d.BusinessDate == day);
        // Users are loaded before the duplicate check so its message can name the closer; the same
        // map feeds Info at the end.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        if (existing is not null)
            throw new PosException($"{day:dd.MM.yyyy} iş günü zaten kapatılmış " +
                $"({Time.Local(existing.ClosedAt):dd.MM.yyyy HH:mm}, {users.GetValueOrDefault(existing.ClosedByUserId, "?")}). " +
                "Bir gün ikinci kez kapatılamaz.");

        // Snapshot, raporla birebir aynı yoldan — kapanışta gösterilen rakamlar arşivdekiyle aynı çıkar.
        var report = await BuildAsync(db, new DayQuery(day, day, null, null, null), cfg);
        // Open shifts are the report's shift rows that have no ClosedAt.
        var open = report.Shifts.Where(s => s.ClosedAt is null).ToList();
        // With acceptOpenShifts false, this throws OpenShiftsException with the count and the
        // distinct cashier names, so the caller can ask and retry with true.
        if (open.Count > 0 && !acceptOpenShifts)
            throw new OpenShiftsException(
                $"{open.Count} kasa hâlâ açık ({string.Join(", ", open.Select(s => s.Cashier).Distinct())}). " +
                "Önce kasaları sayıp kapatın; yine de kapatmak isterseniz kasa farkı bu kapanışta eksik kalır.");

        // Copies the report's totals. Collections is cash plus card collections. CountedCash and
        // Difference come from the report, which leaves them null when any shift is open. A blank
        // note is stored as null, otherwise trimmed.
        var dc = new DayClose
        {
            BusinessDate = day,
            ClosedByUserId = by.Id,
            Terminal = Environment.MachineName,
            SaleCount = report.SaleCount,
            NetSales = report.NetSales,
            RefundTotal = report.RefundTotal,
            CashSales = report.CashSales,
            CardSales = report.CardSales,
            AccountSales = report.AccountSales,
            Collections = report.CashCollections + report.CardCollections,
            ExpectedCash = report.ExpectedCash,
            CountedCash = report.CountedCash,
            Difference = report.CashDifference,
            OpenShifts = open.Count,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim()
        };
        // The close row and its audit row are added before a single SaveChanges, so both are
        // written together or neither is.
        db.DayCloses.Add(dc);
        // Audit detail example: "03.04.2025: 12 satış, net 1.250,00, beklenen nakit 800,00", plus
        // the open-shift count and the note when present.
        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id,
            Action = "Gün sonu kapanışı",
            Detail = $"{day:dd.MM.yyyy}: {report.SaleCount} satış, net {report.NetSales:N2}, " +
                     $"beklenen nakit {report.ExpectedCash:N2}" + (open.Count > 0 ? $", {open.Count} açık kasa ile" : "") +
                     (dc.Note is null ? "" : " — " + dc.Note)
        });
        // A DbUpdateException becomes a readable "closed just now by another operation" error; the
        // transaction is then disposed without a commit.
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException)
        {
            // İki kişinin aynı gün kapanışını yakalar; ham sql hatası yerine okunur açıklama.
            throw new PosException($"{day:dd.MM.yyyy} iş günü az önce başka bir işlemle kapatıldı. " +
                "Bir gün ikinci kez kapatılamaz.");
        }
        // Commit only after the save succeeded.
        await tx.CommitAsync();
        // The Backup Centre of the machine holding the data decides, by its OnDayEnd setting.
        if (_backup != null) await _backup.RunAutoIfDueAsync("gün sonu", CancellationToken.None);
        // Info reuses the user map loaded at the start of the close.
        return Info(dc, users);
    }

    /// <summary>
    /// Maps a stored close to its DTO; the closer's name comes from the map, or "?" if unknown.
    /// </summary>
    private static DayCloseInfo Info(DayClose d, Dictionary<Guid, string> users) => new(
        d.BusinessDate, d.ClosedAt, users.GetValueOrDefault(d.ClosedByUserId, "?"), d.SaleCount,
        d.NetSales, d.RefundTotal, d.ExpectedCash, d.CountedCash, d.Difference, d.OpenShifts, d.Note);

    public async Task<List<DayCloseInfo>> ClosesAsync(DateTime fromDay, DateTime toDay)
    {
        await using var db = _dbf.CreateDbContext();
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        // Both ends are inclusive and compared as dates; results are listed newest business day
        // first.
        var f0 = fromDay.Date;
        var t0 = toDay.Date; // en geç iş günü, iş günü sınırı ne olursa olsun
        var list = await db.DayCloses.AsNoTracking()
            .Where(d => d.BusinessDate >= f0 && d.BusinessDate <= t0)
            .OrderByDescending(d => d.BusinessDate).ToListAsync();
        return list.Select(d => Info(d, users)).ToList();
    }

    /// <summary>Termal şerit metnini yazıcı kuyruğuna koyar.</summary>
    public async Task PrintThermalAsync(DayReport report, SessionUser by)
    {
        // Printing needs the same ViewReports permission as building the report.
        if (!by.Can(Permission.ViewReports))
            throw new PosException("Gün sonu raporunu yazdırma yetkiniz yok.");
        var cfg = await _settings.GetAsync();
        await using var db = _dbf.CreateDbContext();
        // The given report is formatted as is, at the configured paper width; it is not rebuilt
        // here.
        db.PrintJobs.Add(new PrintJob { Kind = PrintJobKind.DayEnd, Content = DayEndFormatter.Thermal(report, cfg.PaperWidthMm) });
        // The audit detail records which scope was printed.
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Gün sonu raporu yazdırıldı", Detail = report.Scope });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The caller supplies the context. CloseDayAsync passes one with an open transaction, so the
    /// snapshot is read in that transaction.
    /// </summary>
    private async Task<DayReport> BuildAsync(PosDbContext db, DayQuery q, PosSettings cfg)
    {
        var (from, to) = BusinessDay.Window(q.FromDay, q.ToDay, cfg.DayStartHour);
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        Shift? oneShift = null;
        // A chosen shift id that does not exist throws; when one is found, the time window no
        // longer filters the base queries.
        if (q.ShiftId is { } sid0)
            oneShift = await db.Shifts.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sid0)
                       ?? throw new PosException("Vardiya bulunamadı.");

        // These queries are only composed here; nothing runs until ToListAsync or SaleLoader.
        var sales = db.Sales.AsNoTracking().AsQueryable();
        var refunds = db.Refunds.AsNoTracking().Include(r => r.Lines).AsQueryable();
        var cash = db.CashMovements.AsNoTracking().AsQueryable();
        // Only Collection-type account transactions count as collections.
        var coll = db.AccountTransactions.AsNoTracking().Where(t => t.Type == AccountTxType.Collection);
        var shiftQ = db.Shifts.AsNoTracking().AsQueryable();

        // Shift mode takes every row tagged with that shift, whatever its time, in place of the
        // window filter.
        if (oneShift is not null)
        {
            sales = sales.Where(s => s.ShiftId == oneShift.Id);
            refunds = refunds.Where(r => r.ShiftId == oneShift.Id);
            cash = cash.Where(c => c.ShiftId == oneShift.Id);
            coll = coll.Where(t => t.ShiftId == oneShift.Id);
            shiftQ = shiftQ.Where(s => s.Id == oneShift.Id);
        }
        else
        {
            sales = sales.Where(s => s.CreatedAt >= from && s.CreatedAt < to);
            refunds = refunds.Where(r => r.CreatedAt >= from && r.CreatedAt < to);
            cash = cash.Where(c => c.CreatedAt >= from && c.CreatedAt < to);
            coll = coll.Where(t => t.CreatedAt >= from && t.CreatedAt < to);
            shiftQ = shiftQ.Where(s => s.OpenedAt >= from && s.OpenedAt < to);
        }
        // Terminal and user filters stack on top of either branch and apply to all five queries
        // alike.
        if (q.TerminalId is { } tid) { sales = sales.Where(s => s.TerminalId == tid); refunds = refunds.Where(r => r.TerminalId == tid); cash = cash.Where(c => c.TerminalId == tid); coll = coll.Where(t => t.TerminalId == tid); shiftQ = shiftQ.Where(s => s.TerminalId == tid); }
        if (q.UserId is { } uid) { sales = sales.Where(s => s.UserId == uid); refunds = refunds.Where(r => r.UserId == uid); cash = cash.Where(c => c.UserId == uid); coll = coll.Where(t => t.UserId == uid); shiftQ = shiftQ.Where(s => s.UserId == uid); }

        // Every loaded sale is kept for cancelled counts and activity times; totals below use only
        // Completed sales.
        var loaded = await SaleLoader.LoadAsync(db, sales);
        var done = loaded.Where(s => s.Status == SaleStatus.Completed).ToList();
        var refundList = await refunds.ToListAsync();
        var cashList = await cash.ToListAsync();
        var collList = await coll.ToListAsync();
        var shifts = await shiftQ.OrderBy(s => s.OpenedAt).ToListAsync();
        // Collections that another transaction reverses are dropped from card collections and from
        // staff collection totals.
        var collIds = collList.Select(t => t.Id).ToList();
        var reversed = (await db.AccountTransactions.AsNoTracking()
            .Where(t => t.ReversalOfId != null && collIds.Contains(t.ReversalOfId!.Value))
            .Select(t => t.ReversalOfId!.Value).ToListAsync()).ToHashSet();
        // Kartla veya bankayla yapılan, ters kaydı olmayan tahsilatlar.
        var cardColl = collList.Where(t => t.Method is { } m && IsCard(m) && !reversed.Contains(t.Id)).ToList();
        var payments = done.SelectMany(s => s.Payments).ToList();
        var saleLines = done.SelectMany(s => s.Lines).ToList();
        var refundLines = refundList.SelectMany(r => r.Lines).ToList();

        // İade satırlarının kaynak satış satırları — KDV oranı ve birim maliyet onlardan okunur.
        var srcIds = refundLines.Select(l => l.SaleLineId).Distinct().ToList();
        var lineOf = await db.SaleLines.AsNoTracking()
            .Where(l => srcIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id);

        // KDV — iade satırı, kaynak satış satırının oranıyla düşülür.
        var vat = new Dictionary<decimal, (decimal Incl, decimal Excl)>();
        // Accumulates per VAT rate: Incl adds the signed amount, Excl adds the signed
        // Money.VatIncluded of it; sign is +1 for sales and -1 for refunds.
        void AddVat(decimal rate, decimal total, int sign)
        {
            var v = vat.GetValueOrDefault(rate);
            vat[rate] = (v.Incl + sign * total, v.Excl + sign * Money.VatIncluded(total, rate));
        }
        foreach (var l in saleLines) AddVat(l.VatRate, l.Total, 1);
        foreach (var l in refundLines)
            if (lineOf.TryGetValue(l.SaleLineId, out var src)) AddVat(src.VatRate, l.Amount, -1);

        // Products that were either sold or refunded in scope, each listed once.
        var productIds = saleLines.Select(l => l.ProductId)
            .Concat(refundLines.Select(l => l.ProductId)).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Include(p => p.Category)
            .Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

        // Ürün kırılımı + maliyet: yalnızca satışta birim maliyeti kaydedilmiş satırlar kâra girer.
        decimal costedRevenue = 0, costTotal = 0, missingRev = 0;
        int missingLines = 0;
        var prodRows = new List<DayProductRow>();
        var soldLookup = saleLines.ToLookup(l => l.ProductId);
        var refLookup = refundLines.ToLookup(l => l.ProductId);
        // One product row per id; refund-only products also get a row with zero sold quantity.
        foreach (var pid in productIds)
        {
            var sold = soldLookup[pid].ToList();
            var refs = refLookup[pid].ToList();
            var qty = sold.Sum(l => l.Quantity);
            var rev = sold.Sum(l => l.Total);
            // Lines are split by whether a unit cost was recorded at sale time; only costed lines
            // enter the profit figures.
            var costed = sold.Where(l => l.UnitCost is not null).ToList();
            var unCosted = sold.Where(l => l.UnitCost is null).ToList();

            // İade, kaynak satış satırında maliyet varsa maliyetli gelirden ve maliyetten,
            // yoksa maliyetsiz gelirden düşülür.
            decimal retRev = 0, retCost = 0, retMissRev = 0;
            foreach (var r in refs)
            {
                // Refund cost uses the source line's unit cost, rounded. For example, 2 units at
                // 12.50 cost gives retCost 25.00.
                if (lineOf.TryGetValue(r.SaleLineId, out var srcLine) && srcLine.UnitCost is { } unitCost)
                {
                    retRev += r.Amount;
                    retCost += Money.Round(r.Quantity * unitCost);
                    continue;
                }
                retMissRev += r.Amount;
            }

            // Maliyetli parçanın geliri ve maliyeti AYNI satırlardan toplanır.
            var netRev = costed.Sum(l => l.Total) - retRev;
            // Example: costed sales total 100 with cost 60, and one refund of 20 whose cost is 12.
            // That gives netRev 80 and cost 48, so the row shows profit 32.
            var cost = costed.Sum(l => Money.Round(l.Quantity * l.UnitCost!.Value)) - retCost;
            costedRevenue += netRev; costTotal += cost; missingLines += unCosted.Count;
            missingRev += unCosted.Sum(l => l.Total) - retMissRev;

            // Cost and profit show only when the product has no uncosted sale or refund; otherwise
            // they are null, but the overall totals still accumulate.
            var complete = unCosted.Count == 0 && retMissRev == 0;
            // The name comes from the last sold line, else the last refund line; at least one
            // exists, because the id came from them.
            var name = sold.Count > 0 ? sold[^1].ProductName : refs[^1].ProductName;
            products.TryGetValue(pid, out var p);
            prodRows.Add(new DayProductRow(
                name, p?.Category?.Name ?? "Kategorisiz",
                qty, rev, sold.Sum(l => l.Discount), refs.Sum(x => x.Quantity), refs.Sum(x => x.Amount),
                complete ? cost : null,
                complete ? netRev - cost : null));
        }
        // Highest revenue first; ties sort by product name in Turkish culture, ignoring case.
        prodRows = prodRows.OrderByDescending(p => p.Revenue).ThenBy(p => p.Product, StringComparer.Create(Tr, true)).ToList();

        // Category totals are rolled up from the product rows, so "Kategorisiz" collects products
        // with no category.
        var categories = prodRows.GroupBy(p => p.Category).Select(g =>
            new DayCategoryRow(g.Key, g.Sum(x => x.Quantity), g.Sum(x => x.Revenue))).OrderByDescending(c => c.Revenue).ToList();

        // Kasa hareketleri
        var shiftRows = new List<DayShiftRow>();
        decimal opening = 0, counted = 0, diff = 0;
        bool openShift = false;
        foreach (var s in shifts)
        {
            // Each shift's movements are read without the window filter, one query per shift.
            var movs = await db.CashMovements.AsNoTracking().Where(c => c.ShiftId == s.Id).Select(c => c.Amount).ToListAsync();
            // An open shift's expected cash is its opening plus all its movements, rounded; a
            // closed shift shows its stored ExpectedCash.
            var expected = s.ClosedAt is null ? Money.Round(s.OpeningCash + movs.Sum()) : s.ExpectedCash;
            shiftRows.Add(new DayShiftRow(s.Id, users.GetValueOrDefault(s.UserId, "?"), s.OpenedAt,
                s.ClosedAt,
                s.ClosedByUserId is { } cb ? users.GetValueOrDefault(cb) : null,
                s.OpeningCash, expected,
                s.ClosedAt is null ? null : s.CountedCash,
                s.ClosedAt is null ? null : s.Difference, s.Note));
            opening += s.OpeningCash;
            // Counted cash and difference add up only from closed shifts; any open shift sets
            // openShift.
            if (s.ClosedAt is null) openShift = true; else { counted += s.CountedCash; diff += s.Difference; }
        }
        // Report-level expected cash is the openings of the listed shifts plus the filtered
        // movements, so it can differ from the per-shift rows when a shift crosses the window.
        var expectedCash = Money.Round(opening + cashList.Sum(c => c.Amount));

        // Personel kırılımı — satış, iade, tahsilat, vardiya ya da iptal kaydı olan herkes.
        var cancelledQ = oneShift is null
            ? db.Sales.AsNoTracking()
                .Where(s => s.CancelledAt >= from && s.CancelledAt < to
                            && s.CancelledByUserId != null
                            && (q.TerminalId == null || s.TerminalId == q.TerminalId))
            : db.Sales.AsNoTracking()
                .Where(s => s.ShiftId == oneShift.Id && s.CancelledByUserId != null);
        var cancelledBy = await cancelledQ.Select(s => s.CancelledByUserId!.Value).ToListAsync();
        // Staff ids gathered from every source, once each, kept to the chosen user when one is
        // set.
        var ids = done.Select(s => s.UserId).Concat(refundList.Select(r => r.UserId))
            .Concat(collList.Where(t => t.UserId.HasValue).Select(t => t.UserId!.Value))
            .Concat(shifts.Select(s => s.UserId)).Concat(shifts.Where(s => s.ClosedByUserId.HasValue).Select(s => s.ClosedByUserId!.Value))
            .Concat(cancelledBy)
            .Distinct().Where(id => q.UserId is not { } w || id == w).ToList();
        var staffRows = ids.Select(id =>
        {
            var ss = done.Where(s => s.UserId == id).ToList();
            var rr = refundList.Where(r => r.UserId == id).ToList();
            // Collections credited to this user, leaving out reversed ones.
            var pay = collList.Where(t => t.UserId == id && !reversed.Contains(t.Id)).Sum(t => t.Credit);
            return new DayStaffRow(users.GetValueOrDefault(id, "?"),
                ss.Count, ss.Sum(s => s.Total), pay, ss.Sum(s => s.DiscountTotal),
                rr.Count, rr.Sum(r => r.Total),
                cancelledBy.Count(c => c == id),
                shifts.Count(s => s.UserId == id),
                shifts.Count(s => s.ClosedByUserId == id),
                shifts.Where(s => s.UserId == id && s.ClosedAt.HasValue).Sum(s => s.Difference));
        }).OrderByDescending(s => s.SalesTotal).ThenBy(s => s.Name).ToList();

        // Ödeme karışımı + uyarılar
        var mixed = done.Where(s => s.Payments.Select(p => IsCard(p.Method) ? PaymentMethod.CardExternalManual : p.Method).Distinct().Count() > 1).ToList();
        var mixedPayments = mixed.SelectMany(s => s.Payments).ToList();
        // Activity times include cancelled sales, because they come from all loaded sales.
        var allTimes = loaded.Select(s => s.CreatedAt).Concat(refundList.Select(r => r.CreatedAt))
            .Concat(cashList.Select(c => c.CreatedAt))
            .Concat(collList.Select(t => t.CreatedAt)).ToList();
        var warnings = new List<string>();
        if (openShift) warnings.Add($"{shifts.Count(s => s.ClosedAt is null)} kasa hâlâ açık: sayılan nakit ve kasa farkı eksiktir.");
        if (missingLines > 0) warnings.Add($"{missingLines} satış satırının maliyeti kayıtlı değil; kâr tutarı eksiktir.");
        // An open shift is treated as ending at the current UTC time; the check runs only when not
        // scoped to one shift.
        if (oneShift is null && shifts.Any(s => (s.ClosedAt ?? DateTime.UtcNow) > to))
            warnings.Add("Bir vardiya iş günü sınırını aşıyor; kasa mutabakatı o vardiyanın sonraki güne ait hareketlerini içermez.");

        // Kapanış özeti yalnızca filtresiz, tek iş günlük raporda gösterilir.
        DayCloseInfo? close = null;
        if (oneShift is null && q.UserId is null && q.TerminalId is null && q.FromDay.Date == q.ToDay.Date)
        {
            // Only a single, unfiltered day is looked up against a stored close.
            var snap = await db.DayCloses.AsNoTracking().FirstOrDefaultAsync(d => d.BusinessDate == q.FromDay.Date);
            if (snap is not null)
            {
                close = Info(snap, users);
                // Any gap between the stored and recomputed net sales, expected cash or refund
                // total means records changed after the close, which triggers this warning.
                if (snap.NetSales != done.Sum(s => s.Total) || snap.ExpectedCash != expectedCash || snap.RefundTotal != refundList.Sum(r => r.Total))
                    warnings.Add($"Kapanıştan sonra bu iş gününe işlem kaydedildi: kapanışta net satış {snap.NetSales:N2}, beklenen nakit {snap.ExpectedCash:N2} TL idi.");
            }
        }

        // Scope text: the shift's cashier and open time, the single business day, or a range
        // marked "toplu".
        var scope = oneShift is not null
            ? $"Vardiya: {users.GetValueOrDefault(oneShift.UserId, "?")} · {Time.Local(oneShift.OpenedAt):dd.MM.yyyy HH:mm}"
            : q.FromDay.Date == q.ToDay.Date
                ? $"İş günü {q.FromDay:dd.MM.yyyy}"
                : $"{q.FromDay:dd.MM.yyyy} – {q.ToDay:dd.MM.yyyy} (toplu)";
        if (q.UserId is { } u) scope += $" · personel: {users.GetValueOrDefault(u, "?")}";
        string? terminalName = null;
        if (q.TerminalId is { } tq)
        {
            // A terminal id with no matching row is shown as "?".
            terminalName = (await db.Terminals.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tq))?.Name ?? "?";
            scope += $" · kasa: {terminalName}";
        }

        return new DayReport
        {
            Scope = scope,
            FromDay = oneShift is not null ? BusinessDay.Of(Time.Local(oneShift.OpenedAt), cfg.DayStartHour) : q.FromDay.Date,
            ToDay = oneShift is not null ? BusinessDay.Of(Time.Local(oneShift.OpenedAt), cfg.DayStartHour) : q.ToDay.Date,
            DayStartHour = BusinessDay.Clamp(cfg.DayStartHour),
            GeneratedAt = DateTime.Now,
            BusinessName = cfg.BusinessName,
            Address = cfg.Address,
            TaxInfo = string.Join(" · ", new[] { cfg.TaxOffice, cfg.TaxNo }.Where(x => !string.IsNullOrWhiteSpace(x))),
            Terminal = terminalName ?? "Tüm kasalar",
            FirstActivity = allTimes.Count > 0 ? allTimes.Min() : null,
            LastActivity = allTimes.Count > 0 ? allTimes.Max() : null,
            SaleCount = done.Count,
            CancelledCount = loaded.Count(s => s.Status == SaleStatus.Cancelled),
            RefundCount = refundList.Count,
            Gross = done.Sum(s => s.Subtotal),
            LineDiscounts = saleLines.Sum(l => l.LineDiscount),
            CartDiscounts = done.Sum(s => s.CartDiscount),
            NetSales = done.Sum(s => s.Total),
            RefundTotal = refundList.Sum(r => r.Total),
            ItemQuantity = saleLines.Sum(l => l.Quantity),
            Vat = vat.OrderBy(v => v.Key).Select(v => new VatRow(v.Key, v.Value.Incl - v.Value.Excl, v.Value.Excl, v.Value.Incl)).ToList(),
            CashSales = payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount),
            CardSales = payments.Where(p => IsCard(p.Method)).Sum(p => p.Amount),
            AccountSales = payments.Where(p => p.Method == PaymentMethod.Account).Sum(p => p.Amount),
            MixedCount = mixed.Count, MixedCash = mixedPayments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount),
            MixedCard = mixedPayments.Where(p => IsCard(p.Method)).Sum(p => p.Amount), MixedAccount = mixedPayments.Where(p => p.Method == PaymentMethod.Account).Sum(p => p.Amount),
            CashCollections = cashList.Sum(c => c.Type == CashMovementType.AccountCollection ? c.Amount : 0), CardCollections = cardColl.Sum(t => t.Credit),
            CashRefunds = -cashList.Sum(c => c.Type == CashMovementType.Refund ? c.Amount : 0), CardRefunds = refundList.Where(r => IsCard(r.Method)).Sum(r => r.Total),
            AccountRefunds = refundList.Where(r => r.Method == PaymentMethod.Account).Sum(r => r.Total),
            OpeningCash = opening, CashSalesIn = cashList.Sum(c => c.Type == CashMovementType.SaleCash ? c.Amount : 0),
            CashIn = cashList.Sum(c => c.Type == CashMovementType.CashIn ? c.Amount : 0), CashOut = -cashList.Sum(c => c.Type == CashMovementType.CashOut ? c.Amount : 0),
            Expenses = -cashList.Sum(c => c.Type == CashMovementType.Expense ? c.Amount : 0), CancelledCash = -cashList.Sum(c => c.Type == CashMovementType.SaleCancelCash ? c.Amount : 0),
            ExpectedCash = expectedCash,
            CountedCash = shifts.Count > 0 && !openShift ? counted : null, CashDifference = shifts.Count > 0 && !openShift ? diff : null,
            Shifts = shiftRows,
            Products = prodRows,
            Categories = categories,
            CostedRevenue = costedRevenue, CostTotal = costTotal, MissingCostLines = missingLines, MissingCostRevenue = missingRev,
            Staff = staffRows,
            Close = close,
            Warnings = warnings
        };
    }
}
