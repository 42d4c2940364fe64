namespace CalleLix.Domain;

/// <summary>
/// Arızalı cihazların tedarikçiye gönderme belgesi. Belgenin satırları servis
/// dosyalarına (<see cref="ServiceCase"/>) bağlanır.
/// </summary>
public class SupplierShipment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string No { get; set; } = "";
    public Guid SupplierAccountId { get; set; }
    public DateTime ShippedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Shipments start as Sent, and ShippedAt defaults to creation time in UTC.
    /// </summary>
    public ShipmentStatus Status { get; set; } = ShipmentStatus.Sent;
    public string? Carrier { get; set; }
    public string? TrackingNo { get; set; }
    public string? SupplierResponse { get; set; }
    public Guid? UserId { get; set; }

    public List<SupplierShipmentLine> Lines { get; set; } = new();
}

public class SupplierShipmentLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ShipmentId { get; set; }
    /// <summary>
    /// This is required, so every line refers to exactly one service case.
    /// </summary>
    public Guid ServiceCaseId { get; set; }

    /// <summary>
    /// Cihazın tedarikçiden geri döndüğü an.
    /// </summary>
    public DateTime? ReturnedAt { get; set; }

    /// <summary>"Onarıldı" ya da bunun yerini alan serbest metin; yapısal alana zorlanmıyor.</summary>
    public string? Result { get; set; }
}

public enum ShipmentStatus
{
    Sent = 1,
    /// <summary>
    /// PartiallyReturned fits a shipment where some lines have ReturnedAt set and others do not
    /// yet.
    /// </summary>
    PartiallyReturned = 2,
    Returned = 3,
    Cancelled = 4,
}
