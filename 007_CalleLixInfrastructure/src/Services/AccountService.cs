/*
 * Manages customer and supplier accounts on an EF Core database, where the list of account
 * transactions is the only stored record of money. Each public method opens its own short-lived
 * context from the factory and checks the user's permission first. Calls that write money build
 * the transaction row, any cash-drawer movement and an audit row, then save them together in one
 * SaveChangesAsync call. Collections and reversals also run inside an explicit database
 * transaction. Balances, overdue amounts and running statement balances are not stored; they are
 * recomputed from debit minus credit each time, and the two report methods only format what
 * ListAsync and StatementAsync return.
 */
using System.Globalization;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>IAccountService'in EF/SQLite uygulaması. Hareket defteri tek kaynaktır; bakiye
/// AccountRules.BalanceAsync ile hesaplanır. Para hareketi olan işlemler TEK transaction
/// içinde, istemci ClientRequestId'siyle yazılır (?13 — çift basım kuralı).</summary>
public sealed class AccountService : IAccountService
{
    /// <summary>
    /// Every method calls CreateDbContext and disposes the context before it returns, so no tracked
    /// entities are shared between calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _db;
    /// <summary>
    /// When no gate is injected, Licensed is true and every module-gated operation is allowed.
    /// </summary>
    private readonly ILicenseGate? _license;

    public AccountService(IDbContextFactory<PosDbContext> db, ILicenseGate? license = null)
    {
        _db = db;
        _license = license;
    }

    /// <summary>Yeni cari ve borç kaydı için cari hesap modülü gerekir; mevcut defter her
    /// zaman görüntülenebilir ve tahsilat alınabilir (?0 — sicil paneli okunabilir kalır).</summary>
    public bool Licensed => _license is null || _license.HasModule("accounts");

    /// <summary>
    /// Called only on paths that create an account or add new debt. Updates, collections,
    /// credit-side adjustments and reversals skip it, so an unlicensed install can still settle
    /// existing balances.
    /// </summary>
    private void RequireModule()
    {
        if (!Licensed)
            throw new PosException("Lisansınız Cari Hesap modülünü içermiyor. Mevcut cari "
                + "kayıtları görüntülenebilir ve tahsilat alınabilir; yeni cari ve borç kaydı "
                + "için modül gerekir.");
    }

    /// <summary>
    /// The Turkish culture is used both for N2 number formatting and for upper-casing codes, so a
    /// typed "c0012" becomes "C0012" and a dotted "i" becomes "İ".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Throws before any context is opened, so a refused user never touches the database.
    /// </summary>
    private static void Require(SessionUser by, Permission p, string message)
    {
        if (!by.Can(p)) throw new PosException(message);
    }

