/*
 * Declares sale history and search, sale cancellation with a reason, refunds by line, and held
 * carts that can be parked, listed, resumed or deleted.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public interface ISalesService
{
    Task<List<SaleRow>> GetHistoryAsync(DateTime fromUtc, DateTime toUtc, int take = 500);
    Task<SalesPage> SearchAsync(SalesQuery q);
    Task<Sale?> GetAsync(Guid id);
    Task CancelAsync(Guid saleId, string reason, SessionUser by);
}

public interface IRefundService
{
    Task<List<RefundableLine>> GetRefundableAsync(Guid saleId);
    Task<RefundResult> CreateAsync(RefundRequest r, SessionUser by);
    Task<List<RefundRow>> ListAsync(DateTime fromUtc, DateTime toUtc);
}

/// <summary>Bekletilen sepetler — beklet, listele, geri al, sil.</summary>
public interface IHeldCartService
{
    /// <summary>
    /// A held cart stores its lines with an optional cart-level discount, zero by default, and an
    /// optional reason for it.
    /// </summary>
    Task<Guid> HoldAsync(string label, Guid userId, IReadOnlyList<HeldLine> lines,
        decimal cartDiscount = 0m, string? cartDiscountReason = null);
    Task<List<HeldCartRow>> ListAsync();
    Task<ResumeResult> ResumeAsync(Guid id, Guid userId);
    Task DeleteAsync(Guid id, Guid userId);
}
