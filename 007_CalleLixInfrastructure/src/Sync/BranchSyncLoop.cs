using CalleLix.Application;
using Microsoft.Extensions.Logging;

namespace CalleLix.Infrastructure.Sync;

/// <summary>
/// Arka planda genel merkezle düzenli senkron. Hata döngüyü durdurmaz (nedeni
/// Branch.LastError'da görünür); iptal edilince biter.
/// </summary>
public static class BranchSyncLoop
{
    /// <summary>Başlangıçtan sonra ilk senkrona kadar beklenen süre.</summary>
    public static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(30);

    /// <summary>İki senkron arasındaki süre.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);

    public static Task Start(IBranchService branch, CancellationToken stop, ILogger? log = null)
        => Task.Run(async () =>
        {
            try { await Task.Delay(FirstDelay, stop); }
            catch (OperationCanceledException) { return; }
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var r = await branch.SyncNowAsync();
                    if (r.Error is not null)
                        log?.LogWarning("Genel merkez senkronu: {Error} ({Pending} kayıt bekliyor)", r.Error, r.Pending);
                }
                catch (Exception ex)
                {
                    // Any failure is only logged; the next round tries again.
                    log?.LogWarning(ex, "Genel merkez senkronu başarısız");
                }
                try { await Task.Delay(Interval, stop); }
                catch (OperationCanceledException) { return; }
            }
        });
}
