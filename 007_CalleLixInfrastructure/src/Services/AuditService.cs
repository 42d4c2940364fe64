/*
 * Reads audit log entries for one time window after checking the ViewAudit permission and that the
 * end is not before the start. An optional user filter runs in the database and a free-text filter
 * runs in memory. Results come newest first and are capped at q.Take rows. ReportAsync reuses
 * QueryAsync and turns its rows into a four-column table with a count footer and a subtitle
 * showing the range and the search text.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

// İşlem ve güvenlik kayıtlarını okur (Denetim sayfası). Salt-okunur; tarih aralığı,
// personel ve metne göre süzer.
public sealed class AuditService : IAuditService
{
    /// <summary>
    /// Turkish culture makes the case-insensitive match treat dotted and dotless i the Turkish way.
    /// </summary>
    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    readonly IDbContextFactory<PosDbContext> _db;
    public AuditService(IDbContextFactory<PosDbContext> db) { _db = db; }

    public async Task<List<AuditRow>> QueryAsync(AuditQuery q, SessionUser by)
    {
        if (!by.Can(Permission.ViewAudit)) throw new PosException("İşlem kayıtlarını görme yetkiniz yok.");
        if (q.ToUtc < q.FromUtc) throw new PosException("Bitiş tarihi başlangıçtan önce olamaz.");

        await using var db = _db.CreateDbContext();
        // Every user is loaded into an Id-to-name map so names can be filled in memory; an id
        // missing from the map shows as "?".
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);

        // The range is half-open, so an entry stamped exactly at ToUtc is left out and
        // back-to-back windows never share a row.
        var query = db.AuditLogs.AsNoTracking()
            .Where(a => a.CreatedAt >= q.FromUtc && a.CreatedAt < q.ToUtc);
        if (q.UserId is { } id) query = query.Where(a => a.UserId == id);

        // The whole range is loaded before text filtering and Take, so Take counts rows that
        // survive the text filter; entries without a user are labelled as the system.
        var rows = (await query.OrderByDescending(a => a.CreatedAt).ToListAsync())
            .Select(a => new AuditRow(Time.Local(a.CreatedAt),
                a.UserId is { } u ? users.GetValueOrDefault(u, "?") : "sistem", a.Action, a.Detail));

        // Metin filtresi: işlem/ayrıntı/personel alt dize (TR büyük-küçük harf duyarsız);
        // bellekte süzülür.
        if (!string.IsNullOrWhiteSpace(q.Text))
        {
            var needle = q.Text.Trim();
            bool Ear(string? s) => s is not null &&
                Tr.CompareInfo.IndexOf(s, needle, System.Globalization.CompareOptions.IgnoreCase) >= 0;
            rows = rows.Where(r => Ear(r.Action) || Ear(r.Detail) || Ear(r.User));
        }
        // A Take below 1 is raised to 1, so Take 0 still returns up to one row.
        return rows.Take(Math.Max(1, q.Take)).ToList();
    }

    public async Task<ReportTable> ReportAsync(AuditQuery q, SessionUser by)
    {
        var rows = await QueryAsync(q, by);
        // The narrowing hint appears whenever the row count reaches q.Take, including when exactly
        // Take rows exist.
        return new ReportTable("İşlem ve güvenlik kayıtları",
            new[] { "Tarih", "Personel", "İşlem", "Ayrıntı" },
            rows.Select(r => new[] { r.At.ToString("dd.MM.yyyy HH:mm:ss"), r.User, r.Action, r.Detail ?? "" }).ToList(),
            $"{rows.Count} kayıt" + (rows.Count >= q.Take ? $" (ilk {q.Take} kayıt gösteriliyor; aralığı daraltın)" : ""),
            SubTitle: $"{Time.Local(q.FromUtc):dd.MM.yyyy HH:mm} – {Time.Local(q.ToUtc):dd.MM.yyyy HH:mm}"
                      + (string.IsNullOrWhiteSpace(q.Text) ? "" : " · arama: “" + q.Text.Trim() + "”"));
    }
}
