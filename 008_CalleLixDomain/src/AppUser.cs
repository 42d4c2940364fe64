/*
 * Persisted staff account holding username and display name, a Role with per-user permission
 * changes in PermissionsCsv, stored PIN and password hash strings, and lockout and login-tracking
 * fields.
 */
namespace CalleLix.Domain;

/// <summary>Personel / kullanıcı hesabı.</summary>
public class AppUser
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public Role Role { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Role ek/eksik izinler, virgülle ayrılmış.</summary>
    public string? PermissionsCsv { get; set; }
    /// <summary>
    /// PinHash is nullable while PasswordHash defaults to empty, so an account can exist without a
    /// PIN.
    /// </summary>
    public string? PinHash { get; set; }
    public string PasswordHash { get; set; } = "";
    public DateTime? LockedUntil { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public int FailedAttempts { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
