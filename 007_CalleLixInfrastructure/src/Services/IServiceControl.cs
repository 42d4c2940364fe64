namespace CalleLix.Infrastructure.Services;

/// Servisi denetler: var mı, çalışıyor mu, durdur/başlat.
public interface IServiceControl
{
    bool Exists { get; }
    bool IsRunning { get; }
    /// <summary>
    /// Stop and start each take their own timeout and report the outcome as bool.
    /// </summary>
    Task<bool> StopAsync(TimeSpan timeout);
    Task<bool> StartAsync(TimeSpan timeout);
}
