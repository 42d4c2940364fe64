/*
 * Declares branch-to-branch stock transfers: listing peer branches and transfers, sending lines to
 * a branch, and receiving lines against a transfer.
 */
namespace CalleLix.Application;

/// <summary>Şubeler arası stok transferi.</summary>
public interface IStockTransferService
{
    Task<List<BranchPeer>> PeersAsync();
    Task<List<TransferRow>> ListAsync();
    Task<TransferRow> SendAsync(Guid toBranchId, IReadOnlyList<TransferLineInput> lines, string? note, SessionUser by);
    Task<TransferRow> ReceiveAsync(Guid transferId, IReadOnlyList<ReceiveLine> lines, string? note, SessionUser by);
}
