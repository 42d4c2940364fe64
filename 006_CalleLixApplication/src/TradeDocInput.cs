/*
 * Immutable input records for the application layer: a trade document header holding its lines,
 * optional links to an original document and a client request id, a payment by channel and amount,
 * and a line delivery.
 */
using System;
using System.Collections.Generic;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Doküman başlık girdisi.</summary>
public sealed record TradeDocInput(
    TradeDocKind Kind,
    Guid AccountId,
    DateTime DocDate,
    DateTime? DueDate,
    string? ExternalNo,
    string? Warehouse,
    string? Description,
    bool PricesIncludeVat,
    decimal DocDiscount,
    IReadOnlyList<TradeLineInput> Lines,
    Guid? OriginalDocumentId = null,
    Guid? ClientRequestId = null);

/// <summary>Tahsilat/ödeme girdisi.</summary>
public sealed record TradePaymentInput(
    FinanceChannel Channel,
    decimal Amount,
    Guid? BankAccountId = null);

/// <summary>
/// Delivers a quantity against one line by its id, and Serials is null when none are given.
/// </summary>
public sealed record DeliveryInput(Guid LineId, decimal Quantity, IReadOnlyList<string>? Serials = null);
