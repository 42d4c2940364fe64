/*
 * Opens a cash drawer by reading settings, parsing the configured printer name into a target and
 * sending a kick command through the transport. Each attempt that gets past the settings check is
 * written as an audit row. CashDrawerService decides and sends, while DrawerLog writes and reads
 * the rows using a fresh DbContext per call. The reason and any error are stored together in
 * Detail, joined by " — ", and HistoryAsync splits them apart again.
 */
namespace CalleLix.Infrastructure.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalleLix.Application;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Ortak kumanda servisi: ayarlardaki yazıcıya ESC p aç komutunu gönderir.
/// Denemeler audit_logs'ta.
/// </summary>
public sealed class CashDrawerService : ICashDrawerService
{
    private readonly IDrawerLog _log;
    private readonly ISettingsService _settings;
    private readonly IPrinterTransport _transport;

    /// <summary>
    /// Re-exported from DrawerLog so callers use the same action strings that HistoryAsync filters
    /// on.
    /// </summary>
    public const string OkAction = DrawerLog.OkAction;
    public const string FailAction = DrawerLog.FailAction;

    /// <summary>Log soyutlamasıyla (test: sahte log; üretim: EF).</summary>
    public CashDrawerService(IDrawerLog log, ISettingsService settings, IPrinterTransport transport)
    { _log = log; _settings = settings; _transport = transport; }
    /// <summary>
    /// Builds the EF-backed DrawerLog from the context factory.
    /// </summary>
    public CashDrawerService(
        Microsoft.EntityFrameworkCore.IDbContextFactory<Persistence.PosDbContext> f, ISettingsService settings,
        IPrinterTransport transport) : this(new DrawerLog(f), settings, transport) { }

    public async Task<DrawerOpenResult> OpenAsync(string reason, SessionUser by, bool manual, CancellationToken ct = default)
    {
        var s = await _settings.GetAsync();
        // A disabled drawer returns without writing an audit entry. Only attempts that get past
        // this check are logged. A manual open is not held back by the cash-sale setting.
        if (!manual && !s.OpenDrawerOnCash) return new DrawerOpenResult(false, "Çekmece açık olarak işaretli değil (Settings).");
        // A blank printer name is logged as a failed attempt, and nothing is sent.
        if (string.IsNullOrWhiteSpace(s.PrinterName))
            return await LogAsync(by, reason, false, "çekmece yazıcı adresi ayarlı değil");
        try
        {
            // Parse runs inside the try, so a bad printer name is also caught and logged with its
            // exception message. So is a cancellation through ct.
            await _transport.SendAsync(PrinterTarget.Parse(s.PrinterName),
                DrawerCommand.Kick(), ct);
            return await LogAsync(by, reason, true, null);
        }
        catch (Exception ex) { return await LogAsync(by, reason, false, ex.Message); }
    }

    private Task<DrawerOpenResult> LogAsync(SessionUser by, string reason, bool ok, string? error)
        => _log.LogAsync(reason, ok, error, by);

    /// <summary>Son N çekmece olayı (mağaza yönetimi).</summary>
    public Task<List<DrawerEventRow>> HistoryAsync(int take = 50) => _log.HistoryAsync(take);
}
/// <summary>
/// Çekmece olay günlüğü (DB-özel) — ayrı bileşen: CashDrawerService
/// ayar okuma + yazıcı ile test edilebilsin diye.
/// </summary>
public sealed class DrawerLog : IDrawerLog
{
    private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<Persistence.PosDbContext> _f;
    public const string OkAction = "Çekmece açıldı";
    public const string FailAction = "Çekmece açılamadı";

    public DrawerLog(Microsoft.EntityFrameworkCore.IDbContextFactory<Persistence.PosDbContext> f) => _f = f;

    public async Task<DrawerOpenResult> LogAsync(string reason, bool ok, string? error, SessionUser by)
    {
        await using var db = _f.CreateDbContext();
        // For reason " Kasa " with error "timeout", Detail becomes "Kasa — timeout". With a null
        // error it is just "Kasa".
        db.AuditLogs.Add(new CalleLix.Domain.AuditLog
        {
            UserId = by.Id, Action = ok ? OkAction : FailAction,
            Detail = $"{reason.Trim()}{(error is null ? "" : " — " + error)}"
        });
        await db.SaveChangesAsync();
        return new DrawerOpenResult(ok, ok ? "Çekmece açıldı." : $"Çekmece açılamadı: {error}");
    }

    public async Task<List<DrawerEventRow>> HistoryAsync(int take = 50)
    {
        await using var db = _f.CreateDbContext();
        // Maps user ids to display names. A null UserId shows as "sistem", and an id missing from
        // Users shows as "?".
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        var raw = await db.AuditLogs.AsNoTracking()
            .Where(a => a.Action == OkAction || a.Action == FailAction)
            .OrderByDescending(a => a.CreatedAt).Take(take).ToListAsync();
        return raw.Select(a => {
            var d = a.Detail ?? "";
            // Splits at the first " — ". The + 3 skips its three characters (space, dash, space).
            // A reason that itself contains " — " is cut at that point.
            int sep = d.IndexOf(" — ", StringComparison.Ordinal);
            return new DrawerEventRow(Time.Local(a.CreatedAt),
                a.UserId is Guid u ? users.GetValueOrDefault(u, "?") : "sistem",
                sep >= 0 ? d[..sep] : d, a.Action == OkAction,
                sep >= 0 ? d[(sep + 3)..] : null);
        }).ToList();
    }
}
