/*
 * Declares the trade-document lifecycle: save a draft, approve with an optional deliver-all flag
 * and optional payment, record deliveries, cancel with a reason, and fetch or page documents.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Ticari belgeler — taslak, onay, teslimat, iptal.</summary>
public interface ITradeService
{
    Task<TradeDocument> SaveDraftAsync(Guid? id, TradeDocInput input, SessionUser by);
    Task<TradeDocument> ApproveAsync(Guid id, bool deliverAll, TradePaymentInput? payment, SessionUser by);
    Task<TradeDocument> DeliverAsync(Guid id, IReadOnlyList<DeliveryInput> deliveries, SessionUser by);
    Task CancelAsync(Guid id, string reason, SessionUser by);
    Task<TradeDocument?> GetAsync(Guid id);
    Task<(List<TradeDocRow> Items, int Total)> ListAsync(TradeDocFilter f);
}
