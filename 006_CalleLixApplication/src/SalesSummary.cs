namespace CalleLix.Application;

/// <summary>
/// Read-side sales aggregates for one business-day window.
/// All money is decimal; `Cash`/`Card` are per payment method; `*Refunds` carry the source of `NetAfterRefunds`.
/// `CostEstimate`/`ProfitEstimate` are estimates only.
/// </summary>
public sealed record SalesSummary(
    int SaleCount, int CancelledCount,
    decimal Gross, decimal Discount, decimal Net, decimal Vat, decimal Cash, decimal Card,
    int RefundCount, decimal Refunds, decimal CashRefunds, decimal CardRefunds, decimal NetAfterRefunds,
    decimal CostEstimate, decimal ProfitEstimate);
