using System;
using CalleLix.Domain;

namespace CalleLix.Application;

// Search criteria for finding a sale: date range, cashier, payment method,
// status, terminal or free text, plus sort order and paging.
public sealed record SalesQuery(
    DateTime FromUtc,
    DateTime ToUtc,
    string? Text = null,
    Guid? UserId = null,
    SaleStatusFilter Status = SaleStatusFilter.All,
    PaymentFilter Payment = PaymentFilter.All,
    Guid? TerminalId = null,
    SaleSort Sort = SaleSort.Date,
    bool Descending = true,
    int Skip = 0,
    int Take = 200);
