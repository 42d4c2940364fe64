namespace CalleLix.Domain;

/// <summary>
/// Cariye özel fiyat: sabit birim fiyat veya yüzde indirim (ikisinden biri). Cari+ürün başına tek aktif satır.
/// </summary>
public class CustomerPrice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AccountId { get; set; }
    public Guid ProductId { get; set; }
    public bool IsActive { get; set; } = true;
    public decimal? UnitPrice { get; set; }
    public decimal? DiscountPercent { get; set; }
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public string? Note { get; set; }
}
