/*
 * Registers and manages point-of-sale terminals through an EF Core context factory, and each
 * method creates and disposes its own context. EnsureAsync looks a terminal up by device id and
 * either creates it inside a transaction or refreshes its last-seen data. ListAsync combines
 * terminals with open shifts and user display names. RenameAsync and SetActiveAsync check the
 * DeviceSettings permission and save an audit entry together with the change, while RevokeAsync
 * always throws.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

public sealed class TerminalService : ITerminalService
{
    /// <summary>
    /// Because each call creates its own context, no tracked entities are shared between calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _f;
    public TerminalService(IDbContextFactory<PosDbContext> f) { _f = f; }

    public async Task<TerminalInfo> EnsureAsync(string deviceId, string machineName)
    {
        await using var db = _f.CreateDbContext();
        var t = await db.Terminals.FirstOrDefaultAsync(x => x.DeviceId == deviceId);
        if (t == null)
        {
            // The insert, the back-fill and the audit entry share this transaction, so if any step
            // throws, disposing the uncommitted transaction rolls all of them back.
            await using var tx = await db.Database.BeginTransactionAsync();
            bool first = !await db.Terminals.AnyAsync();
            // The name comes from the current row count; for example, with two existing terminals
            // the new one is named "Kasa 3".
            int n = await db.Terminals.CountAsync() + 1;
            t = new Terminal { Name = $"Kasa {n}", DeviceId = deviceId, MachineName = machineName,
                LastSeenAt = DateTime.UtcNow };
            db.Terminals.Add(t);
            // This first save writes the terminal row before the bulk updates below attach other
            // records to its id.
            await db.SaveChangesAsync();
            if (first)
            {
                // İlk kasa tanımlanırken sahipsiz kalan (eski tek-kasa veri tabanından
                // kalma) kayıtları bu kasaya bağla.
                Guid? id = t.Id;
                // ExecuteUpdateAsync runs straight in the database inside the open transaction,
                // bypassing the change tracker, and only touches rows whose TerminalId is still
                // null.
                await db.Shifts.Where(x => x.TerminalId == null).ExecuteUpdateAsync(s => s.SetProperty(x => x.TerminalId, id));
                await db.Sales.Where(x => x.TerminalId == null).ExecuteUpdateAsync(s => s.SetProperty(x => x.TerminalId, id));
                await db.CashMovements.Where(x => x.TerminalId == null).ExecuteUpdateAsync(s => s.SetProperty(x => x.TerminalId, id));
                await db.Refunds.Where(x => x.TerminalId == null).ExecuteUpdateAsync(s => s.SetProperty(x => x.TerminalId, id));
                await db.HeldCarts.Where(x => x.TerminalId == null).ExecuteUpdateAsync(s => s.SetProperty(x => x.TerminalId, id));
                await db.AccountTransactions.Where(x => x.TerminalId == null).ExecuteUpdateAsync(s => s.SetProperty(x => x.TerminalId, id));
                await db.DayCloses.Where(x => x.TerminalId == null).ExecuteUpdateAsync(s => s.SetProperty(x => x.TerminalId, id));
            }
            db.AuditLogs.Add(new AuditLog
            {
                Action = "Kasa tanımlandı",
                Detail = $"{t.Name} · {machineName}"
            });
            // This second save is needed because the audit entry was added after the first save.
            await db.SaveChangesAsync();
            await tx.CommitAsync();
        }
        else
        {
            // For a known device only LastSeenAt and MachineName change, and IsActive is not
            // checked, so an inactive terminal is still returned.
            t.LastSeenAt = DateTime.UtcNow;
            if (t.MachineName != machineName) t.MachineName = machineName;
            await db.SaveChangesAsync();
        }
        // LastSeenAt is returned as raw UTC here, while ListAsync converts it with Time.Local.
        return new TerminalInfo(t.Id, t.Name, t.DeviceId, t.MachineName, t.IsActive,
            t.LastSeenAt, true, null);
    }

    /// <summary>
    /// Kasalar; her kasa için açık vardiyası olan kullanıcılar virgülle ayrılarak listelenir.
    /// </summary>
    public async Task<List<TerminalInfo>> ListAsync()
    {
        await using var db = _f.CreateDbContext();
        var terms = await db.Terminals.AsNoTracking().OrderBy(t => t.CreatedAt).ToListAsync();
        // Open shifts are those with no ClosedAt; they are loaded once and matched to each
        // terminal in memory.
        var open = await db.Shifts.AsNoTracking()
            .Where(s => s.ClosedAt == null).Select(s => new { s.TerminalId, s.UserId }).ToListAsync();
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        // Two open shifts by the same user show one name after Distinct, an unknown user shows
        // "?", and an empty joined string becomes null.
        return terms.Select(t => new TerminalInfo(
            t.Id, t.Name, t.DeviceId, t.MachineName, t.IsActive,
            t.LastSeenAt is { } l ? Time.Local(l) : null,
            t.Id == TerminalScope.Current,
            string.Join(", ", open.Where(o => o.TerminalId == t.Id).Select(o => users.GetValueOrDefault(o.UserId, "?"))
                .Distinct()) is { Length: > 0 } kim ? kim : null)).ToList();
    }

    public async Task RenameAsync(Guid id, string name, SessionUser by)
    {
        if (!by.Can(Permission.DeviceSettings)) throw new PosException("Kasa ayarlarını değiştirme yetkiniz yok.");
        if (string.IsNullOrWhiteSpace(name)) throw new PosException("Kasa adı gerekli.");
        await using var db = _f.CreateDbContext();
        var t = await db.Terminals.FindAsync(id) ?? throw new PosException("Kasa bulunamadı.");
        var clean = name.Trim();
        // The trimmed name is compared only against other terminals, so renaming a terminal to its
        // own current name passes.
        if (await db.Terminals.AnyAsync(x => x.Id != id && x.Name == clean))
            throw new PosException("Bu adla başka bir kasa var.");
        // The audit detail is built before the assignment, so it records the old and new names.
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Kasa adı değişti", Detail = $"{t.Name} → {clean}" });
        t.Name = clean;
        await db.SaveChangesAsync();
    }

    public Task RevokeAsync(Guid id, SessionUser by)
        => throw new PosException("Kasa bağlantısını kaldırma yalnızca çok kasalı kullanımda (merkeze bağlı kasadan) yapılır.");

    public async Task SetActiveAsync(Guid id, bool active, SessionUser by)
    {
        if (!by.Can(Permission.DeviceSettings)) throw new PosException("Kasa ayarlarını değiştirme yetkiniz yok.");
        await using var db = _f.CreateDbContext();
        var t = await db.Terminals.FindAsync(id) ?? throw new PosException("Kasa bulunamadı.");
        // These guards apply only to deactivation; activating skips both the current-terminal and
        // open-shift checks.
        if (!active && id == TerminalScope.Current)
            throw new PosException("Şu an kullandığınız kasa pasife alınamaz.");
        if (!active && await db.Shifts.AnyAsync(s => s.TerminalId == id && s.ClosedAt == null))
            throw new PosException("Bu kasada açık vardiya var; önce vardiya kapatılmalı.");
        t.IsActive = active;
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = active ? "Kasa etkinleştirildi" : "Kasa pasife alındı", Detail = t.Name });
        await db.SaveChangesAsync();
    }
}
