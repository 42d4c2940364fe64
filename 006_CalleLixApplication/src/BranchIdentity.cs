using CalleLix.Domain;

namespace CalleLix.Application;

    /// <summary>
    /// इस branch की पहचान (Id / Code / Name), HQ का पता और
    /// HQ के साथ sync की मौजूदा स्थिति।
    /// </summary>
    public sealed record BranchIdentity(
        Guid Id, string Code, string Name,
        string HqUrl, bool Enrolled, DateTime? LastSyncAt, string? LastError,
        int Pending, long LastAckSeq);
