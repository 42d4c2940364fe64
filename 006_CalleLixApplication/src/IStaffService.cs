/*
 * Declares staff management: listing, creating with a password and optional PIN, updating,
 * credential resets, PIN login, login tiles, logout, audit history, activity over a UTC range and
 * logging a switch between two users.
 */
namespace CalleLix.Application;

public interface IStaffService
{
    Task<List<StaffRow>> ListAsync();
    /// <summary>Yeni çalışan.</summary>
    Task<Guid> CreateAsync(StaffInput input, string password, string? pin, SessionUser by);
    /// <summary>Ad/rol/aktif güncellenir.</summary>
    Task UpdateAsync(Guid id, StaffInput input, SessionUser by);

    /// <summary>Yeni PIN atar.</summary>
    Task SetPinAsync(Guid id, string? pin, SessionUser by);
    /// <summary>Yeni şifre atar.</summary>
    Task ResetPasswordAsync(Guid id, string newPassword, SessionUser by);

    /// <summary>
    /// The result is nullable, so a login may yield no session.
    /// </summary>
    Task<SessionUser?> LoginWithPinAsync(string username, string pin);
    Task<List<LoginTile>> LoginTilesAsync();
    Task LogoutAsync(SessionUser user);

    Task<List<AuditRow>> HistoryAsync(Guid? userId, int take = 200);
    Task<StaffActivity> ActivityAsync(Guid userId, DateTime fromUtc, DateTime toUtc);
    Task LogSwitchAsync(SessionUser from, SessionUser to);
}
