namespace CalleLix.Domain;

/// <summary>
/// Numbering starts at 1, so a new TradeDocument has Kind 0, which matches no member, until it is
/// set.
/// </summary>
public enum TradeDocKind
{
    Purchase = 1,
    Sale = 2,
    /// <summary>Mal alım iadesi (cari alacaklı + stok azalışı).</summary>
    PurchaseReturn = 3,
    /// <summary>Satış iadesi.</summary>
    SaleReturn = 4,
}

public enum TradeDocStatus
{
    /// <summary>
    /// Draft is 0, so a newly constructed document starts as Draft.
    /// </summary>
    Draft = 0,
    Approved = 1,
    /// <summary>Kısmen teslim edildi.</summary>
    PartiallyDelivered = 2,
    Completed = 3,
    Cancelled = 4,
}

/// <summary>
/// Alış/satış fişi başlığı. Yaşam döngüsü: Taslak → [belge onayı] → Onaylandı → İptal.
/// Normalde değiştirilemez belge; bir hata olursa yerine düzeltme fişi kesilir.
/// <see cref="DocDiscount"/> belge geneli indirimdir.
/// </summary>
public class TradeDocument : IHasTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? TerminalId { get; set; }
    public TradeDocKind Kind { get; set; }
    public string No { get; set; } = "";
    public DateTime DocDate { get; set; } = DateTime.UtcNow;
    public string? ExternalNo { get; set; }
    public Guid AccountId { get; set; }
    public Guid? OriginalDocumentId { get; set; }
    public DateTime? DueDate { get; set; }
    public string? Warehouse { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// When true, entered prices already contain VAT: 120 at 20% splits into 100 net and 20 VAT.
    /// </summary>
    public bool PricesIncludeVat { get; set; }
    public TradeDocStatus Status { get; set; }

    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    /// <summary>
    /// This is a whole-document discount, held apart from DiscountTotal.
    /// </summary>
    public decimal DocDiscount { get; set; }
    public decimal VatTotal { get; set; }
    public decimal Total { get; set; }

    public Guid? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ApprovedAt { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    public DateTime? CancelledAt { get; set; }
    public Guid? CancelledByUserId { get; set; }
    public string? CancelReason { get; set; }

    /// <summary>
    /// İstemci idempotency anahtarı — "Belge Kaydet" iki kez gönderildiğinde
    /// aynı belgenin iki kez oluşmasını önlemek için.
    /// </summary>
    public Guid? ClientRequestId { get; set; }

    public List<TradeLine> Lines { get; set; } = new();
}

public class TradeLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DocumentId { get; set; }
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Barcode { get; set; }
    public UnitType Unit { get; set; } = UnitType.Piece;
    /// <summary>
    /// DeliveredQuantity counts toward this; with 10 ordered and 4 delivered, 6 remain, which is
    /// the PartiallyDelivered case.
    /// </summary>
    public decimal Quantity { get; set; }

    /// <summary>Teslim edilen miktar.</summary>
    public decimal DeliveredQuantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountRate { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal VatRate { get; set; }
    public decimal NetAmount { get; set; }
    public decimal VatAmount { get; set; }
    public decimal LineTotal { get; set; }
    /// <summary>
    /// This is nullable, like OriginalDocumentId on the header; lines with no source line leave it
    /// null.
    /// </summary>
    public Guid? OriginalLineId { get; set; }
    // Satırda girilen, henüz seri kaydına dönüşmemiş seriler.
    public string? PendingSerials { get; set; }
}
