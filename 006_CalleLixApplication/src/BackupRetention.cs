using System.Globalization;

namespace CalleLix.Application;

/// <summary>
/// Retention for successful (OK) automatic backups: Daily × d / Weekly × w / Monthly × m. ExpiryAt
/// governs only Download/Validate; an automatic backup stays valid until it is deleted. This logic
/// deletes only the File (which just leaves a gap; everything else in the database/JSON stays), never
/// the backup record.
/// Keeps the newest backup plus the newest one from each Daily (date), Weekly (ISO week) and Monthly
/// (month) bucket, not every backup × keep*; old ones outside the window are skipped if the bucket has
/// newer ones.
/// </summary>
public static class BackupRetention
{
    /// <summary>okBackups: (Id, At UTC, File) in chronological order (DESC, like ListByStatus); at selects the At field.</summary>
    public static List<T> ToDelete<T>(IReadOnlyList<T> okBackups, Func<T, DateTime> at,
                                      int daily, int weekly, int monthly, DateTime nowLocal)
    {
        // Re-sorting makes First() in each bucket the newest entry, whatever order the caller
        // passed.
        var sorted = okBackups.OrderByDescending(at).ToList();
        var keep = new HashSet<T>();
        // The newest backup is kept even when every count is zero or it lies outside all windows.
        if (sorted.Count > 0) keep.Add(sorted[0]);
        void Pick(Func<DateTime, string> bucket, int n, TimeSpan window)
        {
            if (n <= 0) return;
            // Keys are zero-padded, so descending string order is chronological.
            foreach (var g in sorted.Where(b => nowLocal - at(b).ToLocalTime() <= window)
                        .GroupBy(b => bucket(at(b).ToLocalTime()))
                        .OrderByDescending(g => g.Key).Take(n))
                keep.Add(g.First());
        }
        // E.g. daily=7 gives an 8-day window.
        Pick(d => d.ToString("yyyyMMdd"), daily, TimeSpan.FromDays(Math.Max(daily, 1) + 1));
        Pick(d => ISOWeek.GetYear(d) + "-" + ISOWeek.GetWeekOfYear(d).ToString("00"), weekly, TimeSpan.FromDays(7 * Math.Max(weekly, 1) + 7));
        // E.g. monthly=3 gives a 124-day window.
        Pick(d => d.ToString("yyyyMM"), monthly, TimeSpan.FromDays(31 * Math.Max(monthly, 1) + 31));
        return sorted.Where(b => !keep.Contains(b)).ToList();
    }
}
