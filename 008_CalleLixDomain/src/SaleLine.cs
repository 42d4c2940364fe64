namespace CalleLix.Domain;

/// <summary>
/// Fiş satırı. Ürün adı satıra kopyalanır; ürün sonradan değişse de fiş bozulmaz.
/// </summary>
public class SaleLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SaleId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal VatRate { get; set; }
    /// <summary>Toplam indirim: satır + kampanya + sepet payı.</summary>
    public decimal Discount { get; set; }
    /// <summary>KDV dahil satır toplamı.</summary>
    public decimal Total { get; set; }
    /// <summary>
    /// Purchase cost captured at sale time; null means the cost was unknown.
    /// </summary>
    public decimal? UnitCost { get; set; }
    public Guid? CampaignId { get; set; }
    public decimal CampaignDiscount { get; set; }
    /// <summary>Satırda satılan seri numaraları (metin).</summary>
    public string? Serials { get; set; }
    public decimal? WeighedKg { get; set; }
    public DateTime? WeighedAt { get; set; }
    public WeighSource WeighSource { get; set; }
    public string? WeighRef { get; set; }
    /// <summary>Manuel satır indirimi + kampanya indirimi (sepet payı hariç).</summary>
    public decimal LineDiscount { get; set; }
    public string? DiscountReason { get; set; }
    public DateTime? WarrantyEnd { get; set; }
}
