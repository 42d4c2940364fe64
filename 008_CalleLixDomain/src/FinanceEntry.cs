/*
 * Collection and payment receipts against a current account. FinanceEntry holds the header with
 * kind, channel and amount, and FinanceAllocation rows, tied back by EntryId, spread that amount
 * over documents. Each entry carries its writing terminal through IHasTerminal.
 */
namespace CalleLix.Domain;
public enum FinanceKind { Collection = 1, Payment = 2 }
public enum FinanceChannel { Cash = 1, Card = 2, Bank = 3 }

/// <summary>
/// Tahsilat/Ödeme kasa fişi (T-10-NAKIT).
///
/// Yanlış kesilmiş fiş silinmez ya da düzenlenmez; <see cref="ReversedAt"/> ve
/// <see cref="ReverseReason"/> ile iptal edilmiş sayılır.
/// </summary>
public class FinanceEntry : IHasTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? TerminalId { get; set; }
    public string No { get; set; } = "";
    public FinanceKind Kind { get; set; }
    public DateTime Date { get; set; } = DateTime.UtcNow;
    public Guid AccountId { get; set; }
    public FinanceChannel Channel { get; set; }
    public Guid? BankAccountId { get; set; }
    public Guid? ShiftId { get; set; }
    public decimal Amount { get; set; }
    public string? Description { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>
    /// Starts empty on a new entry; allocation rows link back through an EntryId equal to this
    /// entry's Id.
    /// </summary>
    public List<FinanceAllocation> Allocations { get; set; } = new();
    public Guid? ClientRequestId { get; set; }
    public DateTime? ReversedAt { get; set; }
    public string? ReverseReason { get; set; }
}

public class FinanceAllocation
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid EntryId { get; set; }
    /// <summary>
    /// Id of the document that this share of the entry's amount is applied to.
    /// </summary>
    public Guid DocumentId { get; set; }
    public decimal Amount { get; set; }
}