    /// <summary>Boş string → null: isteğe bağlı iletişim/vergi alanları tek biçimde.</summary>
    internal static string? Opt(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Both filters can be set at once; a balance can't be both above and below zero, so that
    /// combination always returns an empty list.
    /// </summary>
    public async Task<List<AccountRow>> ListAsync(string? search = null,
        bool includeInactive = false, bool onlyDebtors = false, bool onlyCreditors = false)
    {
        await using var db = _db.CreateDbContext();
        var accounts = db.Accounts.AsNoTracking().AsQueryable();
        if (!includeInactive) accounts = accounts.Where(a => a.IsActive);
        // A null or blank search normalizes to an empty key, and the name filter is then skipped
        // entirely.
        var key = TextNormalizer.Normalize(search ?? "");
        if (key.Length > 0) accounts = accounts.Where(a => a.SearchKey.Contains(key));
        var list = await accounts.ToListAsync();

        var ids = list.Select(a => a.Id).ToList();
        // All transactions of the matching accounts are loaded in one query and grouped in memory.
        // This avoids a balance query per account, but every row for those accounts is read.
        var txs = await db.AccountTransactions.AsNoTracking()
            .Where(t => ids.Contains(t.AccountId))
            .Select(t => new { t.AccountId, t.Debit, t.Credit, t.CreatedAt })
            .ToListAsync();
        var byAcc = txs.ToLookup(t => t.AccountId);
        var now = DateTime.UtcNow;

        var rows = list.Select(a =>
        {
            var mine = byAcc[a.Id].ToList();
            // Positive means the account owes us; for example, a debit of 300 and a credit of 120
            // gives 180.
            var balance = mine.Sum(t => t.Debit - t.Credit);
            // Vade aşımı: vade gününden eski borçlardan tüm alacaklar düşüldükten sonra kalan.
            var overdue = a.DueDays > 0
                ? Math.Max(0m, mine.Where(t => t.CreatedAt < now.AddDays(-a.DueDays)).Sum(t => t.Debit)
                             - mine.Sum(t => t.Credit))
                : 0m;
            // LastMovementAt is null for an account with no transactions; otherwise it is the
            // newest CreatedAt, converted by Time.Local.
            return new AccountRow(a.Id, a.Code, a.Name, a.Phone, a.Type, balance,
                a.HasCreditLimit, a.CreditLimit, a.IsActive, overdue,
                mine.Count == 0 ? null : Time.Local(mine.Max(t => t.CreatedAt)));
        });
        // The rows sequence is lazy, so these filters and the mapping above run only when ToList
        // is called below.
        if (onlyDebtors) rows = rows.Where(r => r.Balance > 0);
        if (onlyCreditors) rows = rows.Where(r => r.Balance < 0);

        // Aktifler önce, ada göre alfabetik; pasifler en sonda.
        var tr = StringComparer.Create(Tr, true);
        // In debtor mode the list is sorted by amount alone, so active and inactive accounts are
        // mixed there.
        var ordered = onlyDebtors
            ? rows.OrderByDescending(r => r.Balance).ToList()   // borçlular: en çok borçlu en üstte
            : rows.OrderByDescending(r => r.IsActive).ThenBy(r => r.Name, tr).ToList();
        return ordered;
    }

    public async Task<Account?> GetAsync(Guid id)
    {
        await using var db = _db.CreateDbContext();
        // Returns null rather than throwing when the id is unknown.
        return await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == id);
    }

    public async Task<decimal> BalanceAsync(Guid id)
    {
        await using var db = _db.CreateDbContext();
        return await AccountRules.BalanceAsync(db, id);
    }

    /// <summary>
    /// All three checks run before any field is written, so a rejected input leaves the tracked
    /// account unchanged.
    /// </summary>
    private static void Apply(Account a, AccountInput i)
    {
        if (string.IsNullOrWhiteSpace(i.Name)) throw new PosException("Cari adı gerekli.");
        if (i.CreditLimit < 0) throw new PosException("Borç limiti negatif olamaz.");
        if (i.DueDays is < 0 or > 3650) throw new PosException("Vade günü geçersiz.");
        a.Name = i.Name.Trim();
        a.Type = i.Type;
        a.Phone = Opt(i.Phone);
        a.Email = Opt(i.Email);
        a.Address = Opt(i.Address);
        a.TaxOffice = Opt(i.TaxOffice);
        a.TaxNo = Opt(i.TaxNo);
        a.HasCreditLimit = i.HasCreditLimit;
        // The stored limit is forced to 0 when HasCreditLimit is off, so an old limit value
        // doesn't linger behind a disabled flag.
        a.CreditLimit = i.HasCreditLimit ? Money.Round(i.CreditLimit) : 0m;
        a.DueDays = i.DueDays;
        a.IsActive = i.IsActive;
        a.Notes = Opt(i.Notes);
        // The search key includes the code, so callers must set Code before calling Apply. Both
        // CreateAsync and UpdateAsync do this.
        a.SearchKey = TextNormalizer.Normalize($"{a.Name} {a.Code} {a.Phone}");
    }

