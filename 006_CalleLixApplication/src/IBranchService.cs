/*
 * Declares reading the branch identity, setting its code and name, enrolling with a headquarters
 * URL, and starting a sync. Each call that changes the identity returns a BranchIdentity.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Şube kimliği, merkeze kayıt ve senkron.</summary>
public interface IBranchService
{
    Task<BranchIdentity> GetAsync();
    Task<BranchIdentity> SetNameAsync(string code, string name, SessionUser by);
    Task<BranchIdentity> EnrollAsync(string hqUrl, string code, SessionUser by);
    Task<BranchSyncResult> SyncNowAsync();
}
