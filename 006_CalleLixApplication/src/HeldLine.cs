/*
 * Immutable record of one sale line: product, quantity, unit price, VAT rate, optional discount,
 * reason and serials.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public sealed record HeldLine(Guid ProductId, string Name, decimal Quantity, decimal UnitPrice,
    decimal VatRate, decimal Discount = 0, string? DiscountReason = null,
    IReadOnlyList<Guid>? SerialIds = null, IReadOnlyList<string>? Serials = null);
