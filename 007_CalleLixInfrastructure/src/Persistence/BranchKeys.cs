/*
 * Holds the setting key names for a branch's identity, its Hq address and thumbprint, enrollment
 * state and last sync progress, so readers and writers of these settings share one spelling.
 */
namespace CalleLix.Infrastructure.Persistence;

/// Şube kimliğini taşıyan Setting anahtarları.
public static class BranchKeys
{
    public const string Id = "Branch.Id";
    public const string Code = "Branch.Code";
    public const string Name = "Branch.Name";
    public const string HqUrl = "Branch.HqUrl";
    public const string HqThumbprint = "Branch.HqThumbprint";
    public const string KeyProtected = "Branch.KeyProtected";
    public const string Peers = "Branch.Peers";
    public const string Enrolled = "Branch.Enrolled";
    public const string LastSyncAt = "Branch.LastSyncAt";
    public const string LastError = "Branch.LastError";
    public const string LastAckSeq = "Branch.LastAckSeq";
}
