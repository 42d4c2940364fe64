/*
 * Declares immutable records that carry checkout input and output, sale list rows and print job
 * payloads, so they compare by value rather than by reference.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// Only the request id, user id, lines and payments are required; every later field defaults to
/// null or zero, so callers can leave them out.
/// </summary>
public sealed record CheckoutRequest(
    Guid ClientRequestId,
    Guid UserId,
    IReadOnlyList<CheckoutLine> Lines,
    IReadOnlyList<CheckoutPayment> Payments,
    DateTime? CartStartedUtc = null,
    decimal CartDiscount = 0m,
    string? CartDiscountReason = null,
    Guid? AccountId = null,
    Guid? CartCreatedByUserId = null,
    Guid? HeldCartId = null,
    Guid? StockApproval = null);

public sealed record CheckoutResult(Guid SaleId, long ReceiptSeq, decimal Total, decimal Change, bool AlreadyProcessed);

public sealed record SaleRow(
    Guid Id,
    long ReceiptSeq,
    DateTime At,
    decimal Total,
    SaleStatus Status,
    string? Cashier,
    string? PaymentSummary);

public sealed record PrintJobPayload(Guid Id, PrintJobKind Kind, string Content);
