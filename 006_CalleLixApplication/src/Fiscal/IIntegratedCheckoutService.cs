/*
 * Contract for completing a checkout and for listing, reconciling or manually resolving fiscal
 * transactions identified by Guid.
 */
using CalleLix.Domain;
namespace CalleLix.Application.Fiscal;

public interface IIntegratedCheckoutService
{
    Task<CheckoutResult> CompleteAsync(CheckoutRequest r, CancellationToken ct = default);
    Task<List<FiscalTxRow>> ListAsync(bool openOnly, int take = 100);
    Task<string> ReconcileAsync(Guid fiscalTxId, SessionUser by, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other calls, manual resolution takes no cancellation token.
    /// </summary>
    Task ResolveManuallyAsync(Guid fiscalTxId, bool paid, string receiptNo, string note, SessionUser by);
}
