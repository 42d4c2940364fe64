/*
 * Manages a cashier's cash-drawer shift through an EF Core context factory. It opens a shift with
 * a starting float, records manual cash in, cash out and expenses, closes a shift against a
 * counted amount, and hands an open drawer to another staff member by closing one shift and
 * opening the next with the counted cash. Each public method creates its own short-lived context,
 * so no tracked state survives between calls. BuildAsync alone turns a shift's movements, sales,
 * refunds and card collections into a ShiftSummary. Closing, handover, listing and the printable
 * report all rely on it.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

public sealed class ShiftManagementService : IShiftManagement
{
    /// <summary>
    /// Factory for a fresh PosDbContext per operation; every method disposes its context before
    /// returning.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _f;
    /// <summary>
    /// Optional; when null, PrintReportAsync falls back to a default PosSettings instance for paper
    /// width and business name.
    /// </summary>
    private readonly ISettingsService? _settings;

    public ShiftManagementService(IDbContextFactory<PosDbContext> f, ISettingsService? settings = null)
    {
        _f = f;
        _settings = settings;
    }

    /// <summary>
    /// Returns the id of the user's open shift, or null when there is none, exactly as
    /// ShiftHelper.FindOpenAsync reports it.
    /// </summary>
    public async Task<Guid?> GetOpenAsync(Guid userId)
    {
        await using var db = _f.CreateDbContext();
        return await ShiftHelper.FindOpenAsync(db, userId);
    }

    /// <summary>
    /// Zero is an accepted opening amount; only negative values are rejected. The new shift's id is
    /// read after SaveChangesAsync has persisted it together with its audit entry.
    /// </summary>
    public async Task<Guid> OpenAsync(Guid userId, decimal openingCash)
    {
        if (openingCash < 0)
            throw new PosException("Açılış tutarı negatif olamaz.");

        await using var db = _f.CreateDbContext();
        // Kullanıcı kaydı DB'den taze yüklenir; kayıt silinmiş/pasiflenmişse
        // vardiya da açılamaz.
        var actor = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId);
        if (actor is null || !actor.IsActive)
            throw new PosException("Kullanıcı bulunamadı veya pasif. Yeniden giriş yapın.");
        // Aynı kullanıcının birden çok açık vardiyası olamaz; personel değişince
        // kasa devredilir (HandoverAsync). Ortak modda terminalde tek açık vardiya.
        if (await ShiftHelper.FindOpenAsync(db, userId) is not null)
            throw new PosException(
                await ShiftHelper.SharedAsync(db)
                    ? "Bu kasada zaten açık bir vardiya var (ortak vardiya)."
                    : "Bu kasiyerin zaten açık bir kasası var.");

        // The stored opening cash goes through Money.Round, while the audit detail formats the
        // amount as it was passed in.
        var s = new Shift { UserId = userId, OpeningCash = Money.Round(openingCash) };
        db.Shifts.Add(s);
        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = "Kasa açıldı", Detail = $"Açılış {openingCash:N2} TL" });
        await db.SaveChangesAsync();

        return s.Id;
    }

    /// <summary>
    /// Edits the opening float of a shift that is still open, stamps an audit entry with the old
    /// and new amounts, and clears AutoOpened.
    /// </summary>
    public async Task SetOpeningCashAsync(Guid shiftId, decimal openingCash, SessionUser by)
    {
        if (openingCash < 0)
            throw new PosException("Açılış tutarı negatif olamaz.");

        await using var db = _f.CreateDbContext();
        var s = await db.Shifts.FirstOrDefaultAsync(x => x.Id == shiftId)
                ?? throw new PosException("Vardiya bulunamadı.");
        if (s.ClosedAt is not null)
            throw new PosException("Kapatılmış vardiyanın açılış tutarı değiştirilemez.");

        // Tutar 0 ile otomatik açılan vardiyanın önce tutar girmesine izin ver;
        // sonraki değişiklikler (manuel vardiyada) yetki ister.
        bool canEdit = (s.UserId == by.Id && s.AutoOpened && s.OpeningCash == 0)
                       || by.Can(Permission.ShiftClose);
        if (!canEdit)
            throw new PosException("Açılış tutarını değiştirme yetkiniz yok.");

        var old = s.OpeningCash;
        s.OpeningCash = Money.Round(openingCash);
        // Clearing the flag is what makes the owner's free first edit a one-time exception.
        s.AutoOpened = false;
        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id,
            Action = "Kasa açılış tutarı",
            Detail = $"{old:N2} → {s.OpeningCash:N2} TL"
        });

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Only the three manual movement types are accepted here. Sale, refund, cancellation and
    /// collection movements are rejected with the same error.
    /// </summary>
    public async Task CashMoveAsync(Guid userId, CashMovementType type, decimal amount, string description)
    {
        if (type is not (CashMovementType.CashIn or CashMovementType.CashOut or CashMovementType.Expense))
            throw new PosException("Geçersiz kasa hareketi.");
        if (amount <= 0)
            throw new PosException("Tutar sıfırdan büyük olmalı.");
        if (string.IsNullOrWhiteSpace(description))
            throw new PosException("Açıklama gerekli.");

        await using var db = _f.CreateDbContext();
        // The permission check runs before the open-shift lookup, so a user without CashMove gets
        // the permission error even when no shift is open.
        await Guard.RequireAsync(db, userId, Permission.CashMove, "Kasa giriş / çıkış kaydı yetkiniz yok.");

        // The movement is booked on the caller's own open shift as FindOpenAsync resolves it; no
        // shift id is taken from the caller.
        var shiftId = await ShiftHelper.FindOpenAsync(db, userId)
                      ?? throw new PosException("Önce kasayı açın.");

        // CashIn is stored positive; CashOut and Expense are stored negative. For example, an
        // expense of 25 is saved as -25, and the audit detail shows 25 again via Math.Abs.
        var signed = type == CashMovementType.CashIn ? Money.Round(amount) : -Money.Round(amount);

        db.CashMovements.Add(new CashMovement
        {
            ShiftId = shiftId,
            Type = type,
            Amount = signed,
            Description = description.Trim(),
            UserId = userId
        });

        db.AuditLogs.Add(new AuditLog
        {
            UserId = userId,
            Action = type == CashMovementType.CashIn ? "Kasa girişi" : type == CashMovementType.Expense ? "Gider" : "Kasa çıkışı",
            Detail = $"{Math.Abs(signed):N2} TL — {description.Trim()}"
        });

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Loads the shift untracked and delegates to BuildAsync; an unknown id throws instead of
    /// returning null.
    /// </summary>
    public async Task<ShiftSummary> SummaryAsync(Guid shiftId)
    {
        await using var db = _f.CreateDbContext();
        var s = await db.Shifts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == shiftId)
                ?? throw new PosException("Vardiya bulunamadı.");
        return await BuildAsync(db, s);
    }

    /// <summary>
    /// The two card methods count as card money; every other method, including Account, is left out
    /// of card totals.
    /// </summary>
    private static bool IsCard(PaymentMethod m) => m is PaymentMethod.CardExternalManual or PaymentMethod.CardIntegrated;

    /// <summary>
    /// Builds a ShiftSummary from data loaded per shift. Cash figures come from the signed
    /// CashMovements rows, card and account sale figures come from the payments of completed sales
    /// only, and refund figures come from Refund rows by method. Every user's display name is
    /// loaded once for the cashier and closer lookups.
    /// </summary>
    private static async Task<ShiftSummary> BuildAsync(PosDbContext db, Shift s)
    {
        var cash = await db.CashMovements.AsNoTracking().Where(c => c.ShiftId == s.Id).ToListAsync();
        var sales = await db.Sales.AsNoTracking().Include(x => x.Payments).Where(x => x.ShiftId == s.Id).ToListAsync();
        var refunds = await db.Refunds.AsNoTracking().Where(x => x.ShiftId == s.Id).ToListAsync();

        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);

        // Vardiyadaki kartlı cari tahsilatlar.
        var collections = await db.AccountTransactions.AsNoTracking()
            .Where(t => t.ShiftId == s.Id && t.Type == AccountTxType.Collection
                   && t.Method == PaymentMethod.CardExternalManual)
            .ToListAsync();
        // These IDs are used to find reversing entries. A collection that has been reversed is
        // left out of the card collection total. Only CardExternalManual collections are selected.
        var collIds = collections.Select(t => t.Id).ToList();
        // İptal edilmiş (tombstone) tahsilatlar toplama girmez.
        var reversed = (await db.AccountTransactions.AsNoTracking()
                .Where(t => t.ReversalOfId != null && collIds.Contains(t.ReversalOfId.Value))
                .Select(t => t.ReversalOfId!.Value).ToListAsync())
            .ToHashSet();

        // Sales in any other status are dropped, so the sale count, card and account sales and
        // discount total reflect completed sales only.
        var totalSales = sales.Where(x => x.Status == SaleStatus.Completed).ToList();
        var payments = totalSales.SelectMany(x => x.Payments).ToList();

        // Açık vardiyada kasada olması gereken nakit canlı hesaplanır: vardiya içindeki
        // nakit hareketleri anında yansır. Kapalı vardiyada kapanıştaki ExpectedCash
        // kullanılır; böylece sonraki düzeltmeler raporları değiştirmez.
        var expected = s.ClosedAt is null
            ? Money.Round(s.OpeningCash + cash.Sum(c => c.Amount))
            : s.ExpectedCash;

        // Outflow totals are negated sums of signed amounts. With the movements above, the
        // CashOut-or-Expense argument becomes 65 and the Expense-only argument becomes 25. An
        // unknown cashier shows as "?", while an unknown closer becomes null.
        return new ShiftSummary(
            s.Id,
            users.GetValueOrDefault(s.UserId, "?"),
            s.OpenedAt,
            s.ClosedAt,
            s.OpeningCash,
            totalSales.Count,
            cash.Where(c => c.Type == CashMovementType.SaleCash).Sum(c => c.Amount),
            payments.Where(p => IsCard(p.Method)).Sum(p => p.Amount),
            -cash.Where(c => c.Type == CashMovementType.Refund).Sum(c => c.Amount),
            refunds.Where(r => IsCard(r.Method)).Sum(r => r.Total),
            cash.Where(c => c.Type == CashMovementType.CashIn).Sum(c => c.Amount),
            -(cash.Where(c => c.Type == CashMovementType.CashOut || c.Type == CashMovementType.Expense).Sum(c => c.Amount)),
            -cash.Where(c => c.Type == CashMovementType.SaleCancelCash).Sum(c => c.Amount),
            expected,
            s.ClosedAt is null ? null : s.CountedCash,
            s.ClosedAt is null ? null : s.Difference,
            totalSales.Sum(x => x.DiscountTotal),
            s.AutoOpened,
            s.Note,
            payments.Where(p => p.Method == PaymentMethod.Account).Sum(p => p.Amount),
            cash.Where(c => c.Type == CashMovementType.AccountCollection).Sum(c => c.Amount),
            collections.Where(t => !reversed.Contains(t.Id)).Sum(t => t.Credit),
            refunds.Where(r => r.Method == PaymentMethod.Account).Sum(r => r.Total),
            -cash.Where(c => c.Type == CashMovementType.Expense).Sum(c => c.Amount),
            s.UserId,
            s.ClosedByUserId == null ? null : users.GetValueOrDefault(s.ClosedByUserId.Value));
    }

    /// <summary>
    /// Closes an open shift inside a database transaction. The expected cash is frozen from a live
    /// summary, the counted cash and difference are stored, and the summary is rebuilt from the
    /// closed state.
    /// </summary>
    public async Task<ShiftSummary> CloseAsync(Guid shiftId, decimal countedCash, string? note, SessionUser by)
    {
        if (countedCash < 0)
            throw new PosException("Sayılan nakit negatif olamaz.");

        await using var db = _f.CreateDbContext();
        // Any exception before CommitAsync leaves the transaction uncommitted, so a rejected
        // close, such as a missing note, writes nothing.
        await using var tx = await db.Database.BeginTransactionAsync();

        var s = await db.Shifts.FirstOrDefaultAsync(x => x.Id == shiftId)
                ?? throw new PosException("Vardiya bulunamadı.");

        if (s.ClosedAt is not null)
            throw new PosException("Bu vardiya zaten kapatılmış.");

        // Ortak modda aynı terminaldeki herhangi bir kasiyer kapatabilir
        // (vardiya sahibi fark etmez, kasayı o terminal kullanıyor).
        bool sameTerminalShared = await ShiftHelper.SharedAsync(db)
                                  && s.TerminalId == TerminalScope.Current;

        // The owner, anyone on the same terminal in shared mode, or a ShiftClose holder may
        // close the shift.
        if (s.UserId != by.Id && !sameTerminalShared && !by.Can(Permission.ShiftClose))
            throw new PosException("Başka kasiyerin vardiyasını kapatma yetkiniz yok.");

        // BuildAsync runs while ClosedAt is still null, so ExpectedCash here is the live
        // opening-plus-movements figure. Setting ClosedAt first would make it read the still-empty
        // stored value.
        var summary = await BuildAsync(db, s);

        s.ExpectedCash = summary.ExpectedCash;
        s.CountedCash = Money.Round(countedCash);
        // The difference is taken from the unrounded counted amount and then rounded. Example:
        // expected 335 and counted 330 give -5, which then requires a note.
        s.Difference = Money.Round(countedCash - summary.ExpectedCash);

        if (s.Difference != 0 && string.IsNullOrWhiteSpace(note))
            throw new PosException($"Kasa farkı var ({s.Difference:N2} TL). Farkın nedenini açıklama alanına yazın.");

        s.ClosedAt = DateTime.UtcNow;
        s.ClosedByUserId = by.Id;
        s.Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id,
            Action = "Kasa kapatıldı",
            Detail = $"Beklenen {s.ExpectedCash:N2}, sayılan {s.CountedCash:N2}, fark {s.Difference:N2}{(s.Note is null ? "" : " — " + s.Note)}"
        });

        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // With ClosedAt now set, this second build reports the stored ExpectedCash plus the
        // counted cash and difference, which were null in the first build.
        return await BuildAsync(db, s);
    }

    /// <summary>
    /// Closes the current shift and opens a new one for another user in one transaction. The
    /// counted cash becomes the new shift's opening float, and the hand-over is recorded as a
    /// ShiftHandover row.
    /// </summary>
    public async Task<HandoverInfo> HandoverAsync(Guid fromShiftId, Guid toUserId, decimal countedCash,
        string? note, SessionUser by)
    {
        if (countedCash < 0)
            throw new PosException("Sayılan nakit negatif olamaz.");

        await using var db = _f.CreateDbContext();

        // Ortak modda tek açık vardiyayı tüm personel birlikte kullanır;
        // devir yerine personel değiştirilir.
        if (await ShiftHelper.SharedAsync(db))
            throw new PosException(
                "Ortak vardiya açıkken kasa devri yapılmaz: personel aynı vardiyada çalışır. Personel değiştirmek yeterlidir.");

        await using var tx = await db.Database.BeginTransactionAsync();

        var from = await db.Shifts.FirstOrDefaultAsync(x => x.Id == fromShiftId)
                   ?? throw new PosException("Vardiya bulunamadı.");

        if (from.ClosedAt is not null)
            throw new PosException("Bu vardiya zaten kapatılmış.");

        // Unlike CloseAsync, shared terminal use grants nothing here: only the owner or a
        // ShiftClose holder may hand over.
        if (from.UserId != by.Id && !by.Can(Permission.ShiftClose))
            throw new PosException("Başka kasiyerin kasasını devretme yetkiniz yok.");

        if (toUserId == from.UserId)
            throw new PosException("Kasa aynı personele devredilemez.");

        var to = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == toUserId);
        if (to is null || !to.IsActive)
            throw new PosException("Devralacak personel bulunamadı veya pasif.");
        // The receiver's effective permissions come from role plus the CSV overrides; without
        // Sell, the hand-over is refused.
        if (!Permissions.Effective(to.Role, to.PermissionsCsv).Contains(Permission.Sell))
            throw new PosException($"{to.DisplayName} satış yetkisine sahip değil; kasa devredilemez.");

        // A receiver who already has any open shift blocks the hand-over, so no user ends up with
        // two open shifts through this path.
        if (await db.Shifts.AnyAsync(x => x.UserId == toUserId && x.ClosedAt == null))
            throw new PosException($"{to.DisplayName} adına zaten açık bir kasa var. Önce o kasa kapatılmalı.");

        var summary = await BuildAsync(db, from);

        var countedRounded = Money.Round(countedCash);
        // Same rule as closing: a non-zero difference needs a note. Here the difference is
        // computed from the already rounded counted value.
        var diff = Money.Round(countedRounded - summary.ExpectedCash);
        if (diff != 0 && string.IsNullOrWhiteSpace(note))
            throw new PosException($"Kasa farkı var ({diff:N2} TL). Farkın nedenini açıklama alanına yazın.");
        var noteTrim = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

        from.ExpectedCash = summary.ExpectedCash;
        from.CountedCash = countedRounded;
        from.Difference = diff;
        from.ClosedAt = DateTime.UtcNow;
        from.ClosedByUserId = by.Id;
        // The closing note always starts with the receiver's name, so a handed-over shift carries
        // a note even when the difference is zero.
        from.Note = "Devir: " + to.DisplayName + (noteTrim is null ? "" : " — " + noteTrim);

        // The new shift stays on the same terminal, and its float equals what was physically
        // counted, not the expected amount.
        var next = new Shift { UserId = toUserId, OpeningCash = countedRounded, TerminalId = from.TerminalId };
        db.Shifts.Add(next);

        var handover = new ShiftHandover
        {
            TerminalId = from.TerminalId,
            FromUserId = from.UserId,
            ToUserId = toUserId,
            FromShiftId = from.Id,
            ToShiftId = next.Id,
            ExpectedCash = summary.ExpectedCash,
            CountedCash = countedRounded,
            Difference = diff,
            Note = noteTrim
        };
        db.ShiftHandovers.Add(handover);

        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id,
            Action = "Kasa devir teslimi",
            Detail = $"{summary.Cashier} → {to.DisplayName}: beklenen {summary.ExpectedCash:N2}, sayılan {countedRounded:N2}, fark {diff:N2}"
                     + (noteTrim is null ? "" : " — " + noteTrim)
        });

        await db.SaveChangesAsync();
        await tx.CommitAsync();

        // The terminal name is looked up after commit, for display only. It stays null when the
        // hand-over has no terminal or the terminal row is missing.
        string? terminal = null;
        if (handover.TerminalId is { } tid)
            terminal = await db.Terminals.AsNoTracking()
                .Where(t => t.Id == tid).Select(t => t.Name).FirstOrDefaultAsync();

        return new HandoverInfo(Time.Local(handover.CreatedAt), summary.Cashier, to.DisplayName,
            handover.ExpectedCash, handover.CountedCash, handover.Difference, handover.Note, next.Id, terminal);
    }

    /// <summary>
    /// Lists hand-overs created in the half-open range [fromUtc, toUtc), newest first. Unknown user
    /// names show as "?" and an unresolved terminal as null.
    /// </summary>
    public async Task<List<HandoverInfo>> HandoversAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _f.CreateDbContext();
        var rows = await db.ShiftHandovers.AsNoTracking()
            .Where(h => h.CreatedAt >= fromUtc && h.CreatedAt < toUtc)
            .OrderByDescending(h => h.CreatedAt)
            .ToListAsync();

        // All users and terminals are loaded as dictionaries so each row is resolved in memory
        // rather than by a query per row.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        var terminals = await db.Terminals.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name);

        return rows.Select(h =>
        {
            var created = Time.Local(h.CreatedAt);
            var fromName = users.GetValueOrDefault(h.FromUserId, "?");
            var toName = users.GetValueOrDefault(h.ToUserId, "?");
            var expected = h.ExpectedCash;
            var counted = h.CountedCash;
            var diff = h.Difference;
            var noteText = h.Note;
            var toShiftId = h.ToShiftId;
            string? terminal = h.TerminalId is { } tid ? terminals.GetValueOrDefault(tid) : null;

            return new HandoverInfo(created, fromName, toName, expected, counted, diff, noteText, toShiftId, terminal);
        }).ToList();
    }

    /// <summary>
    /// Returns summaries for shifts opened in [fromUtc, toUtc), newest first. No permission filter
    /// is applied here.
    /// </summary>
    public async Task<List<ShiftSummary>> ListAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _f.CreateDbContext();
        var list = await db.Shifts.AsNoTracking()
            .Where(s => s.OpenedAt >= fromUtc && s.OpenedAt < toUtc)
            .OrderByDescending(s => s.OpenedAt)
            .ToListAsync();

        var result = new List<ShiftSummary>();
        // Summaries are built one after another on the same context; an EF Core context does not
        // support concurrent queries, so these awaits must stay sequential.
        foreach (var s in list)
            result.Add(await BuildAsync(db, s));
        return result;
    }

    public async Task<List<ShiftSummary>> ListForAsync(SessionUser by, DateTime fromUtc, DateTime toUtc, bool openOnly = false)
    {
        // Holders of ViewReports or ShiftClose see every user's shifts; anyone else sees only
        // their own.
        bool all = by.Can(Permission.ViewReports) || by.Can(Permission.ShiftClose);
        await using var db = _f.CreateDbContext();

        IQueryable<Shift> q = db.Shifts.AsNoTracking();
        // Because && binds tighter than ||, the filter is (opened in range) OR (still open). Open
        // shifts from earlier dates therefore always appear.
        q = openOnly
            ? q.Where(s => s.ClosedAt == null)                               // Yalnız açık vardiyalar
            : q.Where(s => s.OpenedAt >= fromUtc && s.OpenedAt < toUtc || s.ClosedAt == null); // Tarih aralığı + açık olanlar
        if (!all)
            q = q.Where(s => s.UserId == by.Id);

        // At most the 400 most recently opened matching shifts are summarised.
        var list = await q.OrderByDescending(s => s.OpenedAt).Take(400).ToListAsync();

        var result = new List<ShiftSummary>();
        foreach (var s in list)
            result.Add(await BuildAsync(db, s));
        return result;
    }

    /// <summary>
    /// Lists a shift's cash movements newest first, with local time, type, description ("" when
    /// null), signed amount and user name.
    /// </summary>
    public async Task<List<CashMoveRow>> MovementsAsync(Guid shiftId)
    {
        await using var db = _f.CreateDbContext();
        var rows = await db.CashMovements.AsNoTracking()
            .Where(c => c.ShiftId == shiftId)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync();

        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);

        // Satışa bağlı hareketler (satış / iptal) için ardışık fiş numarasını çözümle.
        var saleIds = rows.Where(c => c.SaleId is not null)
                          .Select(c => c.SaleId!.Value).Distinct().ToList();
        var seqs = await db.Sales.AsNoTracking()
            .Where(s => saleIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.ReceiptSeq);

        return rows.Select(c => new CashMoveRow(
            Time.Local(c.CreatedAt),
            c.Type,
            c.Description ?? "",
            c.Amount,
            c.UserId is null ? null : users.GetValueOrDefault(c.UserId.Value),
            // Satışa bağlı olmayan hareketlerde fiş numarası boş kalır.
            c.SaleId is { } id && seqs.TryGetValue(id, out var seq) ? seq : (long?)null)).ToList();
    }

    /// <summary>
    /// Every type not listed, including AccountCollection, falls back to "Cari tahsilat".
    /// </summary>
    public static string TypeText(CashMovementType t) => t switch
    {
        CashMovementType.SaleCash => "Nakit satış",
        CashMovementType.SaleCancelCash => "Satış iptali",
        CashMovementType.CashIn => "Kasa girişi",
        CashMovementType.CashOut => "Kasa çıkışı",
        CashMovementType.Expense => "Gider",
        CashMovementType.Refund => "Nakit iade",
        _ => "Cari tahsilat"
    };

    // Vardiya kapanış raporu — satır yapısı ReportTable olarak tutulur,
    // yazdırma bunu sabit genişlikli metne çevirir.
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Formats with two decimals in tr-TR, where "." groups thousands and "," marks decimals; for
    /// example, 1234.5 becomes "1.234,50".
    /// </summary>
    private static string M(decimal v) => v.ToString("N2", Tr);

    /// <summary>
    /// Turns the summary into label/amount rows. CountedCash and Difference show "—" while the
    /// shift is open. The row with two empty strings is the separator that PrintReportAsync draws
    /// as a dashed line.
    /// </summary>
    public async Task<ReportTable> ReportAsync(Guid shiftId)
    {
        var s = await SummaryAsync(shiftId);

        // The CashOut total includes expenses, so the cash-out row subtracts Expenses to avoid
        // counting them twice. With 40 cash out and 25 expense, the rows read 40 and 25.
        var rows = new List<string[]>(20)
        {
            new[] { "Açılış nakdi", M(s.OpeningCash) },
            new[] { "Nakit satış (+)", M(s.CashSales) },
            new[] { "Nakit cari tahsilat (+)", M(s.CashCollections) },
            new[] { "Kasa girişi (+)", M(s.CashIn) },
            new[] { "Nakit iade (−)", M(s.CashRefunds) },
            new[] { "Satış iptali nakit (−)", M(s.Cancellations) },
            new[] { "Kasa çıkışı (−)", M(s.CashOut - s.Expenses) },
            new[] { "Gider (−)", M(s.Expenses) },
            new[] { "KASADA OLMASI GEREKEN NAKİT", M(s.ExpectedCash) },
            new[] { "Sayılan nakit", s.CountedCash is { } c ? M(c) : "—" },
            new[] { "Kasa farkı", s.Difference is { } d ? M(d) : "—" },
            new[] { "", "" },
            new[] { "Satış adedi", s.SaleCount.ToString() },
            new[] { "Kart satış (nakde dahil değil)", M(s.CardSales) },
            new[] { "Veresiye satış (nakde dahil değil)", M(s.AccountSales) },
            new[] { "Toplam satış", M(s.TotalSales) },
            new[] { "İndirim toplamı", M(s.DiscountTotal) },
            new[] { "Kart cari tahsilat", M(s.CardCollections) },
            new[] { "Kart iade", M(s.CardRefunds) },
            new[] { "Cariye iade", M(s.AccountRefunds) }
        };

        // The subtitle pieces are joined with " · " because PrintReportAsync splits on that exact
        // separator to print one per line. The closer is named only when it differs from the
        // cashier.
        var subtitle = $"{s.Cashier} · açılış {Time.Local(s.OpenedAt):dd.MM.yyyy HH:mm} · "
            + (s.ClosedAt is { } c2
                ? $"kapanış {Time.Local(c2):dd.MM.yyyy HH:mm}"
                  + (s.ClosedBy is null || s.ClosedBy == s.Cashier ? "" : $" ({s.ClosedBy})")
                : "AÇIK");

        var footer = (s.Note is null ? "" : $"Not: {s.Note} · ") + "Bilgi amaçlıdır, mali değeri yoktur.";
        return new ReportTable("Vardiya kapanış raporu", new[] { "Kalem", "Tutar (TL)" }, rows, footer, new[] { 1 }, subtitle);
    }

    // Kapanış raporu yazdırma: rapor, kâğıt genişliğine göre (58 mm → 32, aksi 48 sütun)
    // sabit genişlikli metne çevrilip yazdırma kuyruğuna eklenir.
    public async Task PrintReportAsync(Guid shiftId, SessionUser by)
    {
        // The report is built first, so a missing shift throws before settings are read or
        // anything is queued.
        var t = await ReportAsync(shiftId);
        var s = _settings is null ? new PosSettings() : await _settings.GetAsync();
        int w = s.PaperWidthMm == 58 ? 32 : 48;

        var buf = new System.Text.StringBuilder();
        // Centres a line by left padding only. For example, with w = 32 the 22-character title
        // gets (32 - 22) / 2 = 5 spaces, and lines at least w long are printed as they are.
        void LineC(string x) => buf.AppendLine(x.Length >= w ? x : new string(' ', (w - x.Length) / 2) + x);

        LineC((string.IsNullOrWhiteSpace(s.BusinessName) ? "CALLELIX" : s.BusinessName.ToUpper(Tr)));
        LineC("VARDİYA KAPANIŞ RAPORU");
        // Subtitle and footer pieces are printed left-aligned, and they are not truncated even
        // when longer than w.
        foreach (var sub in (t.SubTitle ?? "").Split(" · "))
            buf.AppendLine(sub);
        buf.AppendLine(new string('-', w));

        foreach (var f in t.Rows)
        {
            if (f[0].Length == 0) { buf.AppendLine(new string('-', w)); continue; }
            // Label room is w minus the value length minus one. With w = 32 and a value of
            // "1.234,50" (8 characters), labels are cut to 23 characters, and the value is
            // right-aligned with at least one space.
            string labelOnly = f[0].Length > w - f[1].Length - 1 ? f[0].Substring(0, w - f[1].Length - 1) : f[0];
            buf.AppendLine(labelOnly + new string(' ', Math.Max(1, w - labelOnly.Length - f[1].Length)) + f[1]);
        }
        buf.AppendLine(new string('-', w));
        if (!string.IsNullOrWhiteSpace(t.Footer))
            foreach (var sub in t.Footer.Split(" · "))
                buf.AppendLine(sub);

        // The report is not printed directly: the rendered text is stored as a ShiftReport
        // PrintJob together with an audit entry in one SaveChangesAsync.
        await using var db = _f.CreateDbContext();
        db.PrintJobs.Add(new PrintJob { Kind = PrintJobKind.ShiftReport, Content = buf.ToString() });
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Vardiya raporu yazdırıldı", Detail = t.SubTitle });
        await db.SaveChangesAsync();
    }
}
