using System;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Row of the document list: invoices, orders and goods receipts in one shape.</summary>
public sealed record TradeDocRow(
    Guid Id,
    TradeDocKind Kind,
    string No,
    DateTime DocDate,
    DateTime? DueDate,
    Guid AccountId,
    string Account,
    TradeDocStatus Status,
    decimal Total,
    decimal Paid,
    decimal Open,
    int LineCount,
    string? ExternalNo,
    bool Overdue);
