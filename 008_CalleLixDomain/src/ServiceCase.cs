namespace CalleLix.Domain;

/// <summary>
/// Tekil cihaz arıza/servis kaydı; kullanıcı için görünür adı "Servis Dosyası".
/// Cihaz <see cref="SerialUnitId"/> ile bağlanır; <see cref="ProductId"/> seri yokken
/// ürünü belirtmek içindir. Kabul anındaki garanti durumu ve müşteri bilgileri dosyada saklanır.
/// </summary>
public class ServiceCase
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string No { get; set; } = "";
    public Guid? SerialUnitId { get; set; }
    public Guid? ProductId { get; set; }
    public string ProductName { get; set; } = "";
    /// <summary>Kabulde girilen seri.</summary>
    public string? Serial { get; set; }
    public Guid? CustomerAccountId { get; set; }
    /// <summary>
    /// This is required text while CustomerAccountId is nullable, so a case can name a customer who
    /// has no account.
    /// </summary>
    public string CustomerName { get; set; } = "";
    public string? CustomerPhone { get; set; }
    public string Fault { get; set; } = "";
    public string? Condition { get; set; }
    public string? Accessories { get; set; }
    /// <summary>
    /// Both are captured at intake and stored on the case, so they describe the warranty as it was
    /// on that day.
    /// </summary>
    public bool UnderWarranty { get; set; }
    public string WarrantyAtIntake { get; set; } = "";
    public Guid? SupplierAccountId { get; set; }
    public ServiceStatus Status { get; set; } = ServiceStatus.Received;
    public Guid? OpenedByUserId { get; set; }
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ClosedAt { get; set; }
    public Guid? ReplacementSerialUnitId { get; set; }

    public List<ServiceCaseEvent> Events { get; set; } = new();
}

public enum ServiceStatus
{
    Received = 1,
    Inspecting = 2,
    SentToSupplier = 3,
    AtService = 4,
    WaitingParts = 5,
    Repaired = 6,
    ReplacementApproved = 7,
    OutOfWarranty = 8,
    DeliveredToCustomer = 9,
    Closed = 10,
}

public class ServiceCaseEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CaseId { get; set; }
    /// <summary>
    /// There is no default, and ServiceStatus starts at 1, so a new event reads 0 until Status is
    /// set.
    /// </summary>
    public ServiceStatus Status { get; set; }
    public DateTime At { get; set; } = DateTime.UtcNow;
    public Guid? UserId { get; set; }
    public string? Note { get; set; }
}
