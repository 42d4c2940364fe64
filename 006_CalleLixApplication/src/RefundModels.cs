namespace CalleLix.Application;

using CalleLix.Domain;

/// <summary>Input to RecordRefund. `SaleId` identifies the sale; lines/reason/method describe the refund. Price per unit is NOT an input.</summary>
public sealed record RefundRequest(Guid ClientRequestId, Guid SaleId, IReadOnlyList<RefundLineRequest> Lines, PaymentMethod Method, string Reason);

/// <summary>Result of RecordRefund. `AlreadyProcessed` is set when the request had already been recorded.</summary>
public sealed record RefundResult(Guid RefundId, long RefundSeq, decimal Total, bool AlreadyProcessed);

/// <summary>Read-side row for Backoffice (returns list + detail lookup).</summary>
public sealed record RefundRow(Guid Id, long RefundSeq, DateTime At, long SaleSeq, decimal Total, PaymentMethod Method, string? Reason, string User);
