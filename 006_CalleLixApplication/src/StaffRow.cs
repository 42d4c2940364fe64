/*
 * Immutable record carrying one staff account's identity, role, status flags, timestamps and
 * permission set.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public sealed record StaffRow(
    Guid Id,
    string Username,
    string DisplayName,
    Role Role,
    bool IsActive,
    bool HasPin,
    DateTime CreatedAt,
    DateTime? LastLoginAt,
    IReadOnlySet<Permission> Permissions,
    bool CustomPermissions);
