/*
 * Makes, lists, verifies and restores copies of the SQLite database file. Each copy is taken with
 * SQLite's online backup into a .tmp file, checked with an integrity check and row counts,
 * renamed, hashed with SHA-256 and given a JSON manifest beside it, after which older copies are
 * pruned. Verification and restore accept only callelix-*.db files placed directly in the backup
 * folder, and trust a copy only if its manifest exists and its hash still matches. One semaphore
 * serializes creating and restoring within this instance.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>Güvenli yedek (SQLite Online Backup API), manifest, doğrulama ve geri yükleme.</summary>
public sealed class BackupService : IBackupService
{
    private readonly IDbContextFactory<PosDbContext> factory;
    private readonly ISettingsService settings;
    /// <summary>
    /// Path of the live database. Copies are read from it, restores are written over it, and each
    /// manifest records it as the source.
    /// </summary>
    private string dbPath;
    private string defaultBackupDir;
    /// <summary>
    /// Allows one holder at a time. SemaphoreSlim is not re-entrant, so code that already holds it
    /// must call CreateCoreAsync rather than CreateAsync, or it would wait on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private const string OutsideBackupDir = "Yalnızca yedek klasöründeki CalleLix yedekleri doğrulanabilir ve geri yüklenebilir. Dışarıdan bir yedeği önce yedek klasörüne kopyalayın.";

    public BackupService(IDbContextFactory<PosDbContext> f, ISettingsService settings, string dbPath, string defaultBackupDir)
    {
        factory = f;
        this.settings = settings;
        this.dbPath = dbPath;
        this.defaultBackupDir = defaultBackupDir;
    }

    /// <summary>
    /// The folder is read from settings on every call, so a changed BackupDir setting takes effect
    /// at once. A blank or whitespace setting falls back to the constructor's default.
    /// </summary>
    private async Task<string> DirAsync()
    {
        var s = await settings.GetAsync();
        return string.IsNullOrWhiteSpace(s.BackupDir) ? defaultBackupDir : s.BackupDir;
    }

    /// <summary>
    /// Gives a synchronous view of the folder by running DirAsync on the thread pool and blocking
    /// until it finishes.
    /// </summary>
    public string BackupDir => Task.Run(DirAsync).GetAwaiter().GetResult();

    public async Task<BackupInfo> CreateAsync(string reason, SessionUser? by = null)
    {
        // The permission check and the audit entry apply only when a user is passed. Automatic
        // runs pass null and skip both.
        if (by is not null && !by.Can(Permission.Backup))
            throw new PosException("Yedek alma yetkiniz yok.");

        await _gate.WaitAsync();
        try
        {
            var info = await CreateCoreAsync(reason);
            if (by is not null)
            {
                await using var db = factory.CreateDbContext();
                db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Yedek alındı", Detail = $"{info.FileName} · {info.Sales} satış, {info.Products} ürün" });
                await db.SaveChangesAsync();
            }
            return info;
        }
        finally { _gate.Release(); }
    }

    private async Task<BackupInfo> CreateCoreAsync(string reason)
    {
        var cfg = await settings.GetAsync();
        var dir = await DirAsync();
        Directory.CreateDirectory(dir);
        // The time is local and includes milliseconds, so two backups taken in the same second
        // still get distinct names.
        var name = $"callelix-{DateTime.Now:yyyyMMdd-HHmmss-fff}.db";
        var final = Path.Combine(dir, name);
        // The copy is written and checked under a .tmp name, which neither the callelix-*.db
        // listing nor IsBackupFile matches. A failed copy is therefore never listed, pruned or
        // restored.
        var tmp = final + ".tmp";

        // 1) Online Backup — tabloyu kilitlemeden tutarlı kopya
        await Task.Run(() =>
        {
            using var src = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False");
            using var dst = new SqliteConnection("Data Source=" + tmp + ";Pooling=False");
            src.Open(); dst.Open();
            src.BackupDatabase(dst);
            using var cmd = dst.CreateCommand();
            // Switching the copy to DELETE journaling keeps it a single self-contained file, not a
            // WAL-mode database that expects -wal and -shm files beside it.
            cmd.CommandText = "PRAGMA journal_mode=DELETE;";
            cmd.ExecuteNonQuery();
        });
        SqliteConnection.ClearAllPools();      // dosya kilidi bırakılır

        // 2) Bütünlük + içerik sayıları (geçici kopyada)
        var (ok, sales, products, err) = Inspect(tmp);
        // On a failed check the temporary file is removed and nothing is renamed, so the folder
        // gains no new callelix-*.db entry.
        if (!ok) { File.Delete(tmp); throw new PosException("Yedek doğrulanamadı: " + err); }

        File.Move(tmp, final);
        // The hash is taken after the rename and before the manifest is written. VerifyAsync later
        // compares the file against exactly these bytes.
        var sha = Sha(final);

        // 3) Manifest
        var m = new Manifest(DateTime.UtcNow, sha, sales, products, cfg.IsDemoData, reason,
            AppVersion.Of(typeof(BackupService).Assembly), dbPath);
        await File.WriteAllTextAsync(final + ".json", JsonSerializer.Serialize(m, J));

        // Pruning runs after the new manifest exists, so the new copy counts toward the keep
        // limit.
        Prune(dir, cfg.BackupKeep);
        return new BackupInfo(final, m.CreatedAt, new FileInfo(final).Length, true, sha, sales, products, m.IsDemo, reason, null);
    }

    private static (bool ok, int sales, int products, string? error) Inspect(string path)
    {
        try
        {
            // Read-only mode keeps the check from changing the file, so a verified copy's SHA-256
            // stays valid.
            using var c = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False");
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "PRAGMA integrity_check;";
            // ExecuteScalar returns only the first row. A damaged file therefore reports just its
            // first integrity message.
            var r = cmd.ExecuteScalar() as string;
            if (r != "ok") return (false, 0, 0, "bütünlük kontrolü: " + r);
            // A file that lacks the Sales or Products table throws here. The catch turns that into
            // a failed result carrying the message.
            cmd.CommandText = "SELECT COUNT(*) FROM Sales;";
            var sales = Convert.ToInt32(cmd.ExecuteScalar());
            cmd.CommandText = "SELECT COUNT(*) FROM Products;";
            var products = Convert.ToInt32(cmd.ExecuteScalar());
            return (true, sales, products, null);
        }
        catch (Exception e) { return (false, 0, 0, e.Message); }
        finally { SqliteConnection.ClearAllPools(); }
    }

    private static string Sha(string path)
    {
        using var fs = File.OpenRead(path);
        // Produces uppercase hex, and VerifyAsync compares it case-insensitively.
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    private void Prune(string dir, int keep)
    {
        // A keep value of zero or less turns pruning off.
        if (keep <= 0) return;
        // Only copies with a readable manifest are counted, and safety copies made by RestoreAsync
        // are excluded by their reason prefix, so neither kind is ever deleted here. For example,
        // with keep = 3 and five eligible copies, the two oldest by manifest time are deleted.
        // Delete failures are ignored.
        var items = Directory.GetFiles(dir, "callelix-*.db")
            .Select(p => new { p, m = ReadManifest(p) }).Where(x => x.m is not null && !x.m!.Reason.StartsWith("Geri yükleme öncesi", StringComparison.Ordinal))
            .OrderByDescending(x => x.m!.CreatedAt).Skip(keep).ToList();
        foreach (var x in items)
        {
            try { File.Delete(x.p); File.Delete(x.p + ".json"); } catch { }
        }
    }

    /// <summary>
    /// Returns null when the manifest is missing or cannot be parsed, so callers treat a damaged
    /// manifest the same as no manifest.
    /// </summary>
    private static Manifest? ReadManifest(string db)
    {
        try
        {
            return File.Exists(db + ".json") ? JsonSerializer.Deserialize<Manifest>(File.ReadAllText(db + ".json")) : null;
        }
        catch { return null; }
    }

    public async Task<List<BackupInfo>> ListAsync()
    {
        var dir = await DirAsync();
        if (!Directory.Exists(dir)) return [];
        // Listing reads manifests but does not hash or open the files, so every entry has Verified
        // false. Without a manifest, the file's creation time stands in for CreatedAt and Error is
        // set. The list is sorted newest first.
        return Directory.GetFiles(dir, "callelix-*.db")
            .Select(p => { var m = ReadManifest(p); return new BackupInfo(p, m?.CreatedAt ?? File.GetCreationTimeUtc(p), new FileInfo(p).Length, false, m?.Sha256, m?.Sales ?? 0, m?.Products ?? 0, m?.IsDemo ?? false, m?.Reason ?? "(manifest yok)", m is null ? "Manifest yok" : null); })
            .OrderByDescending(b => b.CreatedAt).ToList();
    }

    private static bool IsBackupFile(string path, string backupDir)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            // Trailing separators are trimmed so a setting such as "dir/" compares equal to what
            // GetDirectoryName returns. Files in subfolders and .tmp names fail the checks below.
            var dir = Path.GetFullPath(backupDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(Path.GetDirectoryName(fullPath), dir, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(fullPath).StartsWith("callelix-", StringComparison.OrdinalIgnoreCase)
                && fullPath.EndsWith(".db", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Checks run in order: location, existence, manifest, hash, then integrity and counts. Each
    /// step returns a result with an Error message instead of throwing. A hash mismatch reports the
    /// newly computed hash.
    /// </summary>
    public Task<BackupInfo> VerifyAsync(string path) => Task.Run(async () =>
    {
        if (!IsBackupFile(path, await DirAsync()))
            return new BackupInfo(path, DateTime.MinValue, 0, false, null, 0, 0, false, "", OutsideBackupDir);
        var m = ReadManifest(path);
        if (!File.Exists(path))
            return new BackupInfo(path, DateTime.MinValue, 0, false, null, 0, 0, false, "", "Dosya bulunamadı.");
        if (m is null) // externally copied or damaged backups are not verifiable
            return new BackupInfo(path, File.GetCreationTimeUtc(path), new FileInfo(path).Length, false, null, 0, 0, false, "", "Manifest yok; yedek doğrulanamaz.");

        var sha = Sha(path);
        if (!string.Equals(sha, m.Sha256, StringComparison.OrdinalIgnoreCase))
            return new BackupInfo(path, m.CreatedAt, new FileInfo(path).Length, false, sha, m.Sales, m.Products, m.IsDemo, m.Reason, "Dosya yedek alındıktan sonra değişmiş veya bozulmuş (SHA-256 uyuşmuyor).");

        var (ok, s, p, err) = Inspect(path);
        return new BackupInfo(path, m.CreatedAt, new FileInfo(path).Length, ok, sha, s, p, m.IsDemo, m.Reason, ok ? null : err);
    });

    public async Task<BackupInfo> RestoreAsync(string path, SessionUser by)
    {
        // Only the Owner role may restore, and a user is required here, unlike in CreateAsync.
        if (by.Role != Role.Owner)
            throw new PosException("Geri yükleme yalnızca işletme sahibi/yönetici tarafından yapılabilir.");
        if (!IsBackupFile(path, await DirAsync()))
            throw new PosException(OutsideBackupDir);

        var v = await VerifyAsync(path);
        if (!v.Verified) throw new PosException("Yedek geri yüklenemez: " + v.Error);

        // Gerçek işletme ↔ demo verisini karıştırma
        var cfg = await settings.GetAsync();
        // A demo copy may be restored only onto a demo setup, and a real copy only onto a real
        // one.
        if (v.IsDemo != cfg.IsDemoData)
            throw new PosException(v.IsDemo
                ? "Bu bir DEMO verisi yedeği; gerçek işletme verisine geri yüklenemez."
                : "Gerçek işletme yedeği demo kurulumuna geri yüklenemez.");

        await _gate.WaitAsync();
        try
        {
            // Mevcut dosyanın güvenlik yedeği
            var safety = await CreateCoreAsync("Geri yükleme öncesi otomatik güvenlik yedeği");

            await Task.Run(() =>
            {
                SqliteConnection.ClearAllPools();
                using var src = new SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False");
                using var dst = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False");
                src.Open(); dst.Open();
                // The online backup writes the chosen copy over the live database file.
                src.BackupDatabase(dst);
            });
            SqliteConnection.ClearAllPools();
            PosDbContextFactory.Initialize(dbPath);   // saklanan PRAGMA/schema boyunca tekrar uygula

            await using var db = factory.CreateDbContext();
            db.AuditLogs.Add(new AuditLog { UserId = null, Action = "Yedekten geri yükleme", Detail = $"{Path.GetFileName(path)} ({by.DisplayName}); güvenlik yedeği: {safety.FileName}" });
            await db.SaveChangesAsync();
            // The result describes the safety copy, not the restored file.
            return safety;
        }
        finally { _gate.Release(); }
    }

    public async Task<BackupInfo?> RunAutoIfDueAsync()
    {
        var cfg = await settings.GetAsync();
        if (cfg.AutoBackupHours <= 0) return null;
        // Entries without a manifest are skipped. Safety copies still count, so a recent restore
        // postpones the next automatic backup.
        var latest = (await ListAsync()).FirstOrDefault(b => b.Error is null);
        // For example, with AutoBackupHours = 24, a copy made 10 hours ago returns null, while one
        // made 30 hours ago starts a new backup.
        if (latest is not null && DateTime.UtcNow - latest.CreatedAt < TimeSpan.FromHours(cfg.AutoBackupHours))
            return null;
        return await CreateAsync("Otomatik");
    }

    private static readonly JsonSerializerOptions J = new() { WriteIndented = true };
    /// <summary>
    /// Source holds the live database path. ReadManifest deserializes this same record with default
    /// options, so its property names must stay in step with what was written.
    /// </summary>
    private sealed record Manifest(DateTime CreatedAt, string Sha256, int Sales, int Products, bool IsDemo, string Reason, string AppVersion, string Source);
}
