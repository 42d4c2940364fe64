/*
 * Bank account records and their transaction lines. Each BankTransaction names its account through
 * BankAccountId and can also point to a current account, a finance entry, or an earlier
 * transaction it reverses.
 */
namespace CalleLix.Domain;
public enum BankTxType { Collection = 1, Payment = 2, TransferFromCash = 3, TransferToCash = 4, Fee = 5, Other = 6, Reversal = 7 }

/// <summary>
/// Banka hesabı; hareketleri <see cref="BankTransaction"/> satırlarında tutulur.
/// </summary>
public class BankAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string BankName { get; set; } = "";
    public string? Iban { get; set; }
    public string Currency { get; set; } = "TRY";
    public decimal OpeningBalance { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Set from the UTC clock at construction unless it is assigned afterwards.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class BankTransaction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BankAccountId { get; set; }
    public DateTime Date { get; set; } = DateTime.UtcNow;
    public decimal Amount { get; set; }
    public BankTxType Type { get; set; }
    public Guid? AccountId { get; set; }
    public Guid? FinanceEntryId { get; set; }
    /// <summary>
    /// Nullable Id of the BankTransaction that this line reverses; when null, the line is not
    /// linked to another transaction.
    /// </summary>
    public Guid? ReversalOfId { get; set; }
    public string? Description { get; set; }
    public Guid? UserId { get; set; }
}
