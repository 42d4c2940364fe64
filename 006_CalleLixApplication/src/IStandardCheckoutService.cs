namespace CalleLix.Application;

/// <summary>
/// Standart satışı ödeme sonucuna göre tamamlar veya kasa farkı riski almadan iptal eder.
/// </summary>
public interface IStandardCheckoutService
{
    /// <summary>
    /// Approval for a stock shortfall goes through ApproveStockAsync, keyed by clientRequestId, not
    /// through this call.
    /// </summary>
    Task<CheckoutResult> CompleteAsync(CheckoutRequest r);

    /// <summary>Stok yetersizliğinde onay; secret = onaylayanın parolası.</summary>
    Task<System.Guid> ApproveStockAsync(System.Guid clientRequestId, System.Guid approverId,
        string secret);
}
