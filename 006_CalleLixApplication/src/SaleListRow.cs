using System;
using System.Collections.Generic;
using CalleLix.Domain;

namespace CalleLix.Application;

// One row per receipt, with the cashier, the payment summary, the customer,
// the terminal, the items text and the already-returned amount.
public sealed record SaleListRow(
    Guid Id,
    long ReceiptSeq,
    DateTime At,
    decimal Total,
    SaleStatus Status,
    string Cashier,
    string PaymentSummary,
    string? Customer,
    string Items,
    decimal Refunded,
    string Terminal);

// Page + rollup the view needs.
public sealed record SalesPage(
    List<SaleListRow> Rows,
    int Total,
    int CompletedCount,
    decimal CompletedTotal,
    int CancelledCount,
    decimal RefundedTotal);
