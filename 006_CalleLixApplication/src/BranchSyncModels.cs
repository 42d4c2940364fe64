// headquarters के साथ connectivity के record.

namespace CalleLix.Application;

    /// <summary>HQ को भेजी जाने वाली enrollment request.</summary>
    public sealed record HqEnrollRequest(
        string      Code,
        Guid        BranchId,
        string      BranchCode,
        string      BranchName,
        string      MachineName,
        string      AppVersion);

    /// <summary>enrollment पर HQ का जवाब.</summary>
    public sealed record HqEnrollResponse(
        bool    Ok,
        string? Error,
        string? BranchKey,
        string? HqName,
        string? BranchCode  = null,
        string? BranchName  = null);

/// <summary>
/// Outcome of one sync run with HQ: counts of records sent, rejected and left pending, plus an
/// optional error text.
/// </summary>
public sealed record BranchSyncResult(
        int     Sent,
        int     Rejected,
        int     Pending,
        string? Error);
