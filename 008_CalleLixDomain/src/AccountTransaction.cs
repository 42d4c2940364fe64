namespace CalleLix.Domain;

/// <summary>
/// Cari hesap hareketi (borç/alacak). Yanlış satır silinmez; <see cref="ReversalOfId"/> ile ters kayıt atılır.
/// </summary>
public class AccountTransaction : IHasTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AccountId { get; set; }
    public AccountTxType Type { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string Description { get; set; } = "";
    public Guid? UserId { get; set; }
    public Guid? ShiftId { get; set; }
    public Guid? SaleId { get; set; }
    public Guid? RefundId { get; set; }
    /// <summary>Null for rows that are not a payment (e.g. a credit sale debit).</summary>
    public PaymentMethod? Method { get; set; }
    public Guid? ReversalOfId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Guid? FinanceEntryId { get; set; }
    public Guid? DocumentId { get; set; }
    public DateTime? DueDate { get; set; }
    public Guid? ClientRequestId { get; set; }
    public Guid? TerminalId { get; set; }
}
