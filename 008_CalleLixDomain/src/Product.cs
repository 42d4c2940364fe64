namespace CalleLix.Domain;

/// <summary>
/// Satılabilir ürün (stok kartı). <see cref="Stock"/> stok hareketlerinin önbelleklenmiş toplamıdır.
/// </summary>
public class Product
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// Null when the product has no barcode; a blank barcode is stored as null, so any number of
    /// products may have none.
    /// </summary>
    public string? Barcode { get; set; }
    public string? StockCode { get; set; }
    public Guid? CategoryId { get; set; }
    /// <summary>
    /// Read-only navigation (Include); saves link the category through <see cref="CategoryId"/> only.
    /// </summary>
    public Category? Category { get; set; }
    public decimal SalePrice { get; set; }
    public decimal PurchasePrice { get; set; }
    /// <summary>KDV oranı, yüzde (0..100).</summary>
    public decimal VatRate { get; set; }
    public UnitType Unit { get; set; } = UnitType.Piece;
    public decimal Stock { get; set; }
    public decimal CriticalStock { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Normalize edilmiş arama anahtarı (ad + stok kodu).</summary>
    public string SearchKey { get; set; } = "";
    public bool NoStockTracking { get; set; }
    public bool TrackSerial { get; set; }
    public bool TrackWarranty { get; set; }
    public bool TrackLots { get; set; }
    public bool IsBundle { get; set; }
    public bool IsService { get; set; }
    public bool IsFavorite { get; set; }
    public bool ShowInQuickSale { get; set; }
    public string? Size { get; set; }
    public string? Color { get; set; }
    public string? Model { get; set; }
    public string? Brand { get; set; }
    public string? Variant { get; set; }
    public string? Description { get; set; }
    public Guid? VariantGroupId { get; set; }
    /// <summary>Terazi PLU numarası; 0 veya negatif değer null'a çevrilir.</summary>
    public int? Plu { get; set; }
    /// <summary>
    /// 0 when warranty tracking is off, otherwise 1..240.
    /// </summary>
    public int WarrantyMonths { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? ImagePath { get; set; }
}
