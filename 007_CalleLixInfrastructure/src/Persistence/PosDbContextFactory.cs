/*
 * Builds SQLite options for the POS context and readies a database file. Initialize creates the
 * file's folder, enables WAL, backs up before pending migrations, migrates, fills empty product
 * search keys, and records the branch-enrolled setting in SyncOutboxState. A failed backup throws
 * before Migrate, so the schema is left untouched.
 */
using CalleLix.Domain;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Persistence;

public sealed class PosDbContextFactory : IDbContextFactory<PosDbContext>
{
    private readonly DbContextOptions<PosDbContext> _options;
    public PosDbContextFactory(DbContextOptions<PosDbContext> options) => _options = options;
    public PosDbContext CreateDbContext() => new(_options);

    public static DbContextOptions<PosDbContext> Options(string dbPath)
    {
        var builder = new DbContextOptionsBuilder<PosDbContext>();
        // Foreign key enforcement is switched on per connection, and pooling is off, so each
        // context opens its own connection.
        builder.UseSqlite($"Data Source={dbPath};Foreign Keys=True;Pooling=False");
        return builder.Options;
    }

    private static void PreMigrationBackup(PosDbContext db, string dbPath)
    {
        // Skips a brand-new database, which has nothing applied yet and so nothing to lose, and
        // one that is already up to date.
        if (!db.Database.GetAppliedMigrations().Any() || !db.Database.GetPendingMigrations().Any()) return;

        var dir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbPath))!, "backups");
        var backup = Path.Combine(dir, $"guncelleme-oncesi-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        try
        {
            Directory.CreateDirectory(dir);
            db.Database.ExecuteSql($"VACUUM INTO {backup}");

            // The timestamp in each name sorts chronologically, so ordering by name descending and
            // skipping five keeps the five newest backups; failed deletes are ignored.
            foreach (var f in new DirectoryInfo(dir).GetFiles("guncelleme-oncesi-*.db")
                         .OrderByDescending(f => f.Name).Skip(5))
                try { f.Delete(); } catch { }
        }
        catch (Exception ex)
        {
            try
            {
                if (File.Exists(backup)) File.Delete(backup);
            }
            catch { }

            throw new InvalidOperationException(
                "Güncelleme öncesi veritabanı yedeği alınamadı; verinizi korumak için " +
                "veritabanı güncellenmedi. Diskte yeterli boş yer olduğundan emin olup " +
                "yeniden açın. Ayrıntı: " + ex.Message, ex);
        }
    }

    public static void Initialize(string dbPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);

        using var db = new PosDbContext(Options(dbPath));

        db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");

        PreMigrationBackup(db, dbPath);

        db.Database.Migrate();

        // Products with an empty search key get one from the normalized name plus stock code, and
        // SaveChanges runs only if there were any.
        var orphans = db.Products.Where(p => p.SearchKey == "").ToList();
        foreach (var p in orphans)
            p.SearchKey = TextNormalizer.Normalize(p.Name + " " + p.StockCode);
        if (orphans.Count > 0) db.SaveChanges();

        SyncOutboxState.Set(dbPath,
            db.Settings.AsNoTracking().Any(s => s.Key == "Branch.Enrolled" && s.Value == "True"));
    }
}
