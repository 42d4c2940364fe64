/*
 * Immutable records describing a checkout: priced lines with an optional discount, label total,
 * serial ids and weighing, plus the payments.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Satirin agirlik referansi: kaynak, kilogram, tartim zamani ve istege bagli referans.</summary>
public sealed record LineWeighing(WeighSource Source, decimal Kg, DateTime AtUtc, string? Ref);

/// <summary>
/// Discount defaults to zero, while LabelTotal, SerialIds and Weighing stay null unless supplied.
/// </summary>
public sealed record CheckoutLine(
    Guid ProductId,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal VatRate,
    decimal Discount = 0,
    string? DiscountReason = null,
    decimal? LabelTotal = null,
    IReadOnlyList<Guid>? SerialIds = null,
    LineWeighing? Weighing = null);

/// <summary>
/// Tendered defaults to zero and Reference to null when not given.
/// </summary>
public sealed record CheckoutPayment(PaymentMethod Method, decimal Amount, decimal Tendered = 0, string? Reference = null);
