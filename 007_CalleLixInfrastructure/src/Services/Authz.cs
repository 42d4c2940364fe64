/*
 * Gatekeeps service operations: an active user whose effective permissions contain the requested
 * one passes, and anyone else gets a PosException naming the operation.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>Servis katmani için kullanıcı yetki kontrolü (DLL atlamaya karşı).</summary>
public static class Authz
{
    public static async Task RequireAsync(PosDbContext db, Guid? userId, Permission perm, string what)
    {
        if (userId is not Guid id) return;                       // kullanıcı bağlamı yoksa (sistem)
        var u = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        // A user row that is missing or deactivated is refused in the same way as one lacking the
        // permission.
        if (u is null || !u.IsActive ||
            !Permissions.Effective(u.Role, u.PermissionsCsv).Contains(perm))
            throw new PosException(what + " yetkiniz yok.");
    }
}
