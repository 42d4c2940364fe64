/*
 * Holds one received batch of a product: lot number, optional expiry date, quantities received and
 * remaining, optional supplier account, a note and the receive time.
 */
namespace CalleLix.Domain;

/// <summary>Parti / son kullanma tarihli stok girişi (FEFO ile tüketilir).</summary>
public class StockLot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProductId { get; set; }
    public string LotNo { get; set; } = "";
    public DateTime? ExpiryDate { get; set; }
    public decimal Remaining { get; set; }
    public decimal Received { get; set; }
    public Guid? SupplierAccountId { get; set; }
    public string? Note { get; set; }
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
}
