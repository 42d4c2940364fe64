/*
 * Moves a till database into an empty central database and returns a Report with a success flag
 * and log lines. Run checks the source with Snapshot, refuses a central file that already holds
 * data, and copies the source into a temporary file next to the target. The copy goes through
 * PosDbContextFactory.Initialize and is measured again; only if every figure except AuditLogs
 * matches is the copy renamed into the target path. Pools are cleared before measuring and before
 * the file moves.
 */
using Microsoft.Data.Sqlite;

namespace CalleLix.Infrastructure.Persistence;

/// <summary>
/// Bir kasanın veritabanını boş merkez kuruluma taşır: SQLite'ın canlı kopyalama arayüzüyle
/// geçici bir kopya alınır, kayıt sayıları ve tutar toplamları kaynakla karşılaştırılır;
/// merkez yalnız bu denetimden geçmiş kopyayla değiştirilir, önceki dosya tarihli saklanır.
/// </summary>
public static class DataImport
{
    /// <summary>
    /// Snapshot counts only the tables in this list that exist in the file; a missing table has no
    /// key at all.
    /// </summary>
    private static readonly string[] Tables =
    {
        "Users", "Products", "Categories", "Sales", "SaleLines", "Payments", "StockMovements",
        "CashMovements", "Shifts", "Accounts", "AccountTransactions", "Refunds", "RefundLines",
        "SerialUnits", "SerialEvents", "HeldCarts", "DayCloses", "AuditLogs", "Terminals",
    };
    /// <summary>
    /// The text before the dot names the table that must exist; the "Cari" prefix is mapped to
    /// AccountTransactions in Snapshot.
    /// </summary>
    private static readonly (string Name, string Sql)[] Sums =
    {
        ("Sales.Total", "SELECT COALESCE(SUM(\"Total\"),0) FROM \"Sales\""),
        ("Payments.Amount", "SELECT COALESCE(SUM(\"Amount\"),0) FROM \"Payments\""),
        ("Products.Stock", "SELECT COALESCE(SUM(\"Stock\"),0) FROM \"Products\""),
        ("Cari.Net", "SELECT COALESCE(SUM(\"Debit\"),0) - COALESCE(SUM(\"Credit\"),0) FROM \"AccountTransactions\""),
    };

