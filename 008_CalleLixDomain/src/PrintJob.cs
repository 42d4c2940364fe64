/*
 * Persisted print queue entry holding content with its kind, status, attempt count, last error and
 * printed time, optionally linked to a terminal and a sale.
 */
namespace CalleLix.Domain;

/// <summary>Yazdırma kuyruğu işi; kasa başına işlenir.</summary>
public class PrintJob : IHasTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public PrintJobKind Kind { get; set; }
    /// <summary>
    /// New jobs start as Pending.
    /// </summary>
    public PrintJobStatus Status { get; set; } = PrintJobStatus.Pending;
    public string Content { get; set; } = "";
    public Guid? TerminalId { get; set; }
    public Guid? SaleId { get; set; }
    public string? Error { get; set; }
    public DateTime? PrintedAt { get; set; }
    public bool IsReprint { get; set; }
    public int Attempts { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
