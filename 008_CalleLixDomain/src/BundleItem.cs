namespace CalleLix.Domain;

/// <summary>Paket (bileşik) ürünün bir içerik kalemi.</summary>
public class BundleItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BundleProductId { get; set; }
    public Guid ComponentProductId { get; set; }
    /// <summary>Bir paket başına düşen bileşen miktarı.</summary>
    public decimal Quantity { get; set; }
}