    /// <summary>
    /// Reads every account code, including inactive ones, so a code is not handed out again while
    /// it is still in use.
    /// </summary>
    private static async Task<string> NextCodeAsync(PosDbContext db)
    {
        var used = await db.Accounts.AsNoTracking().Select(a => a.Code).ToListAsync();
        // "C0012" gibi kodlardan en büyük sayı; yeni kod = en büyük + 1.
        var max = used.Select(c => c.StartsWith('C') && int.TryParse(c.AsSpan(1), out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        // D4 pads to at least four digits; after C9999 the next code is "C10000".
        return $"C{max + 1:D4}";
    }

    public async Task<Guid> CreateAsync(AccountInput input, decimal openingBalance, SessionUser by)
    {
        // The module check runs before the permission check and before any database work.
        RequireModule();
        Require(by, Permission.AccountManage, "Cari kart oluşturma yetkiniz yok.");
        await using var db = _db.CreateDbContext();
        var account = new Account
        {
            Code = string.IsNullOrWhiteSpace(input.Code)
                ? await NextCodeAsync(db)
                : input.Code.Trim().ToUpper(Tr),
        };
        // The uniqueness check covers generated codes as well as typed ones.
        if (await db.Accounts.AnyAsync(x => x.Code == account.Code))
            throw new PosException($"“{account.Code}” cari kodu zaten kullanılıyor.");
        Apply(account, input);
        db.Accounts.Add(account);

        // Açılış bakiyesi: mevcut borcu/alacağı devralmak için tek seferlik hareket.
        // Pozitif = borç, negatif = alacak.
        var opening = Money.Round(openingBalance);
        if (opening != 0)
        {
            // The extra permission is needed only when the opening amount is nonzero. The check
            // happens before SaveChangesAsync, so a refusal leaves nothing saved, not even the
            // account.
            Require(by, Permission.AccountAdjust, "Açılış bakiyesi girmek için bakiye düzeltme yetkisi gerekir.");
            db.AccountTransactions.Add(new AccountTransaction
            {
                AccountId = account.Id,
                Type = AccountTxType.Opening,
                Debit = opening > 0 ? opening : 0m,
                Credit = opening < 0 ? -opening : 0m,
                UserId = by.Id,
                Description = "Açılış bakiyesi",
            });
        }

        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id, Action = "Cari eklendi",
            Detail = account.Code + " " + account.Name + (opening != 0 ? $", açılış {opening:N2} TL" : ""),
        });
        // The account, its opening transaction and the audit row are written in this single save.
        await db.SaveChangesAsync();
        return account.Id;
    }