    /// <summary>
    /// Rejected preconditions return a failed Report instead of throwing; now is used only to name
    /// the saved previous target.
    /// </summary>
    public static Report Run(string sourceDb, string targetDb, DateTime now)
    {
        var log = new List<string>();
        // Normalising both paths lets the same-file check catch relative forms such as
        // "dir/../x.db" against "x.db", compared without regard to case.
        sourceDb = Path.GetFullPath(sourceDb);
        targetDb = Path.GetFullPath(targetDb);

        // Each failed Report carries every log line written so far plus the error line.
        Report Fail(string m) { log.Add("HATA: " + m); return new Report(false, log); }

        if (!File.Exists(sourceDb)) return Fail("Kaynak veritabanı bulunamadı: " + sourceDb);
        if (string.Equals(sourceDb, targetDb, StringComparison.OrdinalIgnoreCase))
            return Fail("Kaynak ve hedef aynı dosya olamaz.");

        Dictionary<string, decimal> before;
        try { before = Snapshot(sourceDb, readOnly: true); }
        catch (SqliteException e) { return Fail("Kaynak bir CalleLix veritabanı değil veya okunamıyor: " + e.Message); }
        // GetValueOrDefault yields 0 both for an empty Users table and for a missing one, so both
        // are rejected.
        if (before.GetValueOrDefault("Users") == 0) return Fail("Kaynakta personel yok; taşınacak veri bulunmuyor.");
        log.Add($"Kaynak: {sourceDb}");
        log.Add("Kaynak kayıtları: " + string.Join(", ", before.Select(kv => $"{kv.Key}={kv.Value:0.####}")));

        // Hedef doluysa (canlı veri var) ASLA ezilmez — iki işletmenin verisi sessizce
        // birleşmesin.
        if (File.Exists(targetDb))
        {
            // Only these three counts decide emptiness, so rows in other tables do not stop the
            // target from being replaced.
            var existing = Snapshot(targetDb, readOnly: true);
            if (existing.GetValueOrDefault("Users") > 0
                || existing.GetValueOrDefault("Sales") > 0
                || existing.GetValueOrDefault("Products") > 0)
            {
                return Fail("Merkez veritabanında zaten veri var (personel/ürün/satış). İki işletme verisi birleştirilmez; taşıma yalnızca boş merkeze yapılır.");
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(targetDb)!);
        // Leftover temp files, including SQLite's -wal and -shm sidecars from an earlier run, are
        // deleted so the backup starts from nothing.
        var work = targetDb + ".tasima-tmp";
        foreach (var f in new[] { work, work + "-wal", work + "-shm" })
            if (File.Exists(f)) File.Delete(f);

        using (var src = new SqliteConnection($"Data Source={sourceDb};Mode=ReadOnly;Pooling=False"))
        using (var dst = new SqliteConnection($"Data Source={work};Pooling=False"))
        {
            src.Open(); dst.Open();
            // The copy is compared against counts taken before this backup, so rows written to the
            // source in between make the import fail.
            src.BackupDatabase(dst);
        }

        // Bağlantı havuzunu sıfırla, şema/bütünlük denetimini DONMUŞ kopyada yap.
        PosDbContextFactory.Initialize(work);
        // Releases any pooled connection to the copy before it is measured and later renamed.
        SqliteConnection.ClearAllPools();
        var after = Snapshot(work, readOnly: true);
        // Keys found only in the copy are not checked; for example, Sales 120 before and 119 after
        // gives "Sales 120 → 119".
        var diffs = before
            .Where(kv => kv.Key != "AuditLogs" && after.GetValueOrDefault(kv.Key) != kv.Value)
            .Select(kv => $"{kv.Key} {kv.Value:0.####} → {after.GetValueOrDefault(kv.Key):0.####}")
            .ToList();
        if (diffs.Count > 0)
        {
            SqliteConnection.ClearAllPools();
            // The temporary copy stays on disk for inspection and is deleted at the start of the
            // next run.
            return Fail("Kopyada sayılar/toplamlar tutmadı, merkez değiştirilmedi: " + string.Join("; ", diffs) + " (geçici kopya: " + work + ")");
        }
        log.Add("Karşılaştırma: tüm kayıt sayıları ve tutar toplamları aynı.");

        // Bütünlük denetimi geçti — merkezin dosyasını kaynağın doğrulanmış kopyasıyla
        // DEĞİŞTİR. Eski dosya silinmez; tarihli kenara alınır.
        SqliteConnection.ClearAllPools(); // Windows dosyayı açık tutarsa taşıma olmaz
        if (File.Exists(targetDb))
        {
            // The previous file is kept under the pattern merkez-onceki-yyyyMMdd-HHmmss.db in the
            // target's folder.
            var keep = Path.Combine(Path.GetDirectoryName(targetDb)!, $"merkez-onceki-{now:yyyyMMdd-HHmmss}.db");
            File.Move(targetDb, keep);
            foreach (var sfx in new[] { "-wal", "-shm" })
                if (File.Exists(targetDb + sfx)) File.Move(targetDb + sfx, keep + sfx);
            log.Add("Merkezin önceki (boş) dosyası saklandı: " + keep);
        }
        // Sidecars are moved after the main file so they stay paired with it under the new name.
        File.Move(work, targetDb);
        foreach (var sfx in new[] { "-wal", "-shm" })
            if (File.Exists(work + sfx)) File.Move(work + sfx, targetDb + sfx);

        log.Add("Merkez veritabanı yerleştirildi: " + targetDb);
        log.Add("Kaynak dosyaya dokunulmadı. Eski kasa merkeze bağlandığında aynı cihaz kimliğiyle aynı kasa kaydını kullanır.");
        return new Report(true, log);
    }

    /// <summary>
    /// Throws SqliteException when Sales or __EFMigrationsHistory is missing; Run always passes
    /// readOnly true.
    /// </summary>
    public static Dictionary<string, decimal> Snapshot(string db, bool readOnly)
    {
        var r = new Dictionary<string, decimal>();
        using var con = new SqliteConnection($"Data Source={db};Pooling=False{(readOnly ? ";Mode=ReadOnly" : "")}");
        con.Open();
        var has = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var names = con.CreateCommand())
        {
            names.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
            using var rd = names.ExecuteReader(); while (rd.Read()) has.Add(rd.GetString(0));
        }
        // A SqliteException is thrown so the caller's catch reports a non-CalleLix file the same
        // way as an unreadable one.
        if (!has.Contains("Sales") || !has.Contains("__EFMigrationsHistory"))
            throw new SqliteException("CalleLix tabloları yok", 1);
        foreach (var t in Tables.Where(has.Contains))
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM \"{t}\"";
            // Counts are kept as decimal so they share one dictionary with the sums.
            r[t] = Convert.ToDecimal(cmd.ExecuteScalar());
        }
        foreach (var (name, sql) in Sums)
        {
            var tbl = name.Split('.')[0] == "Cari" ? "AccountTransactions" : name.Split('.')[0];
            if (!has.Contains(tbl)) continue;
            using var cmd = con.CreateCommand(); cmd.CommandText = sql;
            // Sums are divided by 10000, so a raw 1234500 is stored as 123.45.
            r[name] = Convert.ToDecimal(cmd.ExecuteScalar()) / 10000m;
        }
        return r;
    }

    /// <summary>
    /// Ok is true only when the copy has been placed at the target path.
    /// </summary>
    public sealed record Report(bool Ok, IReadOnlyList<string> Lines);
}
