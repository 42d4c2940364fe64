namespace CalleLix.Domain;

/// <summary>
/// Bir satışın bir partiden düştüğü miktar; iptal/iadede <see cref="Restored"/> kadarı geri verilir.
/// </summary>
public class LotConsumption
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LotId { get; set; }
    public Guid ProductId { get; set; }
    public Guid SaleId { get; set; }
    public decimal Quantity { get; set; }
    public decimal Restored { get; set; }
}
