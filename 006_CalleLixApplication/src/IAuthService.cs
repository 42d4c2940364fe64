/*
 * Checks whether any users exist, creates the owner account and logs users in; LoginAsync can
 * return null.
 */
namespace CalleLix.Application;

public interface IAuthService
{
    Task<bool> HasUsersAsync();
    Task<SessionUser> CreateOwnerAsync(string username, string displayName, string password);
    Task<SessionUser?> LoginAsync(string username, string password);
}
