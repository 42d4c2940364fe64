using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>The snapshot read back out of a HELD cart: the cart's lines, the cart
/// discount with its reason text, the warnings to show, and the header ids of the
/// held cart and the user who created it.</summary>
public sealed record ResumeResult(
    IReadOnlyList<HeldLine> Lines,
    decimal CartDiscount,
    string? CartDiscountReason,
    IReadOnlyList<string> Warnings,
    Guid HeldCartId = default,
    Guid CreatedByUserId = default,
    string? CreatedBy = null);
