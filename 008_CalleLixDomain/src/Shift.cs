namespace CalleLix.Domain;

/// <summary>
/// Kasa vardiyası. <see cref="ClosedAt"/> null iken vardiya açıktır.
/// </summary>
public class Shift : IHasTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public Guid? TerminalId { get; set; }
    public DateTime OpenedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ClosedAt { get; set; }
    public decimal OpeningCash { get; set; }
    public decimal ExpectedCash { get; set; }
    public decimal CountedCash { get; set; }
    public decimal Difference { get; set; }
    public Guid? ClosedByUserId { get; set; }
    /// <summary>İlk satışta otomatik açılan vardiya.</summary>
    public bool AutoOpened { get; set; }
    public string? Note { get; set; }
}
