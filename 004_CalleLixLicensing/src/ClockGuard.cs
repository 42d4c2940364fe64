namespace CalleLix.Licensing;

/// <summary>
/// Yerel saat geri alınırsa lisans süresini uzatmayı engeller.
/// effectiveNow = now/lastSeen/newestData üçlüsünün en büyüğü.
/// </summary>
public static class ClockGuard
{
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromHours(6);

    public static (DateTimeOffset EffectiveNow, bool Rollback) Evaluate(
        DateTimeOffset now, DateTimeOffset? lastSeen, DateTimeOffset? newestData)
    {
        var candidates = new[] { lastSeen, newestData }.Where(x => x is not null).Select(x => x!.Value);
        var high = candidates.Any() ? candidates.Max() : now;
        // Rollback is flagged only beyond 6 hours: lastSeen 12:00 and now 05:00 gives 7 hours.
        // Even within tolerance the later time is used.
        var rollback = (high - now) > RollbackTolerance;
        return ((high > now ? high : now), rollback);
    }
}
