namespace CalleLix.Domain;

/// <summary>
/// Entegre ödeme/mali fiş cihazı oturumu; durum <see cref="FiscalStateMachine"/> ile ilerler.
/// </summary>
public class FiscalTransaction
{
    /// <summary>Cihaza işlem kimliği olarak da gönderilir.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SaleId { get; set; }
    public FiscalState State { get; set; }
    public string? DeviceRef { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string? Message { get; set; }
    public string? ReceiptNo { get; set; }
    public string? ZNo { get; set; }
    public string? EkuInfo { get; set; }
    public string? FiscalDocumentNo { get; set; }
    public decimal? DeviceTotal { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public string? DeviceSerial { get; set; }
    public decimal Amount { get; set; }
    public Guid ClientRequestId { get; set; }
    public Guid UserId { get; set; }
    /// <summary>Ödeme başlatılırken serileştirilen satış isteği.</summary>
    public string PayloadJson { get; set; } = "";
    public bool IsSimulated { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
