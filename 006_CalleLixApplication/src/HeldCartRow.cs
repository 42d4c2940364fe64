namespace CalleLix.Application;

/// <summary>One waiting cart as the notice row needs it.</summary>
public sealed record HeldCartRow(
    Guid Id,
    string Label,
    DateTime CreatedAt,
    decimal Total,
    int LineCount,
    string Cashier,
    Guid UserId = default);
