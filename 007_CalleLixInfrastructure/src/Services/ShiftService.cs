/*
 * Gets or opens the given user's shift through ShiftHelper on a fresh context. It then saves, so a
 * newly opened shift is persisted before its id is returned.
 */
using CalleLix.Infrastructure.Persistence;
using CalleLix.Application;
using CalleLix.Domain;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>Vardiya yönetimi (IShiftService) — ortak <see cref="ShiftHelper"/> üzerinden.</summary>
public sealed class ShiftService(IDbContextFactory<PosDbContext> factory) : IShiftService
{
    public async Task<Guid> GetOrOpenAsync(Guid userId)
    {
        await using var db = factory.CreateDbContext();
        var id = await ShiftHelper.GetOrOpenAsync(db, userId);
        await db.SaveChangesAsync();
        return id;
    }
}
