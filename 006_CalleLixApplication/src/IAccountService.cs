/*
 * Declares the account contract: listing and fetching accounts, creating one with an opening
 * balance, recording collections, adjustments and reversals, and read-only statements and reports.
 * Every method that changes data takes the acting SessionUser.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Veresiye / tedarikçi cari hesap servisi.</summary>
public interface IAccountService
{
    Task<List<AccountRow>> ListAsync(string? search = null, bool includeInactive = false,
        bool onlyDebtors = false, bool onlyCreditors = false);
    Task<Account?> GetAsync(Guid id);
    Task<Guid> CreateAsync(AccountInput input, decimal openingBalance, SessionUser by);
    Task UpdateAsync(Guid id, AccountInput input, SessionUser by);
    Task<decimal> BalanceAsync(Guid id);

    // Tahsilat / düzeltme / ters kayıt
    Task<Guid> CollectAsync(Guid accountId, decimal amount, PaymentMethod method, string? description,
        Guid clientRequestId, SessionUser by);
    /// <summary>
    /// Takes separate debit and credit amounts and a non-nullable reason, and returns a Guid.
    /// </summary>
    Task<Guid> AdjustAsync(Guid accountId, decimal debit, decimal credit, string reason, SessionUser by);
    /// <summary>
    /// Works from a transaction id rather than an account id.
    /// </summary>
    Task<Guid> ReverseAsync(Guid transactionId, string reason, SessionUser by);

    // Salt okunur raporlar
    Task<AccountStatement> StatementAsync(Guid accountId, DateTime? fromUtc, DateTime? toUtc);
    Task<List<CollectionRow>> CollectionsAsync(DateTime fromUtc, DateTime toUtc);
    /// <summary>
    /// Returns a ReportTable, unlike the row lists returned above.
    /// </summary>
    Task<ReportTable> BalanceReportAsync(bool onlyDebtors);
    Task<ReportTable> StatementReportAsync(Guid accountId, DateTime? fromUtc, DateTime? toUtc);
}
