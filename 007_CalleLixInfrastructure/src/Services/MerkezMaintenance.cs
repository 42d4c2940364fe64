using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Merkez'de bakım işlemlerini sırayla yapar (hizmeti durdur → geri yükle →
/// hizmeti yeniden başlat). Yalnızca işletme sahibi geri yükleme yapabilir.
/// Hizmet başta çalışmıyorsa sonunda yeniden başlatılmaz.
/// </summary>
public static class MerkezMaintenance
{
    public sealed record Outcome(RestoreResult Result, bool ServiceWasRunning, bool ServiceRestarted);

    /// <summary>
    /// Son iki dakika içinde görülmüş etkin terminallerin sayısı.
    /// </summary>
    public static async Task<int> ActiveTerminalsAsync(IDbContextFactory<PosDbContext> f, DateTime? nowUtc = null)
    {
        // Inclusive window: at 12:00:00, terminals seen at 11:58:00 or later count.
        var since = (nowUtc ?? DateTime.UtcNow).AddMinutes(-2);
        await using var db = f.CreateDbContext();
        return await db.Terminals.CountAsync(t =>
            t.IsActive && t.LastSeenAt != null && t.LastSeenAt >= since);
    }

    /// <param name="timeout">Hizmeti durdurma/başlatma zaman aşımı. <c>null</c>
    /// ise 60 saniye.</param>
    public static async Task<Outcome> RestoreAsync(IBackupCenter center, IServiceControl svc,
        string file, string key, string pass, SessionUser by, bool otherBusiness,
        IProgress<BackupProgress>? progress, CancellationToken ct,
        TimeSpan? timeout = null)
    {
        // Each stop or start gets this full timeout.
        var t = timeout ?? TimeSpan.FromSeconds(60);
        // Non-owners are refused before the service is touched, so both flags are false.
        if (by.Role != Role.Owner)
            return new(new RestoreResult(false, "Merkez veritabanını yalnızca işletme sahibi geri yükleyebilir.", null, false, false),
                false, false);

        // The service is stopped only if it exists and is running, and only then restarted, so a
        // stopped service is left as found.
        var was = svc.Exists && svc.IsRunning;
        if (was)
        {
            progress?.Report(new BackupProgress(1, "Merkez hizmeti durduruluyor (kasaların bağlantısı kesilecek)"));
            if (!await svc.StopAsync(t))
            {
                // Durdurulamadıysa hizmeti yeniden başlatmayı dene ve geri yüklemeden vazgeç.
                await svc.StartAsync(t);
                // The restarted flag reads IsRunning after the start attempt.
                return new(new RestoreResult(false,
                    "Merkez hizmeti durdurulamadı; verilere dokunulmadı. Kasalarda açık işlem olabilir; tekrar deneyin.", null, false, false),
                    true, svc.IsRunning);
            }
        }
        RestoreResult result;
        try
        {
            // Any exception from the restore, including cancellation, becomes a failed result, so
            // the service restart below still runs.
            result = await center.RestoreAsync(file, key, pass, by, otherBusiness, progress, ct);
        }
        catch (Exception ex)
        {
            result = new RestoreResult(false, "Geri yükleme başarısız: " + ex.Message, null, false, false);
        }
        var restarted = false;
        if (was)
        {
            progress?.Report(new BackupProgress(99, "Merkez hizmeti yeniden başlatılıyor"));
            restarted = await svc.StartAsync(t);
        }
        return new(result, was, restarted);
    }
}
