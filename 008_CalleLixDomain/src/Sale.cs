namespace CalleLix.Domain;

/// <summary>
/// Satış fişi. Satırlar <see cref="Lines"/>, ödemeler <see cref="Payments"/> içinde tutulur.
/// </summary>
public class Sale : IHasTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public long ReceiptSeq { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to Completed: checkout never sets the status, and reports count only Completed
    /// sales. Only cancellation assigns it.
    /// </summary>
    public SaleStatus Status { get; set; } = SaleStatus.Completed;
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal VatTotal { get; set; }
    /// <summary>KDV dahil toplam.</summary>
    public decimal Total { get; set; }
    public decimal RefundedTotal { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid UserId { get; set; }
    public Guid? AccountId { get; set; }
    public DateTime? CancelledAt { get; set; }
    public Guid? CancelledByUserId { get; set; }
    public string? CancelReason { get; set; }
    public List<SaleLine> Lines { get; set; } = new();
    public List<Payment> Payments { get; set; } = new();
    /// <summary>İdempotensi anahtarı: aynı istek ikinci kez kaydedilmez.</summary>
    public Guid? ClientRequestId { get; set; }
    public Guid ShiftId { get; set; }
    public CheckoutMode Mode { get; set; }
    public decimal ChangeGiven { get; set; }
    public Guid? HeldCartId { get; set; }
    public string? DiscountReason { get; set; }
    public decimal CartDiscount { get; set; }
    public Guid? CartCreatedByUserId { get; set; }
}
