namespace CalleLix.Domain;

/// <summary>
/// Şubede çalışan bir kasa kurulumu. DeviceId ilk açılışta üretilip bu
/// makineye kalıcılanan kimliktir — aynı şubedeki iki makine karıştırılmasın diye (çok-terminal önkoşulu).
/// </summary>
public class Terminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// This is empty until the first start generates it. Name is free text, so DeviceId is what
    /// tells two machines apart.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string? MachineName { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastSeenAt { get; set; }
}
