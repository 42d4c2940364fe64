/*
 * Declares the finance contract: recording entries, reversing them, listing entries and open
 * documents per account, managing bank accounts and their statements, and building an account
 * ledger. Writes take the acting SessionUser.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Kısıtlı ticari muhasebe/banka/kasa: tahsilat, ödeme, masraf, cari açılış,
/// manuel banka işlemleri.</summary>
public interface IFinanceService
{
    Task<FinanceEntry> RecordAsync(FinanceInput input, SessionUser by);

    /// <summary>Muhasebe ters kaydı — orijinal entry silinmez.</summary>
    Task ReverseAsync(Guid entryId, string reason, SessionUser by);
    Task<List<OpenDocRow>> OpenDocumentsAsync(Guid accountId);
    /// <summary>
    /// The range is in UTC; the account and kind filters are optional and default to null.
    /// </summary>
    Task<List<FinanceRow>> ListAsync(DateTime fromUtc, DateTime toUtc,
        Guid? accountId = null, FinanceKind? kind = null);

    Task<BankAccount> SaveBankAccountAsync(BankAccount account, SessionUser by);
    Task<List<BankAccountRow>> BankAccountsAsync(bool includeInactive = false);
    /// <summary>
    /// The statement's date bounds are optional UTC values.
    /// </summary>
    Task<List<BankTxRow>> BankStatementAsync(Guid bankAccountId,
        DateTime? fromUtc = null, DateTime? toUtc = null);

    /// <summary>Manuel banka işlemi.</summary>
    Task BankManualAsync(Guid bankAccountId, BankTxType type, decimal amount,
        string? description, SessionUser by);

    Task<Ledger> LedgerAsync(Guid accountId, DateTime? fromUtc = null,
        DateTime? toUtc = null, string? typeFilter = null);
}
