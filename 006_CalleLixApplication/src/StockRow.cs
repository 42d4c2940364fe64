/*
 * Immutable read row for one stock movement, with an optional reason.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public sealed record StockRow(Guid Id, DateTime At, string Product, decimal Quantity, StockMovementType Type, string? Reason);
