namespace CalleLix.Domain;

/// <summary>İade satırı; iade edilen satış satırına <see cref="SaleLineId"/> ile bağlıdır.</summary>
public class RefundLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RefundId { get; set; }
    public Guid SaleLineId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
    /// <summary>İade edilen miktar stoğa geri alındı mı.</summary>
    public bool Restocked { get; set; }
    public string? Serials { get; set; }
}
