namespace CalleLix.Domain;

/// <summary>
/// Kalıcı gönderim kuyruğu (ADR-0002): gönderilecek her değişiklik bir satır olarak burada bekler;
/// <see cref="SentAt"/> gönderildiği anı, <see cref="Attempts"/>/<see cref="LastError"/> başarısız denemeleri tutar.
/// </summary>
public class SyncOutbox
{
    public long Seq { get; set; }
    public Guid EntityId { get; set; }
    public string Kind { get; set; } = "";
    public string Payload { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// A null SentAt means the row is still waiting; Attempts and LastError record the failed
    /// tries.
    /// </summary>
    public DateTime? SentAt { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
}
