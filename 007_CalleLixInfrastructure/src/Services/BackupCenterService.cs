/*
 * Creates, checks, previews and restores encrypted portable backups of the SQLite point-of-sale
 * database and its product images, and keeps backup settings and history in a JSON state file.
 * CreateAsync copies the live database into a temp folder with SQLite's online backup API and
 * strips device rows from the copy. It then zips the copy with images and a manifest, encrypts the
 * archive through KposBackupFormat into a .tmp file, reads it back through OpenAndExtractAsync,
 * and only then renames it. RestoreAsync runs the same extraction and checks, applies permission,
 * demo and business-id rules, takes a safety backup through the legacy service, overwrites the
 * live database and copies it back from the safety backup on failure. Create and restore share one
 * semaphore, and the cached state is guarded by a lock and reloaded when the state file's write
 * time changes.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Taşınabilir, şifreli CalleLix yedekleme merkezi (<see cref="IBackupCenter"/>).
/// <para>
/// Yedek gövdesi <see cref="KposBackupFormat"/> ile şifrelenir; anahtar
/// <see cref="RecoveryKey"/> ile üretilir ve bu bilgisayarda DPAPI ile korunur.
/// </para>
/// <para>
/// Akış: SQLite çevrimiçi yedek API'siyle tutarlı kopya → sanitize (Branch.* ayarları
/// ve terminal kayıtları temizlenir) → ZIP (manifest.json + db.sqlite + images/) →
/// <see cref="KposBackupFormat"/> ile Progress akarak şifreleme → .tmp'ye yaz →
/// geri oku + doğrula ("yaz-oku-karşılaştır") → son adda rename — kısmi/bozuk
/// dosya son adda asla görülmez.
/// </para>
/// <para>
/// Geri yükleme: mevcut veri varsa önce <see cref="IBackupService"/> ile güvenlik
/// yedeği alınır, sonra doğrulanmış yedek hedef DB'ye geri yazılır; bir hata olursa
/// güvenlik yedeği geri konur.
/// </para>
/// </summary>
public sealed partial class BackupCenterService : IBackupCenter
{
    /// <summary>
    /// Backup file extension; ScanFolder filters on it and the collision-renaming loop in
    /// CreateAsync re-appends it.
    /// </summary>
    private const string Ext = ".kposbackup";
    /// <summary>
    /// Name of the JSON state file under the data folder; it holds the serialized State (settings
    /// plus history).
    /// </summary>
    private const string StateFile = "yedek-merkezi.json";
    /// <summary>
    /// Name of the file under the data folder that holds the DPAPI-protected recovery key bytes.
    /// </summary>
    private const string KeyFile = "yedek-anahtari.bin";

    /// <summary>Yedeğe alınan veya yedekten açılan tek bir görselin en büyük boyutu (25 MiB).</summary>
    public const long MaxImage = 26214400L;

    /// <summary>Yedek içindeki veritabanı dosyası için üst sınır (4 GiB).</summary>
    public const long MaxDb = 4294967296L;

    /// <summary>Yedekten çözülen toplam içerik için üst sınır (8 GiB).</summary>
    public const long MaxTotal = 8589934592L;

    /// <summary>Tek yedekteki en çok görsel sayısı.</summary>
    public const int MaxEntries = 20000;

    /// <summary>
    /// Context factory for the live database, used for the business id, data presence, migration
    /// list and post-restore updates.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _f;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Older backup engine, used here only to take the safety backup before a restore overwrites
    /// data.
    /// </summary>
    private readonly IBackupService _legacy;
    /// <summary>
    /// _tmpRoot is dataDir\tmp; every create and extract run gets its own GUID-named folder below
    /// it.
    /// </summary>
    private readonly string _dbPath, _dataDir, _imagesDir, _tmpRoot;
    /// <summary>
    /// Clock that supplies every timestamp, UTC by default; callers may pass one in.
    /// </summary>
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Source of candidate backup drives; it defaults to DriveTargets and is read anew on every
    /// Targets() call.
    /// </summary>
    private readonly Func<IReadOnlyList<BackupTarget>> _targets;
    /// <summary>
    /// Guards _stV, _stamp and the key file, so settings, history and key changes do not interleave
    /// across threads.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Count of one, so only one CreateAsync or RestoreAsync runs at a time; automatic backups go
    /// through CreateAsync and wait on it too.
    /// </summary>
    private readonly SemaphoreSlim _op = new(1, 1);
    /// <summary>
    /// Cached state; read it through _st so an on-disk change is picked up, and persist it with
    /// Save after any change.
    /// </summary>
    private State _stV = new();
    /// <summary>
    /// Write time of the state file at the last load or save; _st compares it with the current
    /// write time to decide whether to reload.
    /// </summary>
    private DateTime _stamp = DateTime.MinValue;

    /// <summary>
    /// Default folder for automatic local backups, used when the saved LocalDir is blank.
    /// </summary>
    public string DefaultLocalDir { get; }

    /// <summary>İşaretliyse geri yüklemede bu bilgisayarın terminal kayıtları ve
    /// Branch.* ayarları korunur; yedekteki cihaz kayıtlarının yerine geçer.</summary>
    public bool PreserveDeviceRecords { get; set; }

    /// <summary>
    /// Returns the cached state, or rereads the file first when its write time differs from _stamp,
    /// so edits made by another instance become visible. Mutating callers change the returned
    /// object and then call Save.
    /// </summary>
    private State _st
    {
        get
        {
            lock (_lock)
            {
                var s = Stamp();
                if (s != _stamp)
                {
                    _stV = LoadState();
                    _stamp = s;
                }
                return _stV;
            }
        }
    }
    /// <summary>
    /// Returns the state file's last UTC write time; an IOException yields MinValue.
    /// </summary>
    private DateTime Stamp()
    {
        try
        {
            return File.GetLastWriteTimeUtc(StatePath);
        }
        catch (IOException)
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Builds all paths from dataDir and loads the state once up front, so _stamp starts equal to
    /// the file's current write time.
    /// </summary>
    public BackupCenterService(IDbContextFactory<PosDbContext> f, ISettingsService settings,
        IBackupService legacy, string dbPath, string dataDir, string imagesDir,
        Func<DateTime>? clock = null, Func<IReadOnlyList<BackupTarget>>? targets = null)
    {
        _f = f; _settings = settings; _legacy = legacy;
        _dbPath = dbPath; _dataDir = dataDir; _imagesDir = imagesDir;
        _now = clock ?? (() => DateTime.UtcNow);
        // Working folders for backup creation and extraction go under this tmp folder and are
        // deleted after each run.
        _tmpRoot = Path.Combine(dataDir, "tmp");
        DefaultLocalDir = Path.Combine(dataDir, "backups", "tasinabilir");
        _targets = targets ?? DriveTargets;
        _stV = LoadState();
        _stamp = Stamp();
    }

    // ---------- Durum / ayarlar ----------
    private string StatePath => Path.Combine(_dataDir, StateFile);
    /// <summary>
    /// A missing file, an IOException, malformed JSON or a JSON null all yield a fresh State with
    /// default settings and empty history.
    /// </summary>
    private State LoadState()
    {
        try
        {
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath), J) ?? new State()
                : new State();
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return new State(); }
    }
    /// <summary>
    /// Writes to a .tmp file and then moves it over the state file with overwrite, so a reader
    /// never sees half-written JSON. It refreshes _stamp afterwards so this instance's own write
    /// does not cause a needless reload in _st.
    /// </summary>
    private void Save()
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_dataDir);
            var tmp = StatePath + ".tmp";
            // Serializes _stV, the object that _st hands to callers, so changes made through _st
            // are what gets written.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_stV, J));
            File.Move(tmp, StatePath, true);
            _stamp = Stamp();
        }
    }

    /// <summary>
    /// Returns the live settings record from the state; a later SaveSettingsAsync replaces the
    /// record rather than changing it in place.
    /// </summary>
    public BackupSettings Settings { get { lock (_lock) return _st.Settings; } }

    /// <summary>
    /// A null user skips the permission check. Allowed ranges are KeepDaily 1–60, KeepWeekly 0–52,
    /// KeepMonthly 0–36 and IntervalHours 0–168, where 0 turns off the interval trigger in Due. For
    /// example, KeepDaily 0 is rejected.
    /// </summary>
    public async Task SaveSettingsAsync(BackupSettings s, SessionUser by)
    {
        if (by != null && !by.Can(Permission.Backup))
            throw new PosException("Yedekleme ayarlarını değiştirme yetkiniz yok.");
        if (s.KeepDaily is < 1 or > 60 || s.KeepWeekly is < 0 or > 52 || s.KeepMonthly is < 0 or > 36)
            throw new PosException("Saklama değerleri sınır dışı.");
        // DailyTime must parse as a TimeSpan, such as "02:30"; Due parses it again each time it
        // decides on the daily trigger.
        if (!TimeSpan.TryParse(s.DailyTime, out _))
            throw new PosException("Günlük yedek saati geçersiz.");
        if (s.IntervalHours is < 0 or > 168)
            throw new PosException("Saat aralığı 0–168 olmalı.");
        // Replaces the whole settings record in one step, so no half-updated mix of old and new
        // values is kept.
        lock (_lock) { _st.Settings = s; }
        Save();
        // No asynchronous work happens here; the task completes synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns a snapshot sorted newest first; RunAutoIfDueAsync and Reminder rely on this order
    /// when they use FirstOrDefault to find the latest entry.
    /// </summary>
    public IReadOnlyList<BackupEntry> History()
    {
        lock (_lock) return [.. _st.History.OrderByDescending(h => h.AtUtc)];
    }

    /// <summary>
    /// Appends the entry and, above 500 entries, keeps only the 500 with the newest AtUtc before
    /// persisting.
    /// </summary>
    private void Add(BackupEntry e)
    {
        lock (_lock)
        {
            _st.History.Add(e);
            if (_st.History.Count > 500)
                _st.History = [.. _st.History.OrderByDescending(h => h.AtUtc).Take(500)];
        }
        Save();
    }


    /// <summary>
    /// Calls the injected target source each time, so newly attached drives appear without a
    /// restart.
    /// </summary>
    public IReadOnlyList<BackupTarget> Targets() => _targets();

    // ---------- Anahtar ----------
    private string KeyPath => Path.Combine(_dataDir, KeyFile);
    /// <summary>
    /// Reads and DPAPI-unprotects the key with machine scope and the fixed entropy. If the file is
    /// missing or cannot be unprotected, for example after being copied from another computer, it
    /// generates a new key, overwrites the file and clears RecoveryKeyConfirmed so the user is
    /// asked to record the new key.
    /// </summary>
    private byte[] LocalKey()
    {
        lock (_lock)
        {
            if (File.Exists(KeyPath))
            {
                try
                {
                    return ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), KeyEntropy,
                        DataProtectionScope.LocalMachine);
                }
                catch (CryptographicException) { /* aşağıda üret */ }
            }
            // This path is reached when the file is absent or unprotect threw
            // CryptographicException; the key file is then replaced.
            var rk = RecoveryKey.Generate();
            Directory.CreateDirectory(_dataDir);
            File.WriteAllBytes(KeyPath, ProtectedData.Protect(rk, KeyEntropy,
                DataProtectionScope.LocalMachine));
            // Uses a record `with` copy so the settings object handed out earlier stays unchanged.
            _st.Settings = _st.Settings with { RecoveryKeyConfirmed = false };
            Save();
            return rk;
        }
    }

    /// <summary>
    /// Creates the key on first call through LocalKey, so showing the key text can also generate
    /// and save it.
    /// </summary>
    public string GetOrCreateRecoveryKeyText() => RecoveryKey.Format(LocalKey());

    /// <summary>
    /// Only the Owner role may rotate the key. The new key replaces the key file and confirmation
    /// is reset, so the user must record the new text again.
    /// </summary>
    public async Task<string> RotateRecoveryKeyAsync(SessionUser by)
    {
        if (by.Role != Role.Owner) throw new PosException("Kurtarma anahtarını yalnızca işletme sahibi/yönetici yenileyebilir.");
        lock (_lock)
        {
            var rk = RecoveryKey.Generate();
            File.WriteAllBytes(KeyPath, ProtectedData.Protect(rk, KeyEntropy,
                DataProtectionScope.LocalMachine));
            _st.Settings = _st.Settings with { RecoveryKeyConfirmed = false };
        }
        Save();
        await Task.CompletedTask;
        // Returns the text form by reading back the key file just written through LocalKey.
        return GetOrCreateRecoveryKeyText();
    }

    /// <summary>
    /// Records that the user has saved the recovery key text; LocalKey and rotation clear this flag
    /// again.
    /// </summary>
    public async Task ConfirmRecoveryKeySavedAsync()
    {
        lock (_lock) { _st.Settings = _st.Settings with { RecoveryKeyConfirmed = true }; }
        Save();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Reads the Business.Id setting and, if it is absent, stores a new 32-character hex GUID, so
    /// every backup manifest carries an id that restore can compare.
    /// </summary>
    private async Task<string> BusinessIdAsync()
    {
        await using var db = _f.CreateDbContext();
        var s = await db.Settings.FirstOrDefaultAsync(x => x.Key == "Business.Id");
        if (s == null)
        {
            s = new AppSetting { Key = "Business.Id", Value = Guid.NewGuid().ToString("N") };
            db.Settings.Add(s);
            await db.SaveChangesAsync();
        }
        return s.Value;
    }

    /// <summary>
    /// Maps each non-letter, non-digit character to '_', trims underscores at both ends, falls back
    /// to "Isletme" when nothing remains, and cuts the result to 30 characters. For example, "Café
    /// &amp; Bar" becomes "Café___Bar".
    /// </summary>
    private static string Safe(string s)
    {
        var w = new string([.. s.Select(c => char.IsLetterOrDigit(c) ? c : '_')]).Trim('_');
        return w.Length == 0 ? "Isletme" : (w.Length > 30 ? w[..30] : w);
    }

    /// <summary>
    /// Returns the highest MigrationId by descending string order, or "" when the table is empty;
    /// Compat and restore compare this value with the migrations the app knows.
    /// </summary>
    private static string Schema(string dbFile)
    {
        using var c = new SqliteConnection("Data Source=" + dbFile + ";Mode=ReadOnly;Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT MigrationId FROM __EFMigrationsHistory ORDER BY MigrationId DESC LIMIT 1";
        var result = cmd.ExecuteScalar() as string;
        // Clears pools so no pooled handle keeps the temp file open when its folder is deleted
        // later.
        SqliteConnection.ClearAllPools();
        return result ?? "";
    }

    /// <summary>
    /// Returns 0 instead of failing when the table does not exist or the query errors, so a backup
    /// of an older schema still gets a manifest.
    /// </summary>
    private static int Count(SqliteConnection c, string table)
    {
        try
        {
            using var cmd = c.CreateCommand();
            // Wraps the table name in double quotes as an SQL identifier; only fixed names from
            // CreateAsync reach this method.
            cmd.CommandText = "SELECT COUNT(*) FROM \"" + table + "\"";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch (SqliteException) { return 0; }
    }

    /// <summary>
    /// Returns the SHA-256 of the whole file as uppercase hex; all comparisons of these hashes use
    /// OrdinalIgnoreCase.
    /// </summary>
    private static string Sha(string p)
    {
        using var f = File.OpenRead(p);
        return Convert.ToHexString(SHA256.HashData(f));
    }

    /// <summary>
    /// Opens a fresh unpooled read-write connection per call and clears pools afterwards so the
    /// file is not held open.
    /// </summary>
    private static void Exec(string db, string sql)
    {
        using var c = new SqliteConnection("Data Source=" + db + ";Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
        SqliteConnection.ClearAllPools();
    }

    /// <summary>Veritabanı kopyasından cihaza özgü kayıtları (Branch.* ayarları ve
    /// terminaller) temizler.</summary>
    private static void Sanitize(string dbFile)
    {
        // Runs both deletes in one command, removing every Branch.* setting and every terminal row
        // so a backup carries no device identity; restore applies it again to the extracted copy.
        Exec(dbFile,
            "DELETE FROM Settings WHERE Key LIKE 'Branch.%'; DELETE FROM Terminals;");
    }

    // =====================================================================
    //  ALMA (Create)
    // =====================================================================
    public async Task<BackupEntry> CreateAsync(string targetDir, string kind, string? passphrase,
        IProgress<BackupProgress>? progress, CancellationToken ct, SessionUser? by = null)
    {
        // A null user skips this check; automatic backups call with no user.
        if (by != null && !by.Can(Permission.Backup)) throw new PosException("Yedek alma yetkiniz yok.");
        // Waits before the try block, so a cancellation here throws without a history entry and
        // without releasing a semaphore it never acquired.
        await _op.WaitAsync(ct);
        string? tmpFinal = null;
        var started = _now();
        // Uses the label of the first target whose root prefixes the folder, ignoring case, or the
        // folder path itself when none matches.
        var targetLabel = Targets().FirstOrDefault(t => targetDir.StartsWith(t.Root, StringComparison.OrdinalIgnoreCase))?.Label ?? targetDir;
        // Marks the backup external when its drive is removable, is not of kind "Sabit disk", or
        // is not the system drive. For example, a fixed D:\ data disk counts as external.
        bool external = Targets().Any(t =>
            targetDir.StartsWith(t.Root, StringComparison.OrdinalIgnoreCase) &&
            (t.Removable || t.Kind != "Sabit disk" || !IsSystemDrive(t.Root)));
        // A per-run GUID folder keeps concurrent leftovers apart; the finally block deletes it.
        var tmpDir = Path.Combine(_tmpRoot, "yedek-" + Guid.NewGuid().ToString("N"));
        var cfg = await _settings.GetAsync();
        try
        {
            Report(progress, 2, "Hedef denetleniyor");
            Directory.CreateDirectory(targetDir);
            // Writes and deletes a probe file so a read-only or missing device fails early with a
            // clear message instead of after the copy.
            var probe = Path.Combine(targetDir, ".quadano-yazma-denemesi-" + Guid.NewGuid().ToString("N"));
            try { File.WriteAllText(probe, "x"); File.Delete(probe); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            { throw new PosException("Bu konuma yazılamıyor (izin yok veya aygıt hazır değil): " + ex.Message); }

            // The estimate is the database size plus every file in the image folder.
            var estimated = new FileInfo(_dbPath).Length
                + (Directory.Exists(_imagesDir)
                    ? Directory.EnumerateFiles(_imagesDir).Sum(p => new FileInfo(p).Length)
                    : 0);
            long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(targetDir))!).AvailableFreeSpace;
            // Needs 120% of the estimate plus 64 MiB. For example, 500 MiB of data needs 600 + 64
            // = 664 MiB free.
            if (free < estimated * 12 / 10 + 64L * 1024 * 1024)
                throw new PosException($"Hedefte yeterli boş alan yok (gereken yaklaşık {estimated / 1024 / 1024 + 64} MB, boş {free / 1024 / 1024} MB).");

            Directory.CreateDirectory(tmpDir);
            var dbCopy = Path.Combine(tmpDir, "db.sqlite");
            Report(progress, 8, "Veritabanının tutarlı kopyası alınıyor");
            // The SQLite online backup API gives a consistent snapshot even while the app keeps
            // writing to the live database.
            await Task.Run(async () =>
            {
                using (var src = new SqliteConnection("Data Source=" + _dbPath + ";Mode=ReadOnly;Pooling=False"))
                using (var dst = new SqliteConnection("Data Source=" + dbCopy + ";Pooling=False"))
                {
                    src.Open(); dst.Open();
                    src.BackupDatabase(dst);
                }
            }, ct);
            // Clears pools so the copy is not held open before Sanitize and the integrity check
            // reopen it.
            SqliteConnection.ClearAllPools();
            Sanitize(dbCopy);
            var (ok, err) = Integrity(dbCopy);
            if (!ok) throw new PosException("Veritabanı kopyası doğrulanamadı: " + err);

            // Reads the business id from the live database, creating it there if absent.
            var bid = await BusinessIdAsync();
            var schema = Schema(dbCopy);

            Manifest manifest;
            // The manifest is built from the sanitized copy; its Files map starts empty and is
            // filled while the images are archived.
            using (var rc = new SqliteConnection("Data Source=" + dbCopy + ";Mode=ReadOnly;Pooling=False"))
            {
                rc.Open();
                manifest = new Manifest(
                    1, bid, cfg.BusinessName ?? "", started,
                    AppVersion.Of(typeof(BackupCenterService).Assembly, ""), schema, cfg.IsDemoData, Sha(dbCopy),
                    new Dictionary<string, string>(),
                    Count(rc, "Products"), Count(rc, "Sales"), Count(rc, "Accounts"),
                    Count(rc, "Users"), Count(rc, "StockLots"), Count(rc, "BundleItems"));
            }
            SqliteConnection.ClearAllPools();

            // The file name is CalleLix_, the sanitized business name and the local start time as
            // yyyy-MM-dd_HH-mm-ss, followed by the extension.
            var name = $"CalleLix_{Safe(cfg.BusinessName ?? "")}_{started.ToLocalTime():yyyy-MM-dd_HH-mm-ss}{Ext}";
            var final = Path.Combine(targetDir, name);
            int n = 2;
            // On a name clash, appends _2, _3 and so on to the original base name until the name
            // is free.
            while (File.Exists(final))
            {
                final = Path.Combine(targetDir,
                    Path.GetFileNameWithoutExtension(name) + $"_{n}" + Ext);
                n++;
            }

            // Set before writing so the catch block can delete the partial file.
            tmpFinal = final + ".tmp";
            var rk = LocalKey();
            Report(progress, 15, "Şifreli yedek dosyası yazılıyor");
            // CreateNew fails if a stale .tmp with the same name exists; WriteThrough pushes each
            // write to the device.
            using (var output = new FileStream(tmpFinal, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
            {
                // The returned stream encrypts everything the zip writes into it; the header gets
                // the version, schema, business id and start time that ScanFolder can later read
                // without decrypting.
                var writer = KposBackupFormat.Create(output, rk, passphrase,
                    manifest.AppVersion, manifest.Schema, manifest.BusinessId, started);
                var files = new Dictionary<string, string>();
                // leaveOpen keeps the encrypting stream usable after the zip writes its central
                // directory on dispose, so Complete can run afterwards.
                using (var zip = new ZipArchive(writer, ZipArchiveMode.Create, leaveOpen: true))
                {
                    AddFile(zip, "db.sqlite", dbCopy, CompressionLevel.Fastest);
                    // Takes only top-level files with a known image extension and at most 25 MiB,
                    // up to MaxEntries of them; larger or other files are left out without error.
                    var imgs = Directory.Exists(_imagesDir)
                        ? Directory.EnumerateFiles(_imagesDir)
                            .Where(p => ImageExts.Contains(Path.GetExtension(p).ToLowerInvariant())
                                        && new FileInfo(p).Length <= MaxImage)
                            .Take(MaxEntries)
                            .ToList()
                        : [];
                    int imagesAdded = 0;
                    foreach (var img in imgs)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Records each image's hash under its entry name; the read-back and
                        // restore check every listed image against it.
                        files["images/" + Path.GetFileName(img)] = Sha(img);
                        AddFile(zip, "images/" + Path.GetFileName(img), img, CompressionLevel.NoCompression);
                        // Moves progress from 15 to 75 across the images. For example, the 5th of
                        // 10 images reports 15 + 60*5/10 = 45.
                        Report(progress, 15 + (60 * (++imagesAdded) / Math.Max(imgs.Count, 1)), "Görseller ekleniyor");
                    }
                    // The manifest is written last, once every image hash is known; DbSha256 was
                    // already fixed from the sanitized copy.
                    var withFiles = manifest with { Files = files };
                    using var ms = zip.CreateEntry("manifest.json", CompressionLevel.Fastest).Open();
                    ms.Write(JsonSerializer.SerializeToUtf8Bytes(withFiles, J));
                }
                // Called after the zip is disposed so the encrypted stream includes the complete
                // archive.
                writer.Complete();
                // Forces the data to disk before the read-back, so verification reads what is
                // actually stored.
                output.Flush(flushToDisk: true);
            }

            ct.ThrowIfCancellationRequested();

            // Yaz-oku-karşılaştır: geri oku + tüm doğrulama (manifest, SHA'lar,
            // bütünlük denetimi, arşiv biçimi). Başarısız olursa son ada
            // geçirilmez — bozuk/yarım yedek geçerli sayılmaz.
            Report(progress, 80, "Yedek geri okunup doğrulanıyor");
            // Decrypts and fully checks the .tmp file with the same key and passphrase; disposing
            // the result deletes its extraction folder.
            using (var verify = await OpenAndExtractAsync(tmpFinal, rk, passphrase, null, ct))
            {
                // Also confirms that the manifest read back is the one written in this run.
                if (verify.Manifest.DbSha256 != manifest.DbSha256)
                    throw new PosException("Yazılan yedek doğrulanamadı (özet uyuşmuyor).");
            }
            // The rename happens only after a successful read-back, so a name without .tmp always
            // points to a verified file.
            File.Move(tmpFinal, final);
            // Cleared so the catch block neither deletes nor records the renamed file as the .tmp
            // path.
            tmpFinal = null;

            Report(progress, 100, "Tamamlandı");
            // A successful entry is marked both Ok and Verified; Retain and Reminder filter on
            // these flags.
            var entry = new BackupEntry(Guid.NewGuid(), started, kind, final, targetLabel,
                                        external, new FileInfo(final).Length, true, true, null,
                                        manifest.BusinessName, manifest.Products, manifest.Sales);
            Add(entry);
            // Applies the retention policy only to the folder just written.
            Retain(targetDir);
            return entry;
        }
        catch (Exception ex)
        {
            // Removes the partial encrypted file; a failing delete is ignored so the original
            // error is reported.
            if (tmpFinal != null)
                try { File.Delete(tmpFinal); } catch { }
            // IOExceptions get a hint about removed or full devices, and cancellation gets its own
            // message.
            var msg = ex is PosException pe ? pe.Message
                : ex is IOException ? "Yazma sırasında hata (aygıt çıkarılmış veya dolu olabilir): " + ex.Message
                : ex is OperationCanceledException ? "Yedekleme iptal edildi." : ex.Message;
            // Records the failure in history with size 0 and the .tmp path or target folder, so
            // failed runs show up too.
            Add(new BackupEntry(Guid.NewGuid(), started, kind, tmpFinal ?? targetDir, targetLabel,
                                external, 0, false, false, msg,
                                cfg.BusinessName, 0, 0));
            // Every failure, including cancellation, surfaces as PosException; RunAutoIfDueAsync
            // relies on this when it catches only PosException.
            throw ex is PosException ? ex : new PosException(msg);
        }
        finally
        {
            // Always deletes the working folder and releases the semaphore, whether the run
            // succeeded or not.
            try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch { }
            _op.Release();
        }
    }

    /// <summary>
    /// Compares against the root of the Windows system directory, such as "C:\", ignoring case.
    /// </summary>
    private static bool IsSystemDrive(string root)
        => string.Equals(Path.GetPathRoot(Environment.SystemDirectory), root, StringComparison.OrdinalIgnoreCase);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string root, System.Text.StringBuilder name, int nameLen,
        out uint serial, out uint maxComp, out uint flags, System.Text.StringBuilder fs, int fsLen);

    /// <summary>
    /// Clamps the percentage to 0–100 and does nothing when no progress sink is given.
    /// </summary>
    private static void Report(IProgress<BackupProgress>? p, int pct, string step)
    { if (p != null) p.Report(new BackupProgress(Math.Clamp(pct, 0, 100), step)); }

    /// <summary>
    /// Passes only when the first result row is exactly "ok"; otherwise the first reported problem,
    /// or the open error, is returned.
    /// </summary>
    private static (bool ok, string? error) Integrity(string db)
    {
        try
        {
            using var c = new SqliteConnection("Data Source=" + db + ";Mode=ReadOnly;Pooling=False");
            c.Open();
            using var cmd = c.CreateCommand(); cmd.CommandText = "PRAGMA integrity_check;";
            var r = cmd.ExecuteScalar() as string;
            return (r == "ok", r == "ok" ? null : r);
        }
        catch (SqliteException ex) { return (false, ex.Message); }
        finally { SqliteConnection.ClearAllPools(); }
    }

    /// <summary>
    /// Streams the file into a new zip entry with a 64 KiB buffer.
    /// </summary>
    private static void AddFile(ZipArchive zip, string entryName, string path, CompressionLevel lvl)
    {
        using var dst = zip.CreateEntry(entryName, lvl).Open();
        using var src = File.OpenRead(path);
        src.CopyTo(dst, 65536);
    }

    /// <summary>Şifreli yedeği geçici bir klasöre çözer, ZIP içeriğini yalnız izin
    /// verilen yollarla ve boyut sınırlarıyla çıkarır; manifest, özetler ve bütünlük
    /// denetimiyle doğrular.</summary>
    private async Task<Extracted> OpenAndExtractAsync(string file, byte[]? rk, string? pass,
        IProgress<BackupProgress>? progress, CancellationToken ct)
    {
        // Extraction folder for this call; the outer catch deletes it on any failure, and on
        // success the returned Extracted owns it.
        string dir = Path.Combine(_tmpRoot, "ac-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // Decryption and hashing run on the thread pool; ct is checked before the zip is
            // opened.
            return await Task.Run(() =>
            {
                using var fs = File.OpenRead(file);
                KposBackupFormat.Header h;
                byte[] salt;
                try
                {
                    (h, salt) = KposBackupFormat.ReadHeader(fs);
                }
                catch (KposBackupFormat.BackupFormatException ex)
                {
                    // Format errors in the header become PosException so callers report them like
                    // other backup problems.
                    throw new PosException(ex.Message);
                }

                // A null result means neither the key nor the passphrase opens the header.
                var rkey = KposBackupFormat.Open(h, rk, pass)
                    ?? throw new PosException("Kurtarma anahtarı veya parola yanlış. Doğru anahtar olmadan bu yedek AÇILAMAZ.");

                var dest = Path.Combine(dir, "paket.zip");
                Report(progress, 20, "Yedek çözülüyor ve doğrulanıyor");
                try
                {
                    using var output = File.Create(dest);
                    // Decrypts into paket.zip, with MaxTotal passed as the limit for the
                    // plaintext.
                    KposBackupFormat.Decrypt(fs, h, salt, rkey, output, MaxTotal);
                }
                catch (KposBackupFormat.BackupFormatException ex)
                {
                    throw new PosException(ex.Message);
                }

                ct.ThrowIfCancellationRequested();
                using var zip = ZipFile.OpenRead(dest);
                int n = zip.Entries.Count;
                // Accepts up to MaxEntries images plus db.sqlite and manifest.json; an empty
                // archive is rejected.
                if (n > MaxEntries + 2 || n == 0)
                    throw new PosException("Yedek içeriği geçersiz (dosya sayısı).");
                long boyut = 0;
                Manifest? m = null;
                string? dbPath = null;
                // Duplicate names, compared ignoring case, are rejected because they would land on
                // the same output file.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in zip.Entries)
                {
                    var fn = e.FullName;
                    if (!names.Add(fn))
                        throw new PosException("Yedek içeriği geçersiz (tekrarlı kayıt).");
                    // An image entry must be exactly "images/<name>" with no further slash,
                    // backslash or "..", a known image extension and valid file name characters.
                    // For example, "images/a/b.png" and "images/../x.png" are both rejected.
                    bool images = fn.StartsWith("images/", StringComparison.Ordinal) && fn.Length > 7
                                  && !fn.Substring(7).Contains('/') && !fn.Contains('\\') && !fn.Contains("..")
                                  && ImageExts.Contains(Path.GetExtension(fn).ToLowerInvariant())
                                  && fn.Substring(7).IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
                    // Any other entry aborts the whole extraction rather than being skipped.
                    if (fn != "manifest.json" && fn != "db.sqlite" && !images)
                        throw new PosException("Yedek, tanınmayan veya güvensiz bir dosya yolu içeriyor; geri yüklenmez.");
                    // Per-entry limits are 4 GiB for the database, 1 MiB for the manifest and 25
                    // MiB for each image.
                    long maxEntry = fn == "db.sqlite" ? MaxDb : fn == "manifest.json" ? 1_048_576 : MaxImage;
                    // Checks the declared size first; the copy loop below also counts the actual
                    // bytes, so a wrong declared size is still caught.
                    if (e.Length > maxEntry)
                        throw new PosException("Yedek içindeki bir dosya izin verilen boyutu aşıyor.");
                    // Output names are fixed and images get an "img-" prefix, so no entry can
                    // overwrite the manifest or database copy or leave the folder.
                    var outPath = fn == "manifest.json" ? Path.Combine(dir, "manifest.json")
                             : fn == "db.sqlite" ? Path.Combine(dir, "db.sqlite")
                             : Path.Combine(dir, "img-" + Path.GetFileName(fn));
                    using (var src = e.Open())
                    using (var outFile = File.Create(outPath))
                    {
                        var buf = new byte[65536]; long okunan = 0; int r;
                        while ((r = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            // okunan counts bytes for this entry and boyut for the whole archive;
                            // each is checked against its limit before the bytes are written.
                            okunan += r; boyut += r;
                            if (okunan > maxEntry || boyut > MaxTotal)
                                throw new PosException("Yedek içeriği beklenenden büyük (olası zararlı arşiv).");
                            outFile.Write(buf, 0, r);
                        }
                    }
                    if (fn == "db.sqlite") dbPath = outPath;
                }
                // Both the database and the manifest must be present.
                if (dbPath == null || !File.Exists(Path.Combine(dir, "manifest.json")))
                    throw new PosException("Yedek eksik (veritabanı veya manifest yok).");
                try
                {
                    // Malformed JSON leaves m null, and the next check rejects it.
                    m = JsonSerializer.Deserialize<Manifest>(
                        File.ReadAllText(Path.Combine(dir, "manifest.json")), J);
                }
                catch (JsonException) { /* m null -> aşağıda reddedilir */ }
                // Only manifest format 1 is accepted.
                if (m == null || m.Format != 1)
                    throw new PosException("Yedek manifesti geçersiz veya desteklenmeyen biçim.");
                // The extracted database must hash to DbSha256 from the manifest.
                if (!string.Equals(m.DbSha256, Sha(dbPath), StringComparison.OrdinalIgnoreCase))
                    throw new PosException("Yedek içeriği değiştirilmiş (veritabanı özeti uyuşmuyor).");
                // Each image listed in the manifest must have been extracted and must match its
                // recorded hash.
                foreach (var (name, hash) in m.Files)
                {
                    string imagePath = Path.Combine(dir, "img-" + Path.GetFileName(name));
                    if (!File.Exists(imagePath) || !string.Equals(Sha(imagePath), hash, StringComparison.OrdinalIgnoreCase))
                        throw new PosException("Yedek içeriği değiştirilmiş (görsel özeti uyuşmuyor).");
                }
                // The database must also pass SQLite's integrity check before the backup is
                // treated as valid.
                var (ok, err) = Integrity(dbPath);
                if (!ok) throw new PosException("Yedekteki veritabanı bütünlük denetimini geçemedi: " + err);
                // Disposes the zip before deleting paket.zip so no handle keeps the file open.
                zip.Dispose();
                File.Delete(dest);
                Report(progress, 60, "Doğrulandı");
                // The caller must dispose the result; disposing deletes the extraction folder with
                // the database and images.
                return new Extracted(dir, m, dbPath);
            }, ct);
        }
        catch { try { Directory.Delete(dir, true); } catch { } throw; }
    }

    /// <summary>
    /// Blank text yields null, leaving only the passphrase to open the backup; text that does not
    /// parse raises an error about the checksum.
    /// </summary>
    private byte[]? RkOf(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? null
            : RecoveryKey.Parse(text)
              ?? throw new PosException("Kurtarma anahtarı geçersiz (yazım hatası olabilir; sağlama tutmadı).");

    /// <summary>Klasördeki yedek dosyalarını yalnız başlıklarını okuyarak listeler.</summary>
    public IReadOnlyList<BackupEntry> ScanFolder(string dir)
    {
        // Reads only the headers without decrypting, newest write time first; an unreadable header
        // still gives an entry, with Ok false and an error message.
        var list = new List<BackupEntry>();
        if (!Directory.Exists(dir)) return list;
        foreach (var f in Directory.EnumerateFiles(dir, "*" + Ext).OrderByDescending(File.GetLastWriteTimeUtc))
        {
            try
            {
                using var fs = File.OpenRead(f);
                var h = KposBackupFormat.ReadHeader(fs).Item1;
                // Ok is true but Verified is false, because only the header was read; Guid.Empty
                // marks entries that do not come from history.
                list.Add(new BackupEntry(Guid.Empty, h.CreatedUtc, "dosya", f,
                    Path.GetFileName(dir), false, new FileInfo(f).Length,
                    true, false, null, null, 0, 0));
            }
            catch (Exception ex) when (ex is KposBackupFormat.BackupFormatException or IOException)
            {
                list.Add(new BackupEntry(Guid.Empty, File.GetLastWriteTimeUtc(f), "dosya", f, "",
                    false, new FileInfo(f).Length, false, false, "Başlık okunamadı (eksik veya bozuk dosya)", null, 0, 0));
            }
        }
        return list;
    }

    /// <summary>
    /// Runs the full extraction and checks without changing anything; PosException becomes a failed
    /// entry with MinValue as its time, while other exceptions such as cancellation propagate.
    /// </summary>
    public async Task<BackupEntry> VerifyAsync(string file, string? recoveryKey, string? passphrase,
        IProgress<BackupProgress>? progress, CancellationToken ct)
    {
        try
        {
            var d = await OpenAndExtractAsync(file, RkOf(recoveryKey), passphrase, progress, ct);
            // The using disposes the extraction, deleting its folder once the entry is built.
            using (d)
                return new BackupEntry(Guid.Empty, d.Manifest.CreatedUtc, "doğrulama", file, "",
                    false, new FileInfo(file).Length, true, true, null, d.Manifest.BusinessName, d.Manifest.Products, d.Manifest.Sales);
        }
        catch (PosException ex)
        { return new BackupEntry(Guid.Empty, DateTime.MinValue, "doğrulama", file, "", false,
            File.Exists(file) ? new FileInfo(file).Length : 0, false, false, ex.Message, null, 0, 0); }
    }

    /// <summary>
    /// Counts the install as having data when any product or sale exists; the id is null when
    /// Business.Id is not set.
    /// </summary>
    private async Task<(bool has, string? id)> CurrentAsync()
    {
        await using var db = _f.CreateDbContext();
        var has = await db.Products.AnyAsync() || await db.Sales.AnyAsync();
        var id = (await db.Settings.FirstOrDefaultAsync(s => s.Key == "Business.Id"))?.Value;
        return (has, id);
    }

    /// <summary>Yedeğin şema sürümünün bu sürümün bildiği göçlerle uyumunu denetler.</summary>
    private static (bool ok, string? note) Compat(string backupSchema, IReadOnlyCollection<string> known)
    {
        // A non-empty schema that this build does not know comes from a newer version and is
        // refused; an empty schema passes. For example, with known [A,B,C], schema D is refused, B
        // passes with the upgrade note, and C passes with no note.
        if (!string.IsNullOrEmpty(backupSchema) && !known.Contains(backupSchema))
            return (false, "Bu yedek daha yeni bir CalleLix sürümüyle alınmış (veritabanı sürümü " + backupSchema +
                           "). Lütfen CalleLix'u güncelleyip tekrar deneyin; eski sürüme zorla yüklenmez.");
        return (true, known.Count > 0 && backupSchema != known.Last()
            ? "Eski sürümden alınmış yedek: geri yüklemede veritabanı güvenle yükseltilecek." : null);
    }

    /// <summary>
    /// Builds a preview without changing data; the extraction folder is deleted when x is disposed
    /// at the end of the method.
    /// </summary>
    public async Task<BackupPreview> InspectAsync(string file, string? recoveryKey, string? passphrase,
        IProgress<BackupProgress>? progress, CancellationToken ct)
    {
        using var x = await OpenAndExtractAsync(file, RkOf(recoveryKey), passphrase, progress, ct);
        var m = x.Manifest;
        List<string> known;
        // GetMigrations lists the migrations compiled into the app, which Compat uses as the known
        // set.
        using (var db = _f.CreateDbContext()) known = [.. db.Database.GetMigrations()];
        var (ok, note) = Compat(m.Schema, known);
        var (hasData, curId) = await CurrentAsync();
        // The same-business flag is true only when the current install has an id equal to the
        // backup's.
        return new BackupPreview(m.BusinessId, m.BusinessName, m.CreatedUtc, m.AppVersion, m.Schema, m.IsDemo,
            m.Products, m.Sales, m.Accounts, m.Users, m.Lots, m.Bundles, m.Files.Count,
            ok, note, curId != null && curId == m.BusinessId, hasData);
    }

    // =====================================================================
    //  GERİ YÜKLEME (Restore)
    // =====================================================================
    public async Task<RestoreResult> RestoreAsync(string file, string? recoveryKey, string? passphrase, SessionUser? by,
        bool allowOtherBusiness, IProgress<BackupProgress>? progress, CancellationToken ct)
    {
        // Shares the semaphore with CreateAsync, so a restore never overlaps a backup run.
        await _op.WaitAsync(ct);
        string? safetyPath = null;
        try
        {
            // Extraction errors are PosException and end in the outer catch as a failed result;
            // the extracted folder is deleted when x is disposed.
            using var x = await OpenAndExtractAsync(file, RkOf(recoveryKey), passphrase, progress, ct);
            var m = x.Manifest;

            List<string> known;
            using (var db = _f.CreateDbContext()) known = [.. db.Database.GetMigrations()];
            var (ok, note) = Compat(m.Schema, known);
            // Incompatible backups return here, before any data is touched.
            if (!ok) return new RestoreResult(false, note, null, false, false);

            var (hasData, curId) = await CurrentAsync();

            // Yetki ve işletme denetimleri: mevcut veri varsa yalnız yönetici geri yükleyebilir.
            var cfg = await _settings.GetAsync();
            // Without a user, restore is allowed only on an install with no products or sales;
            // with a user, only the Owner role may restore.
            if (by == null && hasData)
                return new RestoreResult(false, "Bu bilgisayarda işletme verisi var; geri yükleme için yönetici girişi gerekir.", null, false, false);
            if (by != null && by.Role != Role.Owner)
                return new RestoreResult(false, "Geri yükleme yalnızca işletme sahibi/yönetici tarafından yapılabilir.", null, false, false);
            // A demo backup and real data cannot replace each other, but on an empty install
            // either kind may be restored.
            if (m.IsDemo != cfg.IsDemoData && hasData)
                return new RestoreResult(false, m.IsDemo
                    ? "Bu bir DEMO verisi yedeği; gerçek işletme verisine geri yüklenemez."
                    : "Gerçek işletme yedeği demo kuruluma geri yüklenemez.", null, false, false);
            // When data exists, the business ids must match unless the caller allows another
            // business; a missing current id counts as a mismatch.
            if (hasData && !allowOtherBusiness)
            {
                if (curId == null || curId != m.BusinessId)
                    return new RestoreResult(false,
                        "Bu yedek bu işletmeye ait görünmüyor (işletme kimliği farklı). Bilerek yüklemek istiyorsanız ayrıca onaylamanız gerekir.", null, false, false);
            }

            // GÜVENLİK: yıkıcı adımdan önce mevcut verinin yedeği (eski yedekleme motoru).
            if (hasData)
            {
                Report(progress, 65, "Mevcut verinin güvenlik yedeği alınıyor");
                // Its path is the rollback source in the catch below; on an empty install no
                // safety backup is taken, so no rollback is possible.
                var safety = await _legacy.CreateAsync("Geri yükleme öncesi otomatik güvenlik yedeği", by);
                safetyPath = safety.Path;
            }

            Report(progress, 75, "Veriler geri yükleniyor");
            // This is the last cancellation point; the copies below use CancellationToken.None so
            // the live database is not overwritten halfway through.
            ct.ThrowIfCancellationRequested();
            // Strips device rows from the extracted copy again, in case the backup file still
            // contains them.
            Sanitize(x.DbPath);
            // Points image paths in the extracted copy to this install's image folder before it
            // replaces the live database.
            Remap(x.DbPath, x.Dir);

            // Cihaz kayıtları korunacaksa mevcut veritabanının bir kopyası alınır.
            string? curCopy = null;
            // With PreserveDeviceRecords set, a snapshot of the current database keeps this
            // computer's terminals and Branch.* settings for CarryDeviceRecords.
            if (hasData && PreserveDeviceRecords)
            {
                curCopy = Path.Combine(x.Dir, "mevcut-cihazlar.sqlite");
                await Task.Run(() =>
                {
                    // Clears pools so pooled app connections release the live file before the
                    // online backup reads it.
                    SqliteConnection.ClearAllPools();
                    using var s = new SqliteConnection("Data Source=" + _dbPath + ";Mode=ReadOnly;Pooling=False");
                    using var d = new SqliteConnection("Data Source=" + curCopy + ";Pooling=False");
                    s.Open(); d.Open();
                    s.BackupDatabase(d);
                }, CancellationToken.None);
                SqliteConnection.ClearAllPools();
            }

            // The online backup copies every page of the extracted database over the live file,
            // replacing its whole contents.
            await Task.Run(() =>
            {
                SqliteConnection.ClearAllPools();
                using var s = new SqliteConnection("Data Source=" + x.DbPath + ";Mode=ReadOnly;Pooling=False");
                using var d = new SqliteConnection("Data Source=" + _dbPath + ";Pooling=False");
                s.Open(); d.Open();
                s.BackupDatabase(d);
            }, CancellationToken.None);
            SqliteConnection.ClearAllPools();
            try
            {
                // Runs before device records are carried over and before the checks below; any
                // exception from here on leads to the rollback path.
                CalleLix.Infrastructure.Persistence.PosDbContextFactory.Initialize(_dbPath);
                if (curCopy != null) CarryDeviceRecords(curCopy);
                Report(progress, 88, "Veritabanı bütünlüğü doğrulanıyor");
                var (ok2, err) = Integrity(_dbPath);
                if (!ok2)
                    throw new PosException("Geri yüklenen veritabanı bütünlük denetimini geçemedi: " + err);

                using (var db = _f.CreateDbContext())
                {
                    // Product and sale counts must equal the manifest's, which were taken after
                    // sanitizing, so removing device rows does not affect them.
                    if (await db.Products.CountAsync() != m.Products
                        || await db.Sales.CountAsync() != m.Sales)
                        throw new PosException("Geri yükleme sonrası kayıt sayıları yedekle uyuşmuyor.");
                    // Sets Business.Id to the backup's id, so later backups and restores treat
                    // this install as that business.
                    var bid = await db.Settings.FirstOrDefaultAsync(s => s.Key == "Business.Id");
                    if (bid == null)
                        db.Settings.Add(new AppSetting { Key = "Business.Id", Value = m.BusinessId });
                    else bid.Value = m.BusinessId;
                    // The audit entry names the file, the backup time in UTC and, if one was
                    // taken, the safety backup.
                    db.AuditLogs.Add(new AuditLog { UserId = by?.Id, Action = "Yedekten geri yükleme (.kposbackup)",
                        Detail = $"{Path.GetFileName(file)} · yedek tarihi {m.CreatedUtc:yyyy-MM-dd HH:mm} UTC"
                            + (safetyPath == null ? "" : " · güvenlik yedeği " + Path.GetFileName(safetyPath)) });
                    await db.SaveChangesAsync();
                }

                // Görseller uygulamanın kendi görsel klasörüne kopyalanır.
                Directory.CreateDirectory(_imagesDir);
                // Copies each listed image into the app's image folder, overwriting any file with
                // the same name.
                foreach (var (name, _) in m.Files)
                {
                    var src = Path.Combine(x.Dir, "img-" + Path.GetFileName(name));
                    if (File.Exists(src))
                        File.Copy(src, Path.Combine(_imagesDir, Path.GetFileName(name)), true);
                }

                Report(progress, 100, "Tamamlandı");
                return new RestoreResult(true, null, safetyPath, false, true);
            }
            catch (Exception ex)
            {
                // Rollback copies the safety backup over the live database with the online backup
                // API; a failed rollback is ignored and only reflected in the message.
                bool rolled = false;
                if (safetyPath != null && File.Exists(safetyPath))
                {
                    try
                    {
                        await Task.Run(() =>
                        {
                            SqliteConnection.ClearAllPools();
                            using var safetyConn = new SqliteConnection("Data Source=" + safetyPath + ";Mode=ReadOnly;Pooling=False");
                            using var liveConn = new SqliteConnection("Data Source=" + _dbPath + ";Pooling=False");
                            safetyConn.Open(); liveConn.Open(); safetyConn.BackupDatabase(liveConn);
                        });
                        SqliteConnection.ClearAllPools();
                        rolled = true;
                    }
                    catch { }
                }
                // The message says whether data was put back or where the safety backup can be
                // found.
                string msg = (ex is PosException pe ? pe.Message : "Geri yükleme başarısız: " + ex.Message) +
                    (rolled ? " Mevcut verileriniz geri konuldu." :
                     safetyPath == null ? "" : " Mevcut verileriniz güvenlik yedeğinde: " + safetyPath);
                // A failure after the overwrite returns the safety path and whether the rollback
                // succeeded.
                return new RestoreResult(false, msg, safetyPath, rolled, rolled);
            }
        }
        catch (PosException ex)
        { return new RestoreResult(false, ex.Message, safetyPath, false, false); }
        finally { _op.Release(); }
    }

    /// <summary>Geri yüklenen veritabanına, bu kurulumun önceki terminal kayıtlarını
    /// ve Branch.* ayarlarını taşır.</summary>
    private void CarryDeviceRecords(string curCopy)
    {
        // Works on the live database after the restore; the current copy is attached as "cur" for
        // cross-database SQL.
        var c = new SqliteConnection("Data Source=" + _dbPath + ";Pooling=False");
        List<string> Cols(string schema, string table)
        {
            var l = new List<string>();
            using var cmd = c.CreateCommand();
            cmd.CommandText = $"PRAGMA {schema}.table_info(\"{table}\")";
            using var r = cmd.ExecuteReader();
            while (r.Read()) l.Add(r.GetString(1));
            return l;
        }
        try
        {
            c.Open();
            using (var at = c.CreateCommand())
            {
                // The path is bound as a parameter rather than built into the SQL text.
                at.CommandText = "ATTACH DATABASE $p AS cur";
                at.Parameters.AddWithValue("$p", curCopy);
                at.ExecuteNonQuery();
            }
            // Copies only the columns both Terminals tables share, so a schema difference between
            // the old copy and the restored database does not break the insert.
            var cols = Cols("main", "Terminals").Intersect(Cols("cur", "Terminals"))
                .Select(x => "\"" + x + "\"").ToList();

            // The deletes and inserts commit together or not at all.
            using var tx = c.BeginTransaction();
            void Run(string sql)
            {
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx; cmd.CommandText = sql; cmd.ExecuteNonQuery();
            }
            // Clears the restored database's device rows before bringing in this computer's.
            Run("DELETE FROM main.Terminals; DELETE FROM main.Settings WHERE Key LIKE 'Branch.%';");
            // With no shared columns, the Terminals table stays empty.
            if (cols.Count > 0)
                Run($"INSERT INTO main.Terminals ({string.Join(",", cols)}) SELECT {string.Join(",", cols)} FROM cur.Terminals");
            // INSERT OR REPLACE overwrites any Branch.* key that still exists.
            Run("INSERT OR REPLACE INTO main.Settings (Key, Value) SELECT Key, Value FROM cur.Settings WHERE Key LIKE 'Branch.%'");
            tx.Commit();

            // Detaches after commit so the snapshot file can be deleted with the extraction
            // folder.
            using var det = c.CreateCommand();
            det.CommandText = "DETACH DATABASE cur";
            det.ExecuteNonQuery();
            SqliteConnection.ClearAllPools();
        }
        finally { c.Dispose(); }
    }

    /// <summary>Ürün görsel yollarını, yedekten çıkarılan görseller için bu kurulumun
    /// görsel klasörüne yönlendirir.</summary>
    private void Remap(string db, string dir)
    {
        // Works on the extracted copy, before it is copied over the live database.
        using var c = new SqliteConnection("Data Source=" + db + ";Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, ImagePath FROM Products WHERE ImagePath IS NOT NULL AND ImagePath <> ''";
        var list = new List<(string Id, string Path)>();
        using (var r = cmd.ExecuteReader())
            while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        foreach (var (id, path) in list)
        {
            // Keeps only the last path segment after turning backslashes into slashes. For
            // example, "C:\old\img\cake.png" becomes cake.png, and it is remapped only if
            // img-cake.png was extracted.
            var name = path.Replace('\\', '/').Split('/').Last();
            if (!File.Exists(Path.Combine(dir, "img-" + name))) continue;
            using var up = c.CreateCommand();
            up.CommandText = "UPDATE Products SET ImagePath=$p WHERE Id=$i";
            up.Parameters.AddWithValue("$p", Path.Combine(_imagesDir, name));
            up.Parameters.AddWithValue("$i", id);
            up.ExecuteNonQuery();
        }
        SqliteConnection.ClearAllPools();
    }

    // ---------- Saklama politikası ----------
    private void Retain(string dir)
    {
        // Every error is swallowed, so retention never fails a backup that already succeeded.
        try
        {
            var s = Settings;
            List<BackupEntry> mias;
            lock (_lock)
                mias = [.. _st.History.Where(h => h.Ok && h.Verified && h.Kind == "otomatik"
                    && string.Equals(Path.GetDirectoryName(h.Path), dir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                    && File.Exists(h.Path))];
            // BackupRetention.ToDelete picks the entries to remove from the daily, weekly and
            // monthly keep counts and the local current time.
            foreach (var e in CalleLix.Application.BackupRetention.ToDelete(mias, h => h.AtUtc,
                         s.KeepDaily, s.KeepWeekly, s.KeepMonthly, _now().ToLocalTime()))
            {
                try
                {
                    // The history entry is removed only after the file was deleted; an IOException
                    // leaves both in place.
                    File.Delete(e.Path);
                    lock (_lock) _st.History.RemoveAll(h => h.Id == e.Id);
                }
                catch (IOException) { }
            }
            Save();
        }
        catch (Exception) { }
    }

    // ---------- Arkaplan tetikleri ----------
    private bool Due(string trigger, DateTime? last, BackupSettings s, DateTime nowLocal)
    {
        // The exit and day-end triggers depend only on their switches, not on the time of the last
        // backup.
        if (trigger == "çıkış") return s.OnExit;
        if (trigger == "gün sonu") return s.OnDayEnd;
        var lastLocal = last?.ToLocalTime();
        // Interval rule: due when there is no earlier backup or at least IntervalHours have
        // passed. For example, with 6 hours, a last backup at 08:00 is due again at 14:00.
        if (s.IntervalHours > 0)
        {
            if (lastLocal == null || nowLocal - lastLocal >= TimeSpan.FromHours(s.IntervalHours))
                return true;
        }
        // Daily rule: due once the local time passes DailyTime and no backup exists yet for
        // today's local date. For example, with "21:00" and a last backup yesterday, a check at
        // 21:00 today is due.
        if (s.AutoDaily
            && TimeSpan.TryParse(s.DailyTime, out var dt) && nowLocal.TimeOfDay >= dt
            && (lastLocal == null || lastLocal.Value.Date < nowLocal.Date))
            return true;
        return false;
    }

    /// <summary>Tetiğe göre vadesi gelen otomatik yerel ve harici yedekleri alır.
    /// Harici aygıt takılı değilse yedek beklemeye alınır; hatalar yutulur.</summary>
    public async Task<IReadOnlyList<BackupEntry>> RunAutoIfDueAsync(string trigger, CancellationToken ct)
    {
        // Local and external targets are checked separately and may both produce a backup in one
        // call.
        var made = new List<BackupEntry>();
        try
        {
            var s = Settings;
            var nowL = _now().ToLocalTime();
            // History is newest first, so FirstOrDefault finds the latest successful automatic
            // local or external backup.
            var hist = History().Where(h => h.Ok && h.Kind == "otomatik").ToList();

            var localDir = string.IsNullOrWhiteSpace(s.LocalDir) ? DefaultLocalDir : s.LocalDir;
            // Uses the configured folder, or DefaultLocalDir when it is blank.
            if (s.LocalAuto && Due(trigger, hist.FirstOrDefault(h => !h.External)?.AtUtc, s, nowL))
            {
                // Called without a user, so the permission check is skipped; a failure is
                // swallowed here but was already recorded in history by CreateAsync.
                try { made.Add(await CreateAsync(localDir, "otomatik", null, null, ct)); }
                catch (PosException) { }
            }

            // The pending flag forces an attempt regardless of Due, so a backup missed while the
            // drive was away runs when the drive comes back.
            if (s.ExternalAuto && !string.IsNullOrEmpty(s.ExternalVolumeId)
                && (s.ExternalPending || Due(trigger, hist.FirstOrDefault(h => h.External)?.AtUtc, s, nowL)))
            {
                // Finds the configured volume by id among the currently attached targets.
                var t = Targets().FirstOrDefault(x => x.Id == s.ExternalVolumeId);
                if (t == null)
                {
                    // Sets the pending flag only once, so the state file is not rewritten on every
                    // call while the drive is missing.
                    if (!s.ExternalPending)
                    { lock (_lock) { _st.Settings = _st.Settings with { ExternalPending = true }; } Save(); }
                }
                else
                {
                    try
                    {
                        made.Add(await CreateAsync(Path.Combine(t.Root, s.ExternalSubDir), "otomatik", null, null, ct));
                        // A successful external backup clears the pending flag.
                        lock (_lock) { _st.Settings = _st.Settings with { ExternalPending = false }; }
                        Save();
                    }
                    catch (PosException) { }
                }
            }
        }
        catch (Exception) { }
        // Returns only the backups that succeeded; every other failure in this method has been
        // swallowed.
        return made;
    }

    // ---------- Hatırlatıcı (USB yaşı) ----------
    public ReminderStatus Reminder(DateTime? nowUtc = null)
    {
        // Reminder only reads settings and history; it changes no state.
        var s = Settings;
        var now = nowUtc ?? _now();
        // History is newest first, so FirstOrDefault gives the latest verified external and
        // non-external backups.
        var hist = History().Where(h => h.Ok && h.Verified).ToList();
        var lastExt = hist.FirstOrDefault(h => h.External)?.AtUtc;
        var lastAny = hist.FirstOrDefault(h => !h.External)?.AtUtc;
        // A ReminderDays of zero or less turns the reminder off but still reports the last times.
        if (s.ReminderDays <= 0)
            return new ReminderStatus(false, null, lastExt, lastAny);
        if (lastExt == null)
            return new ReminderStatus(true,
                "Henüz harici (USB/harici disk) yedek alınmamış. Bilgisayarınızın kendi diskindeki yedek, disk arızasına karşı yeterli değildir; verilerinizi korumak için USB belleğinize bir yedek almanızı öneriyoruz.",
                null, lastAny);
        // Days are truncated. For example, 7.9 days gives 7, which with ReminderDays 7 triggers
        // the reminder.
        int gun = (int)(now - lastExt.Value).TotalDays;
        if (gun < s.ReminderDays)
            return new ReminderStatus(false, null, lastExt, lastAny);
        return new ReminderStatus(true,
            $"Son harici yedeklemeniz {gun} gün önce gerçekleştirildi. Verilerinizi korumak için USB belleğinize yeni bir yedek almanızı öneriyoruz.",
            lastExt, lastAny);
    }

    // ------------------- Yardımcılar -------------------

    private static readonly byte[] KeyEntropy = Encoding.UTF8.GetBytes("CalleLix.BackupKey.v1");
    /// <summary>
    /// Compared with lower-cased extensions when archiving and when extracting.
    /// </summary>
    private static readonly string[] ImageExts = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".svg", ".ico"];
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; used for both the state file
    /// and the manifest.
    /// </summary>
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Format must be 1 when read; Files maps each "images/&lt;name&gt;" entry to its SHA-256, and
    /// the counts come from the sanitized copy.
    /// </summary>
    private sealed record Manifest(int Format, string BusinessId, string BusinessName, DateTime CreatedUtc,
        string AppVersion, string Schema, bool IsDemo, string DbSha256, Dictionary<string, string> Files,
        int Products, int Sales, int Accounts, int Users, int Lots, int Bundles);

    /// <summary>
    /// The whole persisted content of the state file; the default settings apply when the file is
    /// missing or unreadable.
    /// </summary>
    private sealed class State
    {
        public BackupSettings Settings { get; set; } = new BackupSettings();
        public List<BackupEntry> History { get; set; } = new List<BackupEntry>();
    }

    /// <summary>
    /// Owns the extraction folder; Dispose deletes it and ignores any error.
    /// </summary>
    private sealed class Extracted : IDisposable
    {
        public string Dir;
        public Manifest Manifest;
        public string DbPath;

        public Extracted(string dir, Manifest m, string db)
        {
            Dir = dir;
            Manifest = m;
            DbPath = db;
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
