using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>User yang sedang login di sesi aktif.</summary>
public sealed record SessionUser(
    Guid Id,
    string Username,
    string DisplayName,
    Role Role,
    IReadOnlySet<Permission>? Granted = null)
{
    /// <summary>
    /// Gerbang izin sesi. <see cref="Role.Owner"/> selalu mendapat <b>semua</b> izin
    /// (tak terkurangkan); peran lain mengikuti <see cref="Granted"/>, atau
    /// <see cref="Permissions.Defaults"/> bila null.
    /// </summary>
    public bool Can(Permission p) => Role is Role.Owner
        || (Granted ?? Permissions.Defaults(Role)).Contains(p);
}
