namespace CalleLix.Domain;

/// <summary>
/// Transfer durumu:
/// InTransit: çıkış düştü, giriş henüz onaylanmadı
/// Received: tam onaylandı, giriş hareketi de düştü
/// ReceivedWithDifference: onaylandı ama miktar/fiyat farklı
/// </summary>
public enum TransferStatus
{
    InTransit = 1,
    Received = 2,
    ReceivedWithDifference = 3,
}

/// <summary>
/// Şubeler arası transfer belgesi.
/// </summary>
public class StockTransfer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public long TransferNo { get; set; }
    public Guid FromBranchId { get; set; }
    /// <summary>
    /// Codes and names are stored on the document next to the ids, so it can be read without a
    /// branch lookup.
    /// </summary>
    public string FromBranchCode { get; set; } = "";
    public string FromBranchName { get; set; } = "";
    public Guid ToBranchId { get; set; }
    public string ToBranchCode { get; set; } = "";
    public string ToBranchName { get; set; } = "";
    /// <summary>
    /// Transfers start in transit. ReceivedAt, ReceivedBy and ReceiveNote stay null until the
    /// receiving branch confirms.
    /// </summary>
    public TransferStatus Status { get; set; } = TransferStatus.InTransit;
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ReceivedAt { get; set; }
    public string? ReceivedBy { get; set; }
    public string? Note { get; set; }
    public string? ReceiveNote { get; set; }
    public List<StockTransferLine> Lines { get; set; } = new();

    public StockTransfer() { }
}

public class StockTransferLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TransferId { get; set; }
    public Guid? ProductId { get; set; }
    public string? Barcode { get; set; }
    public string ProductName { get; set; } = "";
    public string? StockCode { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// This is null until receipt. If 10 were sent and 8 confirmed, the 2-unit gap is what
    /// ReceivedWithDifference describes.
    /// </summary>
    public decimal? ReceivedQuantity { get; set; }

    /// <summary>
    /// Transfer satırının birim maliyeti.
    /// </summary>
    public decimal? UnitCost { get; set; }

    public StockTransferLine() { }
}
