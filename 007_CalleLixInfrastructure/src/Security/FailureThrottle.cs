/*
 * Counts failed attempts per key, such as an address, in memory, and blocks the key for a while
 * once too many failures fall within one window. Fail counts attempts and sets the block,
 * IsBlocked checks it against the caller's clock, and Success drops the key's entry, including any
 * active block. With the defaults, the 10th failure within 10 minutes blocks the key for 10
 * minutes.
 */
using System.Collections.Concurrent;

namespace CalleLix.Infrastructure.Security;

/// <summary>Process içi hatalı deneme sınırlayıcı: sınırı aşınca anahtar bir süre engellenir.</summary>
public sealed class FailureThrottle
{
    /// <summary>Engelleme durumunda gösterilen metin.</summary>
    public const string BlockedMessage =
        "Çok sayıda hatalı deneme yapıldı; bu adres bir süre engellendi. Birkaç dakika sonra yeniden deneyin.";

    private readonly ConcurrentDictionary<string, Entry> _e = new();
    private readonly int _max;
    private readonly TimeSpan _window;
    private readonly TimeSpan _block;

    public FailureThrottle(int maxFailures = 10, TimeSpan? window = null, TimeSpan? block = null)
    {
        _max = maxFailures;
        _window = window ?? TimeSpan.FromMinutes(10);
        _block = block ?? TimeSpan.FromMinutes(10);
    }

    public bool IsBlocked(string key, DateTime nowUtc) => _e.TryGetValue(key, out var e) && e.BlockedUntil > nowUtc;

    public void Fail(string key, DateTime nowUtc)
    {
        var e = _e.GetOrAdd(key, _ => new Entry { WindowStart = nowUtc });
        // The dictionary only guards the map itself, so the entry is locked while its fields are
        // read and updated together.
        lock (e)
        {
            // Once the window has passed, counting starts again from zero at this failure.
            if (nowUtc - e.WindowStart > _window) { e.WindowStart = nowUtc; e.Count = 0; }
            // Reaching the limit resets the count and the window, so after the block ends the key
            // again needs a full _max failures to be blocked.
            if (++e.Count >= _max) { e.BlockedUntil = nowUtc + _block; e.Count = 0; e.WindowStart = nowUtc; }
        }
    }

    public void Success(string key) => _e.TryRemove(key, out _);

    private sealed class Entry
    {
        public int Count;
        public DateTime WindowStart;
        public DateTime? BlockedUntil;
    }
}
