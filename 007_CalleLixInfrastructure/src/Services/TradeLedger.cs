/*
 * Shared account-ledger helpers for collections and payments: a permission guard, one process-wide
 * lock, yearly serial numbering, per-document paid totals, and RecordCoreAsync, which validates a
 * collection or payment and stages all its rows. RecordCoreAsync checks the amount, account, bank
 * and allocations, using PaidAsync for each document's open balance. It then numbers the entry
 * through NextNoAsync and adds the entry, its allocations, any cash movement or bank transaction,
 * an account ledger line and an audit log to the given context. Nothing here calls SaveChanges, so
 * the caller holds Gate and commits.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

// Cari modülünün paylaşılan altyapısı — belge/sevkiyat ve tahsilat/ödeme akışları
// aynı semaforu, aynı numara üretecini ve aynı ödeme izini (paid) kullanır.
internal static class TradeLedger
{
    /// <summary>
    /// Throws PosException with the caller's message when the user lacks the permission, and
    /// otherwise returns without effect.
    /// </summary>
    internal static void Require(SessionUser by, Permission p, string msg)
    {
        if (!by.Can(p)) throw new PosException(msg);
    }

    // SQLite her zaman SERIALIZABLE; bu kilit UI'nin birden çok servis çağrısını
    // yapan bir akışını (önce belge, sonra onu tahsil et) atomik kılar.
    internal static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Prefix-YEAR-6haneli biçimindeki en yüksek seri numarasından devamı üretir.
    /// Çağıran Gate'in içinde olmalı.
    /// </summary>
    internal static async Task<string> NextNoAsync(PosDbContext db, string prefix,
        Func<PosDbContext, IQueryable<string>> numbers)
    {
        // The year comes from local time, so each prefix restarts at 000001 when the local year
        // changes.
        var head = $"{prefix}-{DateTime.Now.Year}-";
        // The highest number is picked by string order, which matches numeric order only because
        // every suffix is zero-padded to six digits.
        var taken = await numbers(db).Where(n => n.StartsWith(head))
            .OrderByDescending(n => n).FirstOrDefaultAsync();
        // With no match or a non-numeric suffix the sequence starts at 1. Example: latest
        // TH-<year>-000041 gives 42, formatted as TH-<year>-000042.
        var seq = taken != null && int.TryParse(taken[head.Length..], out var n) ? n + 1 : 1;
        return $"{head}{seq:D6}";
    }

    /// <summary>
    /// Verilen belgeler için şu ana kadar yapılmış ödemeler (eşleştirmelerin toplamı).
    /// Ters kaydı yapılmış girişler hariç.
    /// </summary>
    internal static async Task<Dictionary<Guid, decimal>> PaidAsync(PosDbContext db,
        IReadOnlyCollection<Guid> docIds)
    {
        // An empty id list returns an empty map without querying.
        if (docIds.Count == 0)
            return new Dictionary<Guid, decimal>();
        // The join keeps only allocations whose entry has no ReversedAt, so reversed entries free
        // up the document's open amount again.
        var q = db.FinanceAllocations.AsNoTracking()
            .Where(a => docIds.Contains(a.DocumentId))
            .Join(db.FinanceEntries.Where(e => e.ReversedAt == null),
                  a => a.EntryId, e => e.Id, (a, _) => new { a.DocumentId, a.Amount });
        var rows = await q.ToListAsync();
        // Grouping and summing run in memory after the fetch. Documents with no live allocations
        // are absent from the map, so callers read them as zero.
        return rows.GroupBy(x => x.DocumentId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
    }

    /// <summary>
    /// Both counts as a supplier and as a customer.
    /// </summary>
    internal static bool CanSupply(AccountType t) => t is AccountType.Supplier or AccountType.Both;
    internal static bool CanBuy(AccountType t) => t is AccountType.Customer or AccountType.Both;

    /// <summary>
    /// Kilitsiz çekirdek — çağıran Gate'i kendisi alır.
    /// </summary>
    internal static async Task<FinanceEntry> RecordCoreAsync(PosDbContext db,
        FinanceInput i, SessionUser by)
    {
        // Rounding happens before the positivity check, so an amount that rounds to zero is
        // rejected.
        var amount = Money.Round(i.Amount);
        if (amount <= 0) throw new PosException("Tutar sıfırdan büyük olmalı.");

        var acc = await db.Accounts.FirstOrDefaultAsync(a => a.Id == i.AccountId)
                  ?? throw new PosException("Cari bulunamadı.");
        if (!acc.IsActive) throw new PosException("Pasif cariye işlem yapılamaz.");

        BankAccount? bank = null;
        // Only the Bank channel loads a bank account. For other channels bank stays null and no
        // BankTransaction is added.
        if (i.Channel == FinanceChannel.Bank)
        {
            bank = await db.BankAccounts.FirstOrDefaultAsync(b => b.Id == i.BankAccountId)
                   ?? throw new PosException("Banka hesabı seçin.");
            if (!bank.IsActive) throw new PosException("Banka hesabı pasif.");
        }

        // Null allocations mean none. Zero amounts are dropped and the rest are rounded.
        var allocs = (i.Allocations ?? Array.Empty<AllocationInput>())
            .Where(a => a.Amount != 0).Select(a => a with { Amount = Money.Round(a.Amount) }).ToList();
        if (allocs.Any(a => a.Amount < 0))
            throw new PosException("Eşleştirme tutarı negatif olamaz.");
        // Duplicates must be refused because each allocation is checked on its own against the
        // same earlier paid sum, so two lines for one document could overpay it together.
        if (allocs.GroupBy(a => a.DocumentId).Any(g => g.Count() > 1))
            throw new PosException("Aynı belge iki kez eşleştirilemez.");
        // The allocated total may be below the amount. The remainder stays unallocated on the
        // account.
        if (allocs.Sum(a => a.Amount) > amount)
            throw new PosException("Belgelere dağıtılan toplam, ödeme tutarını aşamaz.");

        if (allocs.Count > 0)
        {
            var ids = allocs.Select(a => a.DocumentId).ToList();
            // A requested id that does not exist fails the lookup below and gets the same "not
            // this account" error.
            var docs = await db.TradeDocuments.Where(d => ids.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id);
            var paid = await PaidAsync(db, ids);
            foreach (var a in allocs)
            {
                if (!docs.TryGetValue(a.DocumentId, out var doc) || doc.AccountId != acc.Id)
                    throw new PosException("Eşleştirilen belge bu cariye ait değil.");
                if (doc.Status is TradeDocStatus.Draft or TradeDocStatus.Cancelled)
                    throw new PosException($"{doc.No}: taslak veya iptal belgeye ödeme eşleştirilemez.");
                // Collections match only sales and purchase returns (money in). Payments match only
                // purchases and sales returns (money out).
                var ok = i.Kind == FinanceKind.Collection
                    ? doc.Kind is TradeDocKind.Sale or TradeDocKind.PurchaseReturn
                    : doc.Kind is TradeDocKind.Purchase or TradeDocKind.SaleReturn;
                if (!ok)
                    throw new PosException($"{doc.No}: {(i.Kind == FinanceKind.Collection ? "tahsilat" : "ödeme")} bu belge türüne eşleştirilemez.");
                // Example: Total 1000 with 600 already allocated by live entries gives open 400.
                // Allocating 400 passes, and allocating 450 throws.
                var open = doc.Total - paid.GetValueOrDefault(doc.Id);
                // Çifte ödeme reddi: bir belge için şu ana kadar yapılmış ödemeler +
                // bu eşleştirme, belge toplamını aşamaz. Veritabanında yarışa karşı
                // kilit yok (SQLite, tek-sunucu) — altyapı semaforu + bu denetim birlikte.
                if (a.Amount > open)
                    throw new PosException($"{doc.No}: eşleştirilen {a.Amount:N2} TL, açık tutardan ({open:N2} TL) fazla. Çifte ödeme önlendi.");
            }
        }

        // A null Date becomes UtcNow. A local or unspecified Date is converted to UTC by
        // ToUniversalTime.
        var e = new FinanceEntry
        {
            Kind = i.Kind, AccountId = acc.Id, Channel = i.Channel,
            BankAccountId = bank?.Id, Amount = amount,
            Date = (i.Date ?? DateTime.UtcNow).ToUniversalTime(),
            Description = string.IsNullOrWhiteSpace(i.Description) ? null : i.Description.Trim(),
            UserId = by.Id,
            // Ödeme satırı, aynı tahsilat butonuyla bir kez daha üretilmesin diye kimlik taşır.
            ClientRequestId = i.ClientRequestId
        };
        // Collections are numbered under TH and payments under OD, scanning all existing entry
        // numbers.
        e.No = await NextNoAsync(db, i.Kind == FinanceKind.Collection ? "TH" : "OD",
            x => x.FinanceEntries.Select(f => f.No));
        // The allocations are attached through the navigation, so they are added together with the
        // entry.
        e.Allocations = allocs.Select(a => new FinanceAllocation
        {
            DocumentId = a.DocumentId, Amount = a.Amount
        }).ToList();
        db.FinanceEntries.Add(e);

        Guid? sid = null;
        if (i.Channel == FinanceChannel.Cash)
        {
            // Cash needs a shift for the user. It reuses an open one or opens one, and the same id
            // is stamped on the entry and the ledger line.
            sid = await ShiftHelper.GetOrOpenAsync(db, by.Id);
            e.ShiftId = sid;
            // The sign follows the direction: a collection puts cash in the drawer and a payment
            // takes it out.
            db.CashMovements.Add(new CashMovement
            {
                ShiftId = sid.Value, UserId = by.Id,
                Amount = i.Kind == FinanceKind.Collection ? amount : -amount,
                Type = i.Kind == FinanceKind.Collection ? CashMovementType.AccountCollection : CashMovementType.CashOut,
                Description = $"{e.No} {(i.Kind == FinanceKind.Collection ? "tahsilat" : "tedarikçiye ödeme")}: {acc.Name}"
            });
        }
        // Uses the same sign rule as the cash movement: positive for a collection, negative for a
        // payment.
        if (bank != null)
            db.BankTransactions.Add(new BankTransaction
            {
                BankAccountId = bank.Id, Date = e.Date,
                Amount = i.Kind == FinanceKind.Collection ? amount : -amount,
                Type = i.Kind == FinanceKind.Collection ? BankTxType.Collection : BankTxType.Payment,
                AccountId = acc.Id, FinanceEntryId = e.Id,
                Description = $"{e.No} {acc.Name}", UserId = by.Id
            });

        // Bakiye cari defterinden türetilir (Credit-Debit): tahsilat borcu düşürür,
        // ödeme borcu artırır.
        db.AccountTransactions.Add(new AccountTransaction
        {
            AccountId = acc.Id,
            Type = i.Kind == FinanceKind.Collection ? AccountTxType.Collection : AccountTxType.SupplierPayment,
            Credit = i.Kind == FinanceKind.Collection ? amount : 0,
            Debit = i.Kind == FinanceKind.Payment ? amount : 0,
            CreatedAt = e.Date, UserId = by.Id, ShiftId = sid, Method = Method(i.Channel),
            FinanceEntryId = e.Id,
            Description = $"{e.No} · {TradeNames.Channel(i.Channel)}{(bank == null ? "" : " · " + bank.Name)}{(e.Description == null ? "" : " · " + e.Description)}"
        });

        // The audit detail notes how many documents received an allocation.
        db.AuditLogs.Add(new AuditLog
        {
            UserId = by.Id,
            Action = i.Kind == FinanceKind.Collection ? "Tahsilat" : "Tedarikçiye ödeme",
            Detail = $"{e.No} {acc.Code} {acc.Name}: {amount:N2} TL {TradeNames.Channel(i.Channel)}{(allocs.Count > 0 ? $" ({allocs.Count} belgeye dağıtıldı)" : "")}"
        });
        // The returned entity is still unsaved, and its number is final only once the caller
        // commits under Gate.
        return e;
    }

    /// <summary>
    /// Card maps to CardExternalManual. Every other channel besides Cash, including Bank, maps to
    /// Bank.
    /// </summary>
    internal static PaymentMethod Method(FinanceChannel c) => c switch
    {
        FinanceChannel.Cash => PaymentMethod.Cash,
        FinanceChannel.Card => PaymentMethod.CardExternalManual,
        _ => PaymentMethod.Bank
    };
}
