namespace CalleLix.Domain;

/// <summary>Satışın bir ödeme kalemi.</summary>
public class Payment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SaleId { get; set; }
    public PaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Only cash can tender more than Amount; the difference is the change given.
    /// </summary>
    public decimal Tendered { get; set; }
    public string? Reference { get; set; }
    public bool VerifiedByDevice { get; set; }
}
