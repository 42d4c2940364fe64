using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>UTC tutan entity'leri ekrana yerel saatle ver (System.Text.Json "Z" yazar).</summary>
internal static class Time
{
    /// <summary>
    /// Forcing Utc kind makes the conversion always happen; a value already marked Local would
    /// otherwise come back unchanged.
    /// </summary>
    public static DateTime Local(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
}

internal static class Guard
{
    /// <summary>
    /// İşlem başına YENİDEN doğrulama — eski oturumda kalan istemci eski yetkiyle iş yapamasın.
    /// Kullanıcı kaydı varsa, aktifse ve şu anki yetkisi bu işlem için yetiyorsa geçer.
    /// userId hiç verilmediyse (testler/iç çağrı) engeli atla — eski davranış.
    /// </summary>
    public static async Task RequireAsync(PosDbContext db, Guid? userId, Permission permission, string message)
    {
        // A null userId skips every check, so callers must pass the user for the permission to be
        // enforced.
        if (userId is not Guid id) return;
        // Read fresh on each call, so a role change or deactivation applies to the very next
        // operation.
        var u = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (u == null || !u.IsActive) throw new PosException("Kullanıcı bulunamadı veya pasif. Yeniden giriş yapın.");
        if (!Permissions.Effective(u.Role, u.PermissionsCsv).Contains(permission)) throw new PosException(message);
    }
}

/// <summary>Kasa/vardiya seçimi — ayar + kullanıcı.</summary>
internal static class ShiftHelper
{
    public static async Task<bool> SharedAsync(PosDbContext db)
    {
        // A missing row gives null and any text other than exactly "True" (case-sensitive) counts
        // as off, so per-user shifts are the default.
        return await db.Settings.AsNoTracking().Where(x => x.Key == "SharedShift").Select(x => x.Value)
                .FirstOrDefaultAsync() == bool.TrueString;
    }

    /// <summary>Hangi kullanıcının vardiyası sayılsın? Ortak kasada kasaya, yoksa kişiye.</summary>
    public static async Task<Guid?> FindOpenAsync(PosDbContext db, Guid userId)
    {
        // En eski açık vardiya öncelikli — böylece tüm çağıranlar aynı vardiyayı bulur.
        var q = db.Shifts.Where(s => s.ClosedAt == null);
        if (await SharedAsync(db))
        {
            var tid = TerminalScope.Current;   // ortak vardiya bile kasa başına
            q = q.Where(s => s.TerminalId == tid);
        }
        else q = q.Where(s => s.UserId == userId);
        return await q.OrderBy(s => s.OpenedAt).Select(s => (Guid?)s.Id).FirstOrDefaultAsync();
    }

    public static async Task<Guid> GetOrOpenAsync(PosDbContext db, Guid userId)
    {
        var open = await FindOpenAsync(db, userId);
        if (open is Guid id) return id;
        // The shift is only added to the context and its id returned before saving; the caller
        // must save this same context or the shift is lost.
        var shift = new Shift { UserId = userId, AutoOpened = true };
        db.Shifts.Add(shift);
        return shift.Id;
    }
}
