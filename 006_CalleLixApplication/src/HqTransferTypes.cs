/*
 * Immutable records that carry branch-to-branch transfers, their peer branches and line inputs,
 * with no logic of their own.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// Each end of the transfer stores its branch code and name beside the id, so readers can show both
/// without a separate branch lookup.
/// </summary>
public sealed record SyncTransfer(
    Guid Id,
    long TransferNo,
    Guid FromBranchId, string FromBranchCode, string FromBranchName,
    Guid ToBranchId, string ToBranchCode, string ToBranchName,
    TransferStatus Status,
    DateTime CreatedAt, string? CreatedBy,
    DateTime? ReceivedAt, string? ReceivedBy,
    string? Note, string? ReceiveNote,
    List<SyncTransferLine> Lines);

public sealed record BranchPeer(Guid Id, string Code, string Name);
public sealed record HqInbox(List<BranchPeer> Peers, List<SyncTransfer> Transfers);

public sealed record TransferLineInput(Guid ProductId, decimal Quantity);
