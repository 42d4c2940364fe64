// MerkezTerminalService: TerminalService'i sarar; kasa bağlantısı kaldırılırken
// terminal anahtarını da (TerminalKeyStore) siler ve denetim kaydı yazar.
using CalleLix.Infrastructure.Services;
using CalleLix.Application;
using Microsoft.EntityFrameworkCore;
using CalleLix.Domain;

namespace CalleLix.Server;
/// <summary>
/// Wraps an inner terminal service, passing its ensure, list, rename and activation calls through
/// unchanged and adding a revoke step. Revoke checks permission and rejects the current terminal,
/// deactivates the target through the inner service, removes its key from the key store, then
/// writes an audit entry through a new database context.
/// </summary>
public sealed class MerkezTerminalService( TerminalService inner,
    TerminalKeyStore keys,
    IDbContextFactory<CalleLix.Infrastructure.Persistence.PosDbContext> f) : ITerminalService
{
    public Task<TerminalInfo> EnsureAsync(string deviceId, string machineName)
        => inner.EnsureAsync(deviceId, machineName);
    public Task<List<TerminalInfo>> ListAsync() => inner.ListAsync();
    public Task RenameAsync(Guid id, string name, SessionUser by) => inner.RenameAsync(id, name, by);
    public Task SetActiveAsync(Guid id, bool active, SessionUser by) => inner.SetActiveAsync(id, active, by);

    /// <summary>Bir kasanın bağlantısını kaldırır: kayıt pasif yapılır ve anahtarı
    /// silinir — bkz. <see cref="TerminalKeyStore.Remove"/>.
    /// Şu an kullanılan kasanın bağlantısı kaldırılamaz.</summary>
    public async Task RevokeAsync(Guid id, SessionUser by)
    {
        if (!by.Can(Permission.DeviceSettings))
            throw new PosException("Kasa ayarlarını değiştirme yetkiniz yok.");
        // This check stops a terminal from revoking its own connection.
        if (id == CalleLix.Infrastructure.Persistence.TerminalScope.Current)
            throw new PosException("Şu an kullandığınız kasanın bağlantısı kaldırılamaz; başka bir kasadan yapın.");

        var bilgi = (await inner.ListAsync()).FirstOrDefault(x => x.Id == id)
                    ?? throw new PosException("Kasa bulunamadı.");

        // Deactivation is skipped for an already inactive terminal, so a repeated revoke still
        // removes any key and logs.
        if (bilgi.IsActive)
            await inner.SetActiveAsync(id, false, by);
        // Remove returns false when no key entry existed; that only adds a suffix to the audit
        // detail.
        var anahtarSilindi = keys.Remove(id);
        await using var db = f.CreateDbContext();
        db.AuditLogs.Add(new AuditLog {
            UserId = by.Id, Action = "Kasa bağlantısı kaldırıldı",
            Detail = bilgi.Name + (anahtarSilindi ? "" : " (anahtarı yoktu)") });
        // The audit entry is saved last, so if it fails, the deactivation and key removal have
        // already happened.
        await db.SaveChangesAsync();
    }
}
