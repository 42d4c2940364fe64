/*
 * Persisted record of one drawer cash change, bound to a shift and optionally to the user, sale
 * and terminal involved.
 */
namespace CalleLix.Domain;

/// <summary>
/// Kasa (çekmece) hareketi. <see cref="Amount"/> işaretlidir: çıkışlar negatiftir.
/// </summary>
public class CashMovement : IHasTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ShiftId { get; set; }
    public CashMovementType Type { get; set; }
    /// <summary>
    /// The sign carries the direction, so a payout of 50 is stored as -50 and an intake of 50 as
    /// 50.
    /// </summary>
    public decimal Amount { get; set; }
    public string? Description { get; set; }
    public Guid? UserId { get; set; }
    public Guid? SaleId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public Guid? TerminalId { get; set; }
}
