/*
 * Persisted refund header for one sale, with its own sequence number, method, total, reason, user,
 * shift and optional terminal.
 */
namespace CalleLix.Domain;

/// <summary>Satış iadesi; iade edilen satırlar <see cref="Lines"/> içinde.</summary>
public class Refund : IHasTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public long RefundSeq { get; set; }
    public Guid SaleId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public PaymentMethod Method { get; set; }
    public decimal Total { get; set; }
    public string? Reason { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid UserId { get; set; }
    public Guid ShiftId { get; set; }
    public Guid? ClientRequestId { get; set; }
    /// <summary>
    /// Starts as an empty list, so lines can be added without a null check.
    /// </summary>
    public List<RefundLine> Lines { get; set; } = new();
}