    public async Task UpdateAsync(Guid id, AccountInput input, SessionUser by)
    {
        // Editing needs no license module, so an unlicensed install can still maintain existing
        // cards.
        Require(by, Permission.AccountManage, "Cari kart düzenleme yetkiniz yok.");
        await using var db = _db.CreateDbContext();
        // FindAsync returns a tracked entity, which is why the changes made by Apply are saved
        // without calling Update.
        var account = await db.Accounts.FindAsync(id) ?? throw new PosException("Cari bulunamadı.");
        // Denetim kaydı için önceki limit ve durum.
        var before = "limit " + (account.HasCreditLimit ? account.CreditLimit.ToString("N2", Tr) : "yok")
            + ", " + (account.IsActive ? "aktif" : "pasif");
        // A blank code keeps the current one. A code that differs only in letter case also counts
        // as unchanged, so it is neither re-checked nor rewritten.
        if (!string.IsNullOrWhiteSpace(input.Code)
            && !string.Equals(input.Code.Trim(), account.Code, StringComparison.OrdinalIgnoreCase))
        {
            var code = input.Code.Trim().ToUpper(Tr);
            if (await db.Accounts.AnyAsync(x => x.Code == code && x.Id != id))
                throw new PosException($"“{code}” cari kodu zaten kullanılıyor.");
            account.Code = code;
        }
        // Code is changed before Apply, so the rebuilt SearchKey contains the new code.
        Apply(account, input);
        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id, Action = "Cari güncellendi",
            Detail = $"{account.Code} {account.Name}: {before} → limit "
                + $"{(account.HasCreditLimit ? account.CreditLimit.ToString("N2", Tr) : "yok")}, "
                + (account.IsActive ? "aktif" : "pasif"),
        });
        await db.SaveChangesAsync();
    }

    public async Task<Guid> CollectAsync(Guid accountId, decimal amount,
        PaymentMethod method, string? description, Guid clientRequestId, SessionUser by)
    {
        Require(by, Permission.AccountCollect, "Cari tahsilat yetkiniz yok.");
        // Rounding comes before the positive check, so an amount that rounds to zero is rejected.
        amount = Money.Round(amount);
        if (amount <= 0) throw new PosException("Tahsilat tutarı sıfırdan büyük olmalı.");
        if (method is not (PaymentMethod.Cash or PaymentMethod.CardExternalManual))
            throw new PosException("Tahsilat nakit veya kart olmalı.");

        // The replay lookup searches all accounts' transactions by request id. A repeat returns
        // the first saved id and writes nothing, even if the accountId or amount differ.
        await using var db = _db.CreateDbContext();
        // Çift basım: aynı istek kimliğiyle kayıt varsa mevcut sonuç yeniden döner.
        var existing = await db.AccountTransactions.AsNoTracking()
            .FirstOrDefaultAsync(t => t.ClientRequestId == clientRequestId);
        if (existing is not null) return existing.Id;

        // The transaction covers the shift lookup or opening, the ledger row, the cash movement
        // and the audit row, so a failure at any step leaves none of them committed.
        await using var tx = await db.Database.BeginTransactionAsync();
        var account = await db.Accounts.FirstOrDefaultAsync(x => x.Id == accountId)
            ?? throw new PosException("Cari bulunamadı.");

        // The same shift id is stamped on both the ledger row and the cash movement, which ties
        // the collection to the drawer it went into.
        var shiftId = await ShiftHelper.GetOrOpenAsync(db, by.Id);

        // A collection only credits the account, which lowers the balance. ClientRequestId is
        // stored here so a repeated call finds this row.
        var t = new AccountTransaction
        {
            AccountId = account.Id, Type = AccountTxType.Collection, Credit = amount,
            UserId = by.Id, ShiftId = shiftId, Method = method, ClientRequestId = clientRequestId,
            Description = string.IsNullOrWhiteSpace(description)
                ? (method == PaymentMethod.Cash ? "Nakit tahsilat" : "Kart tahsilat (harici terminal)")
                : description.Trim(),
        };
        db.AccountTransactions.Add(t);
        // Nakit tahsilat kasayı artırır; "Cari tahsilat" kalemi olarak görünür.
        if (method == PaymentMethod.Cash)
        {
            // Card collections taken on an external terminal create no cash movement, so the
            // drawer total changes only for cash.
            db.CashMovements.Add(new CashMovement
            {
                ShiftId = shiftId, Type = CashMovementType.AccountCollection, Amount = amount,
                UserId = by.Id, Description = "Cari tahsilat: " + account.Name,
            });
        }
        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id, Action = "Cari tahsilat",
            Detail = $"{account.Code} {account.Name}: {amount:N2} TL {(method == PaymentMethod.Cash ? "nakit" : "kart")}",
        });
        await db.SaveChangesAsync();
        // The save happens inside the open transaction. Nothing is permanent until this commit;
        // disposing without committing rolls back.
        await tx.CommitAsync();
        return t.Id;
    }

    public async Task<Guid> AdjustAsync(Guid accountId, decimal debit, decimal credit,
        string reason, SessionUser by)
    {
        Require(by, Permission.AccountAdjust, "Cari bakiye düzeltme yetkiniz yok.");
        debit = Money.Round(debit);
        credit = Money.Round(credit);
        // Tam olarak bir taraf girilir: borç (bakiye artar) veya alacak (bakiye azalır).
        if (debit < 0 || credit < 0 || (debit > 0) == (credit > 0))
            throw new PosException("Borç veya alacak tutarından yalnızca biri girilmeli.");
        // Only a debit, which adds new debt, needs the module; a credit that reduces debt is
        // allowed without it.
        if (debit > 0) RequireModule();
        if (string.IsNullOrWhiteSpace(reason)) throw new PosException("Düzeltme nedeni gerekli.");

        // This writes one ledger row and one audit row in a single save, with no explicit
        // transaction and no request id, so calling it twice creates two adjustments.
        await using var db = _db.CreateDbContext();
        var account = await db.Accounts.FirstOrDefaultAsync(x => x.Id == accountId)
            ?? throw new PosException("Cari bulunamadı.");
        var t = new AccountTransaction
        {
            AccountId = account.Id, Type = AccountTxType.Adjustment,
            Debit = debit, Credit = credit, UserId = by.Id,
            Description = reason.Trim(),
        };
        db.AccountTransactions.Add(t);
        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id, Action = "Cari düzeltme",
            Detail = $"{account.Code} {account.Name}: "
                + (debit > 0 ? $"borç {debit:N2}" : $"alacak {credit:N2}") + " TL — " + reason.Trim(),
        });
        await db.SaveChangesAsync();
        return t.Id;
    }

    /// <summary>Satış/iade hareketleri elle düzeltilmez (§13.5) — yalnız bu tipler ters
    /// kaydedilebilir; satış için satış iptali, iade için iade iptali kullanılır.</summary>
    private static bool Reversible(AccountTxType t) => t is AccountTxType.Opening
        or AccountTxType.Collection or AccountTxType.Adjustment;

    public async Task<Guid> ReverseAsync(Guid transactionId, string reason, SessionUser by)
    {
        Require(by, Permission.AccountAdjust, "Cari ters kayıt yetkiniz yok.");
        if (string.IsNullOrWhiteSpace(reason)) throw new PosException("Ters kayıt nedeni gerekli.");

        await using var db = _db.CreateDbContext();
        // The existence check and the insert run inside one transaction, so the "already reversed"
        // check and the new row are committed together.
        await using var tx = await db.Database.BeginTransactionAsync();
        var orig = await db.AccountTransactions.FirstOrDefaultAsync(t => t.Id == transactionId)
            ?? throw new PosException("Hareket bulunamadı.");
        if (!Reversible(orig.Type))
            throw new PosException("Satış ve iade hareketleri ters kayıtla değil, "
                + "satış iptali / iade işlemiyle düzeltilir.");
        // Each original can have at most one reversal row pointing at it.
        if (await db.AccountTransactions.AnyAsync(t => t.ReversalOfId == orig.Id))
            throw new PosException("Bu hareket zaten ters kayıtla iptal edilmiş.");

        var account = await db.Accounts.AsNoTracking().FirstAsync(x => x.Id == orig.AccountId);
        // Swapping debit and credit cancels the original. For example, a collection with Credit
        // 100 gets a reversal with Debit 100, and the net effect on the balance is 0.
        var rev = new AccountTransaction
        {
            AccountId = orig.AccountId, Type = AccountTxType.Reversal,
            Debit = orig.Credit, Credit = orig.Debit, UserId = by.Id,
            ReversalOfId = orig.Id, Method = orig.Method,
            Description = "Ters kayıt (" + orig.Description + "): " + reason.Trim(),
        };
        // Nakit tahsilatın iptali kasayı düşer (tahsilatta artırmıştı).
        if (orig.Type == AccountTxType.Collection && orig.Method == PaymentMethod.Cash)
        {
            // The reversal is booked to the reversing user's current shift, which may not be the
            // shift of the original collection.
            rev.ShiftId = await ShiftHelper.GetOrOpenAsync(db, by.Id);
            // The negative amount takes the collected cash back out of the drawer under the same
            // movement type used when it was collected.
            db.CashMovements.Add(new CashMovement
            {
                ShiftId = rev.ShiftId.Value, Type = CashMovementType.AccountCollection, Amount = -orig.Credit,
                UserId = by.Id, Description = "Cari tahsilat iptali: " + account.Name,
            });
        }
        db.AccountTransactions.Add(rev);
        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id, Action = "Cari ters kayıt",
            Detail = $"{account.Code} {account.Name}: {orig.Description} ({orig.Debit - orig.Credit:N2} TL) — {reason.Trim()}",
        });
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return rev.Id;
    }

    public async Task<AccountStatement> StatementAsync(Guid accountId, DateTime? fromUtc, DateTime? toUtc)
    {
        await using var db = _db.CreateDbContext();
        var account = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == accountId)
            ?? throw new PosException("Cari bulunamadı.");
        // Every transaction of the account is loaded in time order. The opening balance, the rows
        // and the reversal flags are all computed in memory from this one list.
        var all = await db.AccountTransactions.AsNoTracking()
            .Where(t => t.AccountId == accountId)
            .OrderBy(t => t.CreatedAt)
            .ToListAsync();
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        var reversed = all.Where(t => t.ReversalOfId != null)
            .Select(t => t.ReversalOfId!.Value).ToHashSet();

        // Without fromUtc the opening balance is 0 and every row up to toUtc is listed.
        var opening = fromUtc is { } from
            ? all.Where(t => t.CreatedAt < from).Sum(t => t.Debit - t.Credit)
            : 0m;
        // The range is half-open: fromUtc is inclusive and toUtc is exclusive, so a transaction
        // exactly at toUtc is left out.
        var inRange = all.Where(t => (fromUtc is not { } f || t.CreatedAt >= f)
                                     && (toUtc is not { } to || t.CreatedAt < to)).ToList();
        var rows = new List<StatementRow>();
        var running = opening;
        foreach (var t in inRange)
        {
            // Example: opening 200, then a sale with debit 50 gives 250, then a collection with
            // credit 100 gives 150.
            running += t.Debit - t.Credit;
            var hasReversal = reversed.Contains(t.Id);
            // The last flag marks whether a reversal may still be offered for this row; it matches
            // the rules ReverseAsync enforces.
            rows.Add(new StatementRow(t.Id, Time.Local(t.CreatedAt), t.Type, t.Description ?? "",
                t.Debit, t.Credit, running,
                t.UserId is { } uid ? users.GetValueOrDefault(uid) : null,
                hasReversal,
                Reversible(t.Type) && !hasReversal));
        }
        // The closing balance is the running total at toUtc, not the account's current balance
        // when later transactions exist.
        return new AccountStatement(account, opening, rows, running);
    }

    public async Task<List<CollectionRow>> CollectionsAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = _db.CreateDbContext();
        var rows = await db.AccountTransactions.AsNoTracking()
            .Where(t => t.Type == AccountTxType.Collection
                      && t.CreatedAt >= fromUtc && t.CreatedAt < toUtc)
            .OrderByDescending(t => t.CreatedAt)
            .ToListAsync();
        // Reversal ids are collected across all accounts and dates, so a collection reversed after
        // toUtc is still left out of the report.
        var reversed = (await db.AccountTransactions.AsNoTracking()
            .Where(t => t.ReversalOfId != null)
            .Select(t => t.ReversalOfId!.Value).ToListAsync()).ToHashSet();
        var names = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Name);
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        // Missing account or user names show as "?". A collection with no stored method is
        // reported as cash.
        return rows.Where(t => !reversed.Contains(t.Id))
            .Select(t => new CollectionRow(Time.Local(t.CreatedAt), names.GetValueOrDefault(t.AccountId, "?"),
                t.Credit, t.Method ?? PaymentMethod.Cash, t.Description,
                t.UserId is { } uid ? users.GetValueOrDefault(uid, "?") : "?"))
            .ToList();
    }

    /// <summary>
    /// Any value not listed, including a future one, falls back to the reversal label.
    /// </summary>
    public static string TypeText(AccountTxType t) => t switch
    {
        AccountTxType.Opening => "Açılış",
        AccountTxType.Sale => "Satış",
        AccountTxType.Collection => "Tahsilat",
        AccountTxType.Refund => "İade",
        AccountTxType.Adjustment => "Düzeltme",
        AccountTxType.Reversal => "Ters kayıt",
        AccountTxType.Purchase => "Alış belgesi",
        AccountTxType.SupplierPayment => "Tedarikçiye ödeme",
        AccountTxType.PurchaseReturn => "Alış iadesi",
        AccountTxType.SaleDocument => "Satış belgesi",
        AccountTxType.SaleDocumentReturn => "Satış iadesi",
        _ => "Ters kayıt",
    };

    /// <summary>Bakiye raporu: borçlu veya tüm cariler, bakiye büyükten küçüğe.</summary>
    public async Task<ReportTable> BalanceReportAsync(bool onlyDebtors)
    {
        // ListAsync is called with its defaults, so inactive accounts and search filters are not
        // included. The rows keep ListAsync's order.
        var rows = (await ListAsync(onlyDebtors: onlyDebtors)).ToList();
        var title = onlyDebtors ? "Borçlu cariler" : "Cari bakiye listesi";
        var headers = new[] { "Kod", "Cari", "Telefon", "Bakiye", "Borç limiti", "Vadesi geçen", "Son hareket" };
        var data = rows.Select(r => new[]
        {
            r.Code, r.Name, r.Phone ?? "",
            r.Balance.ToString("N2", Tr),
            r.HasCreditLimit ? r.CreditLimit.ToString("N2", Tr) : "",
            r.Overdue > 0 ? r.Overdue.ToString("N2", Tr) : "",
            r.LastMovementAt?.ToString("dd.MM.yyyy", Tr) ?? "",
        }).ToList();
        // The footer total adds up only positive balances, so credit balances don't reduce the
        // amount owed to us.
        var total = rows.Where(r => r.Balance > 0).Sum(r => r.Balance);
        return new ReportTable(title, headers, data,
            $"{rows.Count} cari · toplam alacağımız {total.ToString("N2", Tr)} TL");
    }

    /// <summary>Cari ekstresi raporu: açılış satırı + hareketler + kapanış bakiyesi.</summary>
    public async Task<ReportTable> StatementReportAsync(Guid accountId, DateTime? fromUtc, DateTime? toUtc)
    {
        var s = await StatementAsync(accountId, fromUtc, toUtc);
        var data = new List<string[]>();
        // The carry-forward row appears only when a start date is given. It fills the same seven
        // columns as the headers, with the balance in the sixth.
        if (fromUtc.HasValue)
            data.Add(new[] { "", "Devir", "", "", "", s.OpeningBalance.ToString("N2", Tr), "" });
        data.AddRange(s.Rows.Select(r => new[]
        {
            r.At.ToString("dd.MM.yyyy HH:mm", Tr),
            TypeText(r.Type),
            r.Description,
            r.Debit == 0 ? "" : r.Debit.ToString("N2", Tr),
            r.Credit == 0 ? "" : r.Credit.ToString("N2", Tr),
            r.Balance.ToString("N2", Tr),
            r.User ?? "",
        }));
        var title = "Cari ekstre — " + s.Account.Code + " " + s.Account.Name;
        var headers = new[] { "Tarih", "İşlem", "Açıklama", "Borç", "Alacak", "Bakiye", "Personel" };
        // A positive closing balance means the customer owes us, a negative one means we owe the
        // customer, and zero means no balance.
        var footer = $"Kapanış bakiyesi {s.ClosingBalance.ToString("N2", Tr)} TL "
            + (s.ClosingBalance > 0 ? "(müşteri borçlu)"
               : s.ClosingBalance < 0 ? "(müşteri alacaklı)" : "(bakiye yok)");
        return new ReportTable(title, headers, data, footer);
    }
}
