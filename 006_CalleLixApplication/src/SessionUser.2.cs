using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Açık oturumun bellekteki özeti — UI/audit buradan okur.</summary>
public sealed record SessionUser(Guid Id, string Username, string DisplayName, RoleCode Role);
