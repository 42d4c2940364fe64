namespace CalleLix.Domain;

/// <summary>Denetim kaydı: kim, ne zaman, ne yaptı.</summary>
public class AuditLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Null for system actions.</summary>
    public Guid? UserId { get; set; }
    public string Action { get; set; } = "";
    public string? Detail { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
