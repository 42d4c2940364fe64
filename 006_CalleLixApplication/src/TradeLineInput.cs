/*
 * Carries one trade line's input: product, quantity, unit price, VAT, discounts, optional serials
 * and the original line for a return.
 */
namespace CalleLix.Application;

public sealed record TradeLineInput(
    Guid ProductId,
    decimal Quantity,
    decimal UnitPrice,
    decimal VatRate,
    decimal DiscountRate = 0m,
    decimal DiscountAmount = 0m,
    IReadOnlyList<string>? Serials = null,     // seri numaraları
    Guid? OriginalLineId = null);              // iade satırı: asıl satır
