/*
 * Builds per-business-day aggregates over a UTC range, reusing cached ReportDays rows for complete
 * past days whose fingerprint still matches the current sale, refund and cancellation counts.
 * Partial days at either edge, and the current day, are computed by RawAsync. Middle days come
 * from the cache or are rebuilt in contiguous runs and written back to the cache. Fold merges
 * every partial result into one dictionary, and the single SaveChangesAsync at the end persists
 * all rebuilt rows through the shared context.
 */
using System.Text.Json;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;

namespace CalleLix.Infrastructure.Reporting;

public static partial class DailySummary
{
    /// <summary>
    /// The version is embedded in every fingerprint string, so changing it makes each cached row
    /// mismatch and get rebuilt.
    /// </summary>
    private const int Version = 2;
    private static string Key(DateTime day) => day.ToString("yyyy-MM-dd");

    /// <summary>
    /// Relabels the stored value as UTC whatever its Kind, then converts it to the machine's local
    /// time before it is mapped to a business day.
    /// </summary>
    private static DateTime Local(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

    private static DateTime DayOf(DateTime utc, int h) => BusinessDay.Of(Local(utc), h);

    private static DateTime StartUtc(DateTime day, int h) => BusinessDay.Window(day, day, h).FromUtc;

    public static async Task<Dictionary<DateTime, DayAgg>> LoadAsync(
        PosDbContext db, DateTime fromUtc, DateTime toUtc, int dayStartHour, bool products = false)
    {
        var h = BusinessDay.Clamp(dayStartHour);
        var result = new Dictionary<DateTime, DayAgg>();
        void Fold(Dictionary<DateTime, DayAgg> part)
        {
            foreach (var (d, agg) in part)
            {
                if (result.TryGetValue(d, out var have)) have.Add(agg);
                else result[d] = agg;
            }
        }
        // An empty or reversed range returns an empty dictionary without querying.
        if (toUtc <= fromUtc) return result;

        // cFrom becomes the first business day starting at or after fromUtc. If fromUtc falls
        // mid-day, that day is partial and cFrom moves to the next day.
        var cFrom = DayOf(fromUtc, h);
        if (StartUtc(cFrom, h) < fromUtc) cFrom = cFrom.AddDays(1);
        // cTo is the last day that ends by toUtc, capped at yesterday so the still-changing
        // current day is never cached.
        var cTo = DayOf(toUtc, h).AddDays(-1);
        var yesterday = BusinessDay.Of(DateTime.Now, h).AddDays(-1);
        if (cTo > yesterday) cTo = yesterday;

        // When no complete day fits in the range, the whole range is computed raw.
        if (cFrom > cTo)
        {

            Fold(await RawAsync(db, fromUtc, toUtc, h));
            return result;
        }

        var mFrom = StartUtc(cFrom, h);
        var mTo = StartUtc(cTo.AddDays(1), h);

        // Edge slices outside the cached window are computed raw and merged by Fold, which adds
        // into any aggregate already present for that day.
        if (fromUtc < mFrom) Fold(await RawAsync(db, fromUtc, mFrom, h));
        if (mTo < toUtc)   Fold(await RawAsync(db, mTo, toUtc, h));

        // Each day's tuple holds the sale count, cancelled-status count, the sum of ReceiptSeq*4
        // plus the status value, the refund count and the cancellation count. Days with no
        // activity get no entry.
        var fp = new Dictionary<DateTime, (int S, int V, long F, int R, int C)>();
        var sales = await db.Sales.AsNoTracking()
            .Where(s => s.CreatedAt >= mFrom && s.CreatedAt < mTo)
            .Select(s => new { s.CreatedAt, s.Status, s.ReceiptSeq })
            .ToListAsync();
        foreach (var s in sales)
        {
            var d = DayOf(s.CreatedAt, h);
            var c = fp.GetValueOrDefault(d);
            fp[d] = (c.S + 1, c.V + (s.Status == SaleStatus.Cancelled ? 1 : 0),
                     c.F + s.ReceiptSeq * 4L + (int)s.Status, c.R, c.C);
        }
        var refunds = await db.Refunds.AsNoTracking()
            .Where(r => r.CreatedAt >= mFrom && r.CreatedAt < mTo)
            .Select(r => r.CreatedAt).ToListAsync();
        foreach (var t in refunds)
        {
            var d = DayOf(t, h);
            var c = fp.GetValueOrDefault(d);
            fp[d] = (c.S, c.V, c.F, c.R + 1, c.C);
        }
        var cancelled = await db.Sales.AsNoTracking()
            .Where(s => s.CancelledAt >= mFrom && s.CancelledAt < mTo && s.CancelledByUserId != null)
            .Select(s => s.CancelledAt!.Value).ToListAsync();
        foreach (var t in cancelled)
        {
            var d = DayOf(t, h);
            var c = fp.GetValueOrDefault(d);
            fp[d] = (c.S, c.V, c.F, c.R, c.C + 1);
        }
        string Fp(DateTime d) { var (s, v, f, r, c) = fp.GetValueOrDefault(d); return $"{Version}|{s}|{v}|{f}|{r}|{c}"; }

        var kFrom = Key(cFrom);
        var kTo = Key(cTo);
        var existing = await db.ReportDays.AsNoTracking()
            .Where(r => r.DayStartHour == h && string.Compare(r.Day, kFrom) >= 0 && string.Compare(r.Day, kTo) <= 0)
            .Select(r => new { r.Day, r.Fingerprint, r.Json, ProductsJson = products ? r.ProductsJson : null, HasProducts = r.ProductsJson != null })
            .ToDictionaryAsync(r => r.Day);
        var misses = new List<DateTime>();
        for (var d = cFrom; d <= cTo; d = d.AddDays(1))
        {
            // A day with no sales, refunds or cancellations is left out of the result entirely.
            if (!fp.ContainsKey(d)) continue;
            // A row without ProductsJson counts as a miss even if its fingerprint matches, so
            // product data is always available from the cache.
            if (existing.TryGetValue(Key(d), out var row) && row.Fingerprint == Fp(d) && row.HasProducts)
            {
                var cached = JsonSerializer.Deserialize<DayAgg>(row.Json, J)!;

                if (products) cached.Products = JsonSerializer.Deserialize<Dictionary<Guid, ProdAgg>>(row.ProductsJson!, J);
                result[d] = cached;
            }
            else misses.Add(d);
        }

        if (misses.Count > 0)
        {

            var raw = new Dictionary<DateTime, DayAgg>();
            // Consecutive missed days are grouped into runs with one RawAsync call each. For
            // example, misses on days 3, 4, 5 and 8 give two queries.
            for (var i = 0; i < misses.Count;)
            {
                int j = i;
                while (j + 1 < misses.Count && misses[j + 1] == misses[j].AddDays(1)) j++;
                (await RawAsync(db, StartUtc(misses[i], h), StartUtc(misses[j].AddDays(1), h), h))
                    .ToList().ForEach(kv => raw[kv.Key] = kv.Value);
                i = j + 1;
            }

            foreach (var d in misses)
            {
                // A missed day absent from the raw output is still cached, as an empty DayAgg.
                var agg = raw.GetValueOrDefault(d) ?? new DayAgg();
                result[d] = agg;

                var json = JsonSerializer.Serialize(agg, J);
                var productsJson = JsonSerializer.Serialize(agg.Products, J);
                // The row is queried with tracking so the property changes below are saved.
                var row = await db.ReportDays.FirstOrDefaultAsync(r => r.Day == Key(d) && r.DayStartHour == h);
                if (row is null)
                    db.ReportDays.Add(new ReportDay
                        { Day = Key(d), DayStartHour = h, Fingerprint = Fp(d), Json = json,
                          ProductsJson = productsJson, BuiltAt = DateTime.UtcNow });
                else
                {
                    row.Fingerprint = Fp(d); row.Json = json; row.ProductsJson = productsJson; row.BuiltAt = DateTime.UtcNow;
                }
            }

            // A DbUpdateException is swallowed and the tracker cleared. The computed result is
            // still returned, and the cache rows are rebuilt on a later call.
            try { await db.SaveChangesAsync(); }
            catch (DbUpdateException) { db.ChangeTracker.Clear(); }
        }

        return result;
    }

    private static readonly JsonSerializerOptions J = new JsonSerializerOptions();
}
