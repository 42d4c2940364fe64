/*
 * Records and reverses collections and supplier payments against accounts, maintains bank accounts
 * and manual bank movements, and builds open-document lists, finance-entry lists, bank statements
 * and account ledgers. Each call creates its own DbContext from the factory. RecordAsync,
 * ReverseAsync and BankManualAsync wait on the shared TradeLedger.Gate and write inside one
 * database transaction, so ledger, cash and bank rows are saved together or not at all. Reversals
 * leave the original rows in place and add opposite-signed rows. Balances are never stored: they
 * are computed by adding signed movements to an opening balance in date order.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

public sealed class FinanceService : IFinanceService
{
    /// <summary>
    /// Holds only the factory, so no context outlives a call and nothing tracked is shared between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;
    public FinanceService(IDbContextFactory<PosDbContext> f) => _factory = f;

    /// <summary>
    /// AccountManage allows every kind, and AccountCollect allows only Collection. Any other
    /// combination throws a PosException whose message depends on the kind.
    /// </summary>
    private static void RequireFor(FinanceKind k, SessionUser by)
    {
        if (by.Can(Permission.AccountManage)) return;
        if (k == FinanceKind.Collection && by.Can(Permission.AccountCollect)) return;
        throw new PosException(k == FinanceKind.Collection ? "Tahsilat yetkiniz yok." : "Tedarikçi ödemesi yetkiniz yok.");
    }

    // ---------------- Finance entries ----------------

    public async Task<FinanceEntry> RecordAsync(FinanceInput input, SessionUser by)
    {
        // Permission is checked before taking the gate, so a refused caller never waits on it.
        RequireFor(input.Kind, by);
        // The gate is taken before the idempotency lookup, so two calls with the same
        // ClientRequestId cannot both miss it and both insert.
        await TradeLedger.Gate.WaitAsync();
        try
        {
            await using var db = _factory.CreateDbContext();
            // idempotency
            var existing = await db.FinanceEntries.AsNoTracking()
                .Include(e => e.Allocations).FirstOrDefaultAsync(e => e.ClientRequestId == input.ClientRequestId);
            // A repeated request returns the first stored entry with its allocations, untracked,
            // even if the rest of the input differs.
            if (existing is not null) return existing;

            await using var tx = await db.Database.BeginTransactionAsync();
            // If RecordCoreAsync, SaveChanges or Commit throws, the transaction is disposed
            // uncommitted and nothing is kept.
            var entry = await TradeLedger.RecordCoreAsync(db, input, by);
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return entry;
        }
        finally { TradeLedger.Gate.Release(); }
    }

    public async Task ReverseAsync(Guid entryId, string reason, SessionUser by)
    {
        // The reason is validated before the gate is taken, and its trimmed form is written to
        // every row this method adds.
        if (string.IsNullOrWhiteSpace(reason)) throw new PosException("Ters kayıt nedeni gerekli.");
        await TradeLedger.Gate.WaitAsync();
        try
        {
            await using var db = _factory.CreateDbContext();
            await using var tx = await db.Database.BeginTransactionAsync();

            // Loaded with tracking because ReversedAt and ReverseReason are set on this instance
            // and saved below.
            var e = await db.FinanceEntries.FirstOrDefaultAsync(x => x.Id == entryId)
                    ?? throw new PosException("Kayıt bulunamadı.");
            // Permission is checked against the stored entry's kind, not anything the caller
            // supplies.
            RequireFor(e.Kind, by);
            // A set ReversedAt refuses a second reversal, so each entry is reversed at most once.
            if (e.ReversedAt is not null) throw new PosException("Bu kayıt zaten ters kaydedilmiş.");
            var acc = await db.Accounts.FirstAsync(a => a.Id == e.AccountId);

            // cari ledger ters kaydı
            var orig = await db.AccountTransactions.FirstOrDefaultAsync(x => x.FinanceEntryId == e.Id && x.Type != AccountTxType.Reversal);
            // The mirror row swaps the original's debit and credit. For example, Credit 500
            // becomes Debit 500, which nets the account back. ReversalOfId lets LedgerAsync mark
            // the original as reversed.
            if (orig is not null)
            {
                db.AccountTransactions.Add(new AccountTransaction
                {
                    AccountId = orig.AccountId, Type = AccountTxType.Reversal,
                    Debit = orig.Credit, Credit = orig.Debit,
                    ReversalOfId = orig.Id, UserId = by.Id,
                    FinanceEntryId = e.Id,
                    Description = $"{e.No} ters kayıt: {reason.Trim()}"
                });
            }

            // kasa ters kaydı
            if (e.Channel == FinanceChannel.Cash)
            {
                // Cash is reversed into the shift id that ShiftHelper.GetOrOpenAsync returns for
                // the reversing user, not the shift of the original entry.
                var shiftId = await ShiftHelper.GetOrOpenAsync(db, by.Id);
                // The sign is the opposite of the original entry: a 200 collection is undone as
                // -200 CashOut, and a 200 payment as +200 CashIn.
                db.CashMovements.Add(new CashMovement
                {
                    ShiftId = shiftId, UserId = by.Id,
                    Amount = e.Kind == FinanceKind.Collection ? -e.Amount : e.Amount,
                    Type = e.Kind == FinanceKind.Collection ? CashMovementType.CashOut : CashMovementType.CashIn,
                    Description = $"{e.No} ters kayıt: {acc.Name}"
                });
            }
            // banka ters kaydı
            if (e.BankAccountId is { } bankId)
            {
                // Added for any entry carrying a BankAccountId, whatever its Channel. A 300
                // collection becomes -300 here, which lowers the balances that BankAccountsAsync
                // and BankStatementAsync compute.
                db.BankTransactions.Add(new BankTransaction
                {
                    BankAccountId = bankId,
                    Amount = e.Kind == FinanceKind.Collection ? -e.Amount : e.Amount,
                    Type = BankTxType.Reversal,
                    AccountId = acc.Id, FinanceEntryId = e.Id,
                    Description = $"{e.No} ters kayıt: {reason.Trim()}",
                    UserId = by.Id
                });
            }

            // The entry is kept and only stamped, so ListAsync still returns it with its reversed
            // flag.
            e.ReversedAt = DateTime.UtcNow;
            e.ReverseReason = reason.Trim();
            db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Tahsilat/ödeme ters kayıt",
                Detail = $"{e.No} {acc.Name}: {e.Amount:N2} TL · {reason.Trim()}" });

            await db.SaveChangesAsync();
            await tx.CommitAsync();
        }
        finally { TradeLedger.Gate.Release(); }
    }

    public async Task<List<OpenDocRow>> OpenDocumentsAsync(Guid accountId)
    {
        await using var db = _factory.CreateDbContext();
        // Cancelled and draft documents are excluded. Ordering uses the due date, or the document
        // date when there is none.
        var docs = await db.TradeDocuments.AsNoTracking()
            .Where(d => d.AccountId == accountId
                && d.Status != TradeDocStatus.Cancelled && d.Status != TradeDocStatus.Draft)
            .OrderBy(d => d.DueDate ?? d.DocDate).ToListAsync();
        // Documents missing from the paid map count as zero paid through GetValueOrDefault.
        var paid = await TradeLedger.PaidAsync(db, docs.Select(d => d.Id).ToList());
        var now = DateTime.UtcNow;
        // Rows with nothing left to pay (Open zero or below) are dropped. For example, Total 1000
        // with 400 paid, due yesterday, gives Open 600 and is flagged overdue; a document without
        // a due date is never overdue.
        return docs.Select(d =>
        {
            var p = paid.GetValueOrDefault(d.Id);
            return new OpenDocRow(d.Id, d.No, d.Kind, d.DocDate, d.DueDate, d.Total, p, d.Total - p,
                d.DueDate is { } due && due < now && (d.Total - p) > 0m);
        }).Where(r => r.Open > 0m).ToList();
    }

    /// <summary>
    /// The date range is half-open: from is included and to is excluded. The account and kind
    /// filters apply only when given.
    /// </summary>
    public async Task<List<FinanceRow>> ListAsync(DateTime fromUtc, DateTime toUtc, Guid? accountId = null, FinanceKind? kind = null)
    {
        await using var db = _factory.CreateDbContext();
        var q = db.FinanceEntries.AsNoTracking().Include(e => e.Allocations)
            .Where(e => e.Date >= fromUtc && e.Date < toUtc);
        if (accountId is { } a) q = q.Where(e => e.AccountId == a);
        if (kind is { } k) q = q.Where(e => e.Kind == k);
        var list = await q.OrderByDescending(e => e.Date).ToListAsync();
        // All account and bank names are loaded into maps. A missing account shows "—", and an
        // entry without a bank account gets a null bank name.
        var names = await db.Accounts.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name);
        var banks = await db.BankAccounts.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name);
        // The allocated amount is the sum of the entry's allocations. Reversed entries stay in the
        // list with their flag set.
        return list.Select(e => new FinanceRow(e.Id, e.No, e.Kind, e.Date,
            names.GetValueOrDefault(e.AccountId, "—"), e.Channel,
            e.BankAccountId is { } b ? banks.GetValueOrDefault(b, "—") : null,
            e.Amount, e.Allocations.Sum(x => x.Amount), e.Description, e.ReversedAt is not null)).ToList();
    }

    // ---------------- Banka hesapları ----------------

    public async Task<List<BankAccountRow>> BankAccountsAsync(bool includeInactive = false)
    {
        await using var db = _factory.CreateDbContext();
        // The balance is the opening balance plus the sum of all signed bank transactions.
        // Accounts without transactions add zero.
        var sums = await db.BankTransactions.AsNoTracking().GroupBy(t => t.BankAccountId)
            .Select(g => new { g.Key, S = g.Sum(x => x.Amount) }).ToDictionaryAsync(x => x.Key, x => x.S);
        var list = await db.BankAccounts.AsNoTracking()
            .Where(b => includeInactive || b.IsActive).OrderBy(b => b.Name).ToListAsync();
        return list.Select(b => new BankAccountRow(b.Id, b.Name, b.BankName, b.Iban, b.Currency,
            b.OpeningBalance + sums.GetValueOrDefault(b.Id), b.IsActive)).ToList();
    }

    public async Task<BankAccount> SaveBankAccountAsync(BankAccount a, SessionUser by)
    {
        // Requires AccountManage for both creating and editing.
        TradeLedger.Require(by, Permission.AccountManage, "Banka hesabı yetkiniz yok.");
        if (string.IsNullOrWhiteSpace(a.Name) || string.IsNullOrWhiteSpace(a.BankName))
            throw new PosException("Hesap adı ve banka adı gerekli.");
        await using var db = _factory.CreateDbContext();
        // The trimmed input name is compared with stored names, excluding the account's own id, so
        // renaming to its current name passes.
        if (await db.BankAccounts.AnyAsync(x => x.Name == a.Name.Trim() && x.Id != a.Id))
            throw new PosException("Bu adla bir banka hesabı var.");
        var ex = await db.BankAccounts.FirstOrDefaultAsync(x => x.Id == a.Id);
        // No stored row with this id means an insert that uses the caller's instance and id.
        if (ex is null)
        {
            a.Name = a.Name.Trim(); a.BankName = a.BankName.Trim();
            a.OpeningBalance = Money.Round(a.OpeningBalance);
            db.BankAccounts.Add(a);
            ex = a;
        }
        else
        {
            // The opening balance may change only while the account has no transactions. With
            // movements, changing 1000 to 1200 throws.
            if (ex.OpeningBalance != Money.Round(a.OpeningBalance)
                && await db.BankTransactions.AnyAsync(t => t.BankAccountId == ex.Id))
                throw new PosException("Hareketi olan hesabın açılış bakiyesi değiştirilemez; düzeltme hareketi girin.");
            ex.Name = a.Name.Trim(); ex.BankName = a.BankName.Trim();
            ex.Iban = a.Iban?.Trim(); ex.IsActive = a.IsActive;
            ex.OpeningBalance = Money.Round(a.OpeningBalance);
        }
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Banka hesabı", Detail = $"{ex.BankName} · {ex.Name}" });
        await db.SaveChangesAsync();
        // Returns the tracked instance that was saved, either the new one or the updated existing
        // one.
        return ex;
    }

    public async Task<List<BankTxRow>> BankStatementAsync(Guid bankAccountId, DateTime? fromUtc = null, DateTime? toUtc = null)
    {
        await using var db = _factory.CreateDbContext();
        var b = await db.BankAccounts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == bankAccountId)
                ?? throw new PosException("Banka hesabı bulunamadı.");
        // All transactions are loaded regardless of range, because the running balance must
        // include movements before fromUtc.
        var all = await db.BankTransactions.AsNoTracking().Where(t => t.BankAccountId == b.Id)
            .OrderBy(t => t.Date).ToListAsync();
        var names = await db.Accounts.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name);
        var balance = b.OpeningBalance;
        var rows = new List<BankTxRow>();
        foreach (var t in all)
        {
            // The balance is updated before the range check. With opening 1000, +500 before from
            // and -200 inside, the first row shown carries 1300.
            balance += t.Amount;
            if (fromUtc is { } f && t.Date < f) continue;
            if (toUtc is { } to && t.Date >= to) continue;
            // A positive amount goes to the in column and a negative amount to the out column as a
            // positive number, so -200 shows as 200 out.
            rows.Add(new BankTxRow(t.Id, t.Date, t.Type, t.Description ?? "",
                t.Amount > 0 ? t.Amount : 0m, t.Amount < 0 ? -t.Amount : 0m, balance,
                t.AccountId is { } id ? names.GetValueOrDefault(id) : null));
        }
        return rows;
    }

    public async Task BankManualAsync(Guid bankAccountId, BankTxType type, decimal amount, string? description, SessionUser by)
    {
        TradeLedger.Require(by, Permission.AccountManage, "Banka hareketi yetkiniz yok.");
        // Rounding happens before the zero check, so an amount that rounds to zero is rejected.
        amount = Money.Round(amount);
        if (amount == 0) throw new PosException("Tutar girin.");
        // Only these four types can be entered by hand. Reversal rows come from ReverseAsync.
        if (type is not (BankTxType.TransferFromCash or BankTxType.TransferToCash or BankTxType.Fee or BankTxType.Other))
            throw new PosException("Geçersiz banka hareketi.");
        if (string.IsNullOrWhiteSpace(description)) throw new PosException("Açıklama gerekli.");
        // Only Other may be negative and so move in either direction. For the other types the sign
        // comes from the type.
        if (type != BankTxType.Other && amount < 0) throw new PosException("Tutar pozitif girilmeli (yön hareket türünden belirlenir).");
        await TradeLedger.Gate.WaitAsync();
        try
        {
            await using var db = _factory.CreateDbContext();
            await using var tx = await db.Database.BeginTransactionAsync();
            var b = await db.BankAccounts.FirstOrDefaultAsync(x => x.Id == bankAccountId)
                    ?? throw new PosException("Banka hesabı bulunamadı.");
            // Fee and TransferToCash lower the bank balance, while TransferFromCash and Other keep
            // the entered sign. For example, a fee of 25 is stored as -25.
            var signed = type switch { BankTxType.Fee or BankTxType.TransferToCash => -amount, _ => amount };
            db.BankTransactions.Add(new BankTransaction
            {
                BankAccountId = b.Id, Amount = signed, Type = type,
                Description = description.Trim(), UserId = by.Id
            });
            if (type is BankTxType.TransferFromCash or BankTxType.TransferToCash)
            {
                // Unlike ReverseAsync, no shift is opened here. A cash transfer without an open
                // shift throws before anything is saved.
                var shiftId = await ShiftHelper.FindOpenAsync(db, by.Id)
                    ?? throw new PosException("Kasa aktarımı için önce kasayı açın.");
                // The cash side mirrors the bank side: TransferFromCash 1000 adds +1000 to the
                // bank and -1000 CashOut to the cash drawer.
                db.CashMovements.Add(new CashMovement
                {
                    ShiftId = shiftId, UserId = by.Id,
                    Amount = type == BankTxType.TransferFromCash ? -amount : amount,
                    Type = type == BankTxType.TransferFromCash ? CashMovementType.CashOut : CashMovementType.CashIn,
                    Description = $"{(type == BankTxType.TransferFromCash ? "Bankaya yatırılan" : "Bankadan çekilen")}: {b.Name} · {description.Trim()}"
                });
            }
            db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Banka hareketi",
                Detail = $"{b.Name}: {signed:N2} TL · {description.Trim()}" });
            await db.SaveChangesAsync();
            await tx.CommitAsync();
        }
        finally { TradeLedger.Gate.Release(); }
    }

    // ---------------- Cari ekstresi ----------------

    public async Task<Ledger> LedgerAsync(Guid accountId, DateTime? fromUtc = null, DateTime? toUtc = null, string? typeFilter = null)
    {
        await using var db = _factory.CreateDbContext();
        var acc = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId)
                  ?? throw new PosException("Cari bulunamadı.");
        // Every transaction is loaded in CreatedAt order, because the running balance and opening
        // value need the full history.
        var all = await db.AccountTransactions.AsNoTracking().Where(t => t.AccountId == accountId)
            .OrderBy(t => t.CreatedAt).ToListAsync();

        // Collects the ids of transactions that some reversal row points to.
        var reversed = all.Where(t => t.ReversalOfId is not null).Select(t => t.ReversalOfId!.Value).ToHashSet();
        var docIds = all.Where(t => t.DocumentId is not null).Select(t => t.DocumentId!.Value).Distinct().ToList();
        var docs = await db.TradeDocuments.AsNoTracking().Where(d => docIds.Contains(d.Id))
            .ToDictionaryAsync(d => d.Id);
        var paid = await TradeLedger.PaidAsync(db, docIds);
        var fin = await db.FinanceEntries.AsNoTracking().Where(e => e.AccountId == accountId)
            .ToDictionaryAsync(e => e.Id, e => e.No);
        var saleIds = all.Where(t => t.SaleId is not null).Select(t => t.SaleId!.Value).Distinct().ToList();
        var receipts = await db.Sales.AsNoTracking().Where(s => saleIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.ReceiptSeq);

        var now = DateTime.UtcNow;
        decimal running = 0, opening = 0, overdue = 0;
        var rows = new List<LedgerRow>();
        foreach (var t in all)
        {
            // The running balance is the cumulative debit minus credit. Since it is updated before
            // the filters, the returned closing balance covers every transaction, including those
            // at or after toUtc.
            running += t.Debit - t.Credit;
            // The opening value is reassigned after each earlier row, so it ends as the balance
            // just before fromUtc. For example, rows +100 and -30 before from give an opening of
            // 70.
            if (fromUtc is { } f && t.CreatedAt < f) { opening = running; continue; }
            if (toUtc is { } tt && t.CreatedAt >= tt) continue;
            var typeText = AccountService.TypeText(t.Type);
            // The type filter hides rows only after they have been added to the running balance,
            // so the shown balances still include the hidden rows.
            if (!string.IsNullOrWhiteSpace(typeFilter) && typeText != typeFilter) continue;
            // The reference is taken first from the document number, then the finance entry
            // number, then the sale receipt padded to six digits (receipt 42 shows as 000042), and
            // is otherwise empty.
            var docNo = t.DocumentId is { } did && docs.TryGetValue(did, out var d) ? d.No
                      : t.FinanceEntryId is { } fe && fin.TryGetValue(fe, out var fno) ? fno
                      : t.SaleId is { } sid && receipts.TryGetValue(sid, out var rs) ? $"Fiş #{rs:D6}" : "";
            var overdueOpen = false;
            // Overdue counts only sale-document rows that are past due, whose document is not a
            // draft, still has an unpaid remainder and is not reversed. That remainder is added to
            // the overdue total.
            if (t.Type is AccountTxType.SaleDocument
                && t.DueDate is { } due && due < now
                && t.DocumentId is { } odid && docs.TryGetValue(odid, out var od)
                && od.Status != TradeDocStatus.Draft && (od.Total - paid.GetValueOrDefault(odid)) > 0m
                && !reversed.Contains(t.Id))
            {
                overdueOpen = true;
                overdue += od.Total - paid.GetValueOrDefault(odid);
            }
            rows.Add(new LedgerRow(t.CreatedAt, typeText, docNo, t.Description ?? "",
                t.DueDate, t.Debit, t.Credit, running, overdueOpen, reversed.Contains(t.Id)));
        }
        // Returns the account, the opening balance, the visible rows, the running balance after
        // all transactions, and the overdue total.
        return new Ledger(acc, opening, rows, running, overdue);
    }
}
