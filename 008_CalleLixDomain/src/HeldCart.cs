/*
 * Persisted parked cart. Its lines are serialized into LinesJson, with Total, LineCount and any
 * cart discount with its reason stored beside them. It also records who parked the cart and, once
 * set, who resumed it.
 */
namespace CalleLix.Domain;

/// <summary>Bekletilen sepet; satırlar JSON olarak saklanır.</summary>
public class HeldCart : IHasTerminal
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public HeldCartStatus Status { get; set; } = HeldCartStatus.Held;
    public string Label { get; set; } = "";
    public Guid UserId { get; set; }
    public decimal Total { get; set; }
    public int LineCount { get; set; }
    public string LinesJson { get; set; } = "";
    public decimal CartDiscount { get; set; }
    public string? CartDiscountReason { get; set; }
    public Guid? TerminalId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Both resume fields are nullable and start unset.
    /// </summary>
    public DateTime? ResumedAt { get; set; }
    public Guid? ResumedByUserId { get; set; }
}
