namespace CalleLix.Domain;

/// <summary>
/// Kampanya kuralı: ürüne veya kategoriye, <see cref="StartsOn"/>..<see cref="EndsOn"/> günleri arasında (dahil).
/// </summary>
public class Campaign
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public CampaignKind Kind { get; set; }
    /// <summary>Yüzde veya birim başı tutar; BuyXPayY için 0.</summary>
    public decimal Value { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? CategoryId { get; set; }
    public int BuyQty { get; set; }
    public int PayQty { get; set; }
    public DateTime StartsOn { get; set; }
    public DateTime EndsOn { get; set; }
    public bool IsActive { get; set; } = true;
    public Guid CreatedByUserId { get; set; }
}
