namespace CalleLix.Domain;

/// <summary>
/// Stok hareketi. <see cref="Quantity"/> işaretlidir: girişler pozitif, çıkışlar negatif.
/// </summary>
public class StockMovement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProductId { get; set; }
    /// <summary>Read-only navigation for listings (Include); writes use <see cref="ProductId"/>.</summary>
    public Product? Product { get; set; }
    public StockMovementType Type { get; set; }
    public decimal Quantity { get; set; }
    public string? Reason { get; set; }
    public Guid? UserId { get; set; }
    public Guid? AccountId { get; set; }
    public Guid? SerialUnitId { get; set; }
    public Guid? SaleId { get; set; }
    public Guid? DocumentId { get; set; }
    public decimal? UnitCost { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
