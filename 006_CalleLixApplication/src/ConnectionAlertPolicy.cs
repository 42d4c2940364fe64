namespace CalleLix.Application;

/// <summary>
/// Connection state transition → sound decision. Single failures are ignored until the
/// failure threshold is reached; a comeback sound is played only if a lost sound was played.
/// At most 3 drops per 15-minute window are announced, with at least 2 minutes between
/// sounds of the same kind.
/// </summary>
public sealed class ConnectionAlertPolicy
{
    /// <summary>
    /// The fourth drop inside one 15-minute window stays silent.
    /// </summary>
    public const int MaxLostPerWindow = 3;
    public static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

    readonly int _failThreshold, _okThreshold;
    readonly Func<DateTime> _now;
    readonly Queue<DateTime> _drops = new();
    int _fails, _oks;
    bool _announced; // whether a lost sound has been played, comeback only if there was
    DateTime _lastLost = DateTime.MinValue;
    DateTime _lastBack = DateTime.MinValue;

    public ConnectionAlertPolicy(Func<DateTime>? clock = null,
        int failThreshold = 2, int okThreshold = 2)
    {
        _failThreshold = failThreshold;
        _okThreshold = okThreshold;
        _now = clock ?? (() => DateTime.UtcNow);
    }

    public bool Connected { get; private set; } = true;
    public int RecentDrops
    {
        get { Prune(_now()); return _drops.Count; }
    }

    void Prune(DateTime now)
    {
        while (_drops.Count > 0 && now - _drops.Peek() > Window) _drops.Dequeue();
    }

    public ConnectionAlert Report(bool ok)
    {
        var now = _now();
        if (ok)
        {
            _fails = 0;
            // Recovery needs okThreshold consecutive successes; any failure resets the count.
            if (Connected || ++_oks < _okThreshold) return ConnectionAlert.None;
            Connected = true;
            _oks = 0;
            // A comeback is only sounded after an announced loss. The flag is cleared even when
            // MinInterval mutes the sound.
            if (!_announced) return ConnectionAlert.None; // beep only if a beep was made
            _announced = false;
            if (now - _lastBack < MinInterval) return ConnectionAlert.None;
            _lastBack = now;
            return ConnectionAlert.Back;
        }

        _oks = 0;
        // With the default threshold of 2, the first failure is ignored and the second marks the
        // connection as lost.
        if (!Connected || ++_fails < _failThreshold) return ConnectionAlert.None;
        Connected = false;
        _fails = 0;
        Prune(now);
        // Every drop is counted before the checks, so muted drops still fill the window.
        _drops.Enqueue(now);
        if (_drops.Count > MaxLostPerWindow || now - _lastLost < MinInterval)
            return ConnectionAlert.None;
        _lastLost = now;
        _announced = true;
        return ConnectionAlert.Lost;
    }
}
