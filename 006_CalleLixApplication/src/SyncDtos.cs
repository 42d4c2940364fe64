/*
 * Immutable positional records describe a sale, with its lines and payments, and a refund, with
 * its lines and the Id of the sale it refers to, as plain data with no checks, so totals are never
 * recomputed from lines.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public sealed record SyncSaleLine(
    Guid Id,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal VatRate,
    decimal Discount,
    decimal Total,
    decimal? UnitCost,
    Guid? CampaignId,
    decimal CampaignDiscount);

public sealed record SyncPayment(PaymentMethod Method, decimal Amount);

/// <summary>
/// The Lines and Payments lists stay mutable inside the record, and record equality compares the
/// list references rather than their contents.
/// </summary>
public sealed record SyncSale(
    Guid Id,
    long ReceiptSeq,
    DateTime CreatedAt,
    SaleStatus Status,
    decimal Subtotal,
    decimal DiscountTotal,
    decimal VatTotal,
    decimal Total,
    decimal RefundedTotal,
    Guid? TerminalId,
    Guid UserId,
    Guid? AccountId,
    DateTime? CancelledAt,
    List<SyncSaleLine> Lines,
    List<SyncPayment> Payments);

public sealed record SyncRefundLine(Guid ProductId, string ProductName, decimal Quantity, decimal Amount, bool Restocked);

/// <summary>
/// SaleId is meant to match a SyncSale Id, but nothing here enforces that.
/// </summary>
public sealed record SyncRefund(
    Guid Id,
    long RefundSeq,
    Guid SaleId,
    DateTime CreatedAt,
    PaymentMethod Method,
    decimal Total,
    string? Reason,
    Guid? TerminalId,
    List<SyncRefundLine> Lines);
