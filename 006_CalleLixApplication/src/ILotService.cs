/*
 * Declares lot and expiry tracking: receiving lots, listing lots and their movements, finding
 * near-expiry or expired lots, and writing off an expired lot.
 */
namespace CalleLix.Application;

/// <summary>Parti/son kullanma tarihi takibi.</summary>
public interface ILotService
{
    Task<LotInfo> ReceiveAsync(LotReceipt r, Guid? userId);
    Task<IReadOnlyList<LotInfo>> LotsAsync(Guid productId, bool includeEmpty = false);
    Task<IReadOnlyList<LotMovement>> MovementsAsync(Guid lotId);
    Task<IReadOnlyList<LotInfo>> NearExpiryAsync(int days, DateTime? today = null);
    Task<IReadOnlyList<LotInfo>> ExpiredAsync(DateTime? today = null);
    Task<decimal> WriteOffExpiredAsync(Guid lotId, string? reason, Guid? userId, DateTime? today = null);
}
