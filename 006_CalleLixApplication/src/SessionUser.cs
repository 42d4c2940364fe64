using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>The user currently logged in to the active session.</summary>
public sealed record SessionUser(
    Guid Id,
    string Username,
    string DisplayName,
    Role Role,
    IReadOnlySet<Permission>? Granted = null)
{
    /// <summary>
    /// Session permission gate. <see cref="Role.Owner"/> always gets <b>all</b> permissions
    /// (cannot be reduced); other roles follow <see cref="Granted"/>, or
    /// <see cref="Permissions.Defaults"/> when it is null.
    /// </summary>
    public bool Can(Permission p) => Role is Role.Owner
        || (Granted ?? Permissions.Defaults(Role)).Contains(p);
}
