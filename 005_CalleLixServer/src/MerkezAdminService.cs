// MerkezAdminService: merkezin lisansı, kasa hakkı ve eşleştirme kodu; kasadaki
// "Merkez ve lisans" ekranı bunu RPC ile çağırır.
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Server;

public sealed class MerkezAdminService(ILicenseService? license,
    TerminalService terminals,
    TerminalKeyStore keys,
    string dataDir,
    IDbContextFactory<PosDbContext> f) : IMerkezAdminService
{
    /// <summary>Lisans dosyası yeniden okunur, böylece süre ve durum güncel gösterilir.</summary>
    public async Task<MerkezStatus> GetStatusAsync(SessionUser by)
    {
        if (!by.Can(Permission.LicenseSettings) && !by.Can(Permission.DeviceSettings))
            throw new PosException("Merkez yönetimi yetkiniz yok.");
        return await StatusAsync(license is null ? null : await license.RefreshAsync());
    }

    public Task<string> CreateActivationRequestAsync(SessionUser by)
    {
        if (!by.Can(Permission.LicenseSettings)) throw new PosException("Lisans ayarları yetkiniz yok.");
        // The current licence number, if any, goes into the request so a renewal keeps it.
        var l = Service();
        return Task.FromResult(l.CreateActivationRequest(l.Current.LicenseNo, ServerHost.Version));
    }

    public async Task<MerkezStatus> InstallLicenseAsync(string licenseText, SessionUser by)
    {
        if (!by.Can(Permission.LicenseSettings)) throw new PosException("Lisans ayarları yetkiniz yok.");
        // ImportAsync refuses a licence that does not verify or belongs elsewhere, leaving the
        // current one in place; the previous file goes to its history folder.
        var info = await Service().ImportAsync(licenseText);
        await AuditAsync(by, "Merkez lisansı yüklendi", info.LicenseNo);
        return await StatusAsync(info);
    }

    public async Task<string> RenewPairingCodeAsync(SessionUser by)
    {
        if (!by.Can(Permission.DeviceSettings)) throw new PosException("Kasa ayarlarını değiştirme yetkiniz yok.");
        // Only new pairings need the new code; paired registers keep their keys.
        var code = ServerHost.RenewPairingCode(dataDir);
        await AuditAsync(by, "Eşleştirme kodu yenilendi", null);
        return code;
    }

    private ILicenseService Service() => license
        ?? throw new PosException("Bu merkez lisans hizmeti olmadan çalışıyor; lisans işlemleri yapılamaz.");

    private async Task<MerkezStatus> StatusAsync(LicenseInfo? info)
    {
        var rows = (await terminals.ListAsync()).Select(t => new MerkezTerminalRow(
            t.Id, t.Name, t.MachineName ?? "", t.IsActive, keys.HasTerminal(t.Id),
            t.LastSeenAt, t.OpenShiftBy ?? "", t.IsThis)).ToList();
        return new MerkezStatus(info ?? new LicenseInfo(), ServerHost.Version, Environment.MachineName,
            keys.Count, rows, ServerHost.PairingCode(dataDir));
    }

    private async Task AuditAsync(SessionUser by, string action, string? detail)
    {
        await using var db = f.CreateDbContext();
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = action, Detail = detail });
        await db.SaveChangesAsync();
    }
}
