/*
 * Integration tests that run the day-end, backup and Backup Centre services against a fresh SQLite
 * file in a temporary folder of their own. The constructor initializes the database first, then
 * builds the context factory, the settings and the backup service in that order, because each
 * later service takes the earlier ones. Dispose clears pooled connections before it deletes the
 * folder. Helpers create an owner login, add products, read product names back and flip a byte in
 * a file. Each test seeds its own data through them and asserts exact figures or refusals.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Reporting;
using CalleLix.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Tests;

/// <summary>
/// Day-end report and close, the plain backup and the Backup Centre, on a real SQLite file set up by
/// PosDbContextFactory.Initialize, with the services built as ServerHost builds them.
/// </summary>
public sealed class ReportsAndBackupTests : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps test runs from sharing a database.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "callelix-test-" + Guid.NewGuid().ToString("N"));
    private readonly string _db;
    private readonly PosDbContextFactory _f;
    private readonly SettingsService _settings;
    private readonly BackupService _backups;

    public ReportsAndBackupTests()
    {
        _db = Path.Combine(_dir, "callelix.db");
        // The schema is created in the file before any context opens it.
        PosDbContextFactory.Initialize(_db);
        _f = new PosDbContextFactory(PosDbContextFactory.Options(_db));
        _settings = new SettingsService(_f, null, perTerminalDevices: true);
        // Backups go under the test folder, so Dispose removes them too.
        _backups = new BackupService(_f, _settings, _db, Path.Combine(_dir, "backups"));
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, which would make the delete fail. A
        // remaining IOException is ignored so that cleanup never fails a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Builds a new Backup Centre on each call; its data and images folders lie under the test
    /// folder.
    /// </summary>
    private BackupCenterService Center() =>
        new(_f, _settings, _backups, _db, dataDir: _dir, imagesDir: Path.Combine(_dir, "images"));

    private async Task<SessionUser> OwnerAsync()
    {
        var auth = new AuthService(_f);
        // Creates the owner, then logs in with the same credentials. The ! assumes that this login
        // succeeds.
        await auth.CreateOwnerAsync("patron", "İşletme Sahibi", "gizli123");
        return (await auth.LoginAsync("patron", "gizli123"))!;
    }

    private async Task AddProductAsync(string name)
    {
        await using var db = _f.CreateDbContext();
        // The restore tests tell states apart by product name only.
        db.Products.Add(new Product { Name = name, SalePrice = 10m });
        await db.SaveChangesAsync();
    }

    private async Task<List<string>> ProductNamesAsync()
    {
        await using var db = _f.CreateDbContext();
        // Sorted by name so that list assertions can compare exactly.
        return await db.Products.OrderBy(p => p.Name).Select(p => p.Name).ToListAsync();
    }

    /// <summary>Flips one byte in the middle of the file.</summary>
    private static void Tamper(string file)
    {
        var bytes = File.ReadAllBytes(file);
        // XOR with a nonzero value always changes the byte.
        bytes[bytes.Length / 2] ^= 0x5A;
        File.WriteAllBytes(file, bytes);
    }

    private static Sale NewSale(Guid user, Guid shift, DateTime at, long seq, SaleStatus status, PaymentMethod method,
        decimal qty, decimal price, decimal? unitCost)
    {
        // The total is qty × price, with 20% VAT included in it.
        var total = qty * price;
        var sale = new Sale
        {
            ReceiptSeq = seq, CreatedAt = at, Status = status, UserId = user, ShiftId = shift,
            Subtotal = total, Total = total, VatTotal = Money.VatIncluded(total, 20),
        };
        // One line and one payment per sale, each equal to the total. The product name carries the
        // receipt number.
        sale.Lines.Add(new SaleLine { SaleId = sale.Id, ProductId = Guid.NewGuid(), ProductName = "Ürün " + seq,
            Quantity = qty, UnitPrice = price, VatRate = 20, Total = total, UnitCost = unitCost });
        sale.Payments.Add(new Payment { SaleId = sale.Id, Method = method, Amount = total });
        return sale;
    }

    /// <summary>
    /// One closed shift (opening 200) with a cash sale of 2 × 50 at unit cost 30, a card sale of 50
    /// with no recorded cost, and a cancelled sale, the way the checkout stores them.
    /// </summary>
    private async Task SeedDayAsync(Guid user, DateTime fromUtc)
    {
        await using var db = _f.CreateDbContext();
        // Opening 200 plus the 100 cash sale gives the expected 300, and it is counted exactly, so
        // the difference is 0.
        var shift = new Shift { UserId = user, OpenedAt = fromUtc.AddHours(1), OpeningCash = 200m,
            ClosedAt = fromUtc.AddHours(12), ClosedByUserId = user, ExpectedCash = 300m, CountedCash = 300m };
        db.Shifts.Add(shift);
        var cash = NewSale(user, shift.Id, fromUtc.AddHours(2), 1, SaleStatus.Completed, PaymentMethod.Cash, 2, 50m, 30m);
        db.Sales.AddRange(cash,
            NewSale(user, shift.Id, fromUtc.AddHours(3), 2, SaleStatus.Completed, PaymentMethod.CardExternalManual, 1, 50m, null),
            NewSale(user, shift.Id, fromUtc.AddHours(4), 3, SaleStatus.Cancelled, PaymentMethod.Cash, 1, 20m, 5m));
        // Only the cash sale gets a SaleCash movement, of 100.
        db.CashMovements.Add(new CashMovement { ShiftId = shift.Id, SaleId = cash.Id, Type = CashMovementType.SaleCash,
            Amount = 100m, UserId = user, CreatedAt = fromUtc.AddHours(2) });
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Day_end_report_of_a_known_day_adds_up_its_sales_and_the_day_closes_once()
    {
        var owner = await OwnerAsync();
        var dayEnd = new DayEndService(_f, _settings);
        // Yesterday is a finished day. fromUtc is the start of its business-day window for the
        // configured DayStartHour.
        var day = (await dayEnd.TodayAsync()).AddDays(-1);
        var fromUtc = BusinessDay.Window(day, day, (await _settings.GetAsync()).DayStartHour).FromUtc;
        await SeedDayAsync(owner.Id, fromUtc);
        var customer = await new AccountService(_f, null).CreateAsync(new AccountInput("", "Ege Gıda", AccountType.Customer,
            null, null, null, null, null, false, 0m, 30, true, null), 0m, owner);
        var finance = new FinanceService(_f);
        var bank = await finance.SaveBankAccountAsync(new BankAccount { Name = "Vadesiz", BankName = "Ziraat" }, owner);
        // A bank collection of 70 inside the day, which the report counts as CardCollections.
        await finance.RecordAsync(new FinanceInput(FinanceKind.Collection, customer, FinanceChannel.Bank, 70m,
            fromUtc.AddHours(5), null, [], bank.Id, Guid.NewGuid()), owner);

        var r = await dayEnd.BuildAsync(new DayQuery(day, day), owner);
        // Two completed sales: 100 + 50 = 150 net, of which 100 cash and 50 card. The cancelled
        // sale of 20 only raises the cancelled count.
        Assert.Equal((2, 1, 150m, 100m, 50m), (r.SaleCount, r.CancelledCount, r.NetSales, r.CashSales, r.CardSales));
        Assert.Equal(70m, r.CardCollections);
        Assert.Equal((300m, 300m, 0m), (r.ExpectedCash, r.CountedCash, r.CashDifference));
        // The cost is 2 × 30 = 60 from the cash sale. The card sale's null UnitCost counts as one
        // missing-cost line.
        Assert.Equal((60m, 1), (r.CostTotal, r.MissingCostLines));

        var closed = await dayEnd.CloseDayAsync(day, "Gün tamam", false, owner);
        Assert.Equal((day, 2, 150m, 300m), (closed.BusinessDate, closed.SaleCount, closed.NetSales, closed.ExpectedCash));
        // After closing, the report carries the close record.
        Assert.NotNull((await dayEnd.BuildAsync(new DayQuery(day, day), owner)).Close);
        // Closing the same day a second time is refused.
        await Assert.ThrowsAsync<PosException>(() => dayEnd.CloseDayAsync(day, null, false, owner));
    }

    [Fact]
    public async Task Closing_a_day_takes_the_day_end_backup_unless_it_is_turned_off()
    {
        var owner = await OwnerAsync();
        var center = Center();
        var dayEnd = new DayEndService(_f, _settings, center);
        var day = await dayEnd.TodayAsync();

        // A past day that has not been closed yet.
        await dayEnd.CloseDayAsync(day.AddDays(-3), null, false, owner);
        // The first close leaves exactly one successful automatic backup entry.
        Assert.Single(center.History(), h => h.Ok && h.Kind == "otomatik");

        await center.SaveSettingsAsync(center.Settings with { OnDayEnd = false }, owner);
        await dayEnd.CloseDayAsync(day.AddDays(-4), null, false, owner);
        // With OnDayEnd off, the second close adds no automatic entry, so the count stays at one.
        Assert.Single(center.History(), h => h.Kind == "otomatik");
    }

    [Fact]
    public async Task Daily_summary_of_a_finished_day_matches_the_day_end_report_and_is_kept_for_reuse()
    {
        var owner = await OwnerAsync();
        var dayEnd = new DayEndService(_f, _settings);
        var day = (await dayEnd.TodayAsync()).AddDays(-2);
        var h = (await _settings.GetAsync()).DayStartHour;
        var (from, to) = BusinessDay.Window(day, day, h);
        await SeedDayAsync(owner.Id, from);

        await using var db = _f.CreateDbContext();
        // The first call fills ReportDays. The second, with products, must agree with it and must
        // not add a row, as the count of 1 below checks.
        await DailySummary.LoadAsync(db, from, to, h);
        var a = (await DailySummary.LoadAsync(db, from, to, h, products: true))[day];
        var r = await dayEnd.BuildAsync(new DayQuery(day, day), owner);
        // The stored summary must match the live day-end report field by field.
        Assert.Equal((r.SaleCount, r.CancelledCount, r.NetSales, r.CashSales, r.CardSales, r.CostTotal),
            (a.Sales, a.Cancelled, a.Net, a.Cash, a.Card, a.Cost));
        // One missing-cost line, as in the day-end report, and two product entries for the day.
        Assert.Equal((1, 2), (a.Missing, a.Products.Count));
        Assert.Equal(1, await db.ReportDays.CountAsync());
    }

    [Fact]
    public async Task Backup_is_created_verified_and_restored_over_later_changes()
    {
        var owner = await OwnerAsync();
        await AddProductAsync("Çay");
        var backup = await _backups.CreateAsync("Elle", owner);
        Assert.True((await _backups.VerifyAsync(backup.Path)).Verified);

        await AddProductAsync("Kahve");
        // Kahve was added after the backup, so the restore must drop it. The returned safety
        // figures show the 2 products present just before the restore.
        var safety = await _backups.RestoreAsync(backup.Path, owner);

        Assert.Equal(2, safety.Products);
        Assert.Equal(["Çay"], await ProductNamesAsync());
    }

    [Fact]
    public async Task Tampered_backup_fails_verification_and_is_not_restored()
    {
        var owner = await OwnerAsync();
        await AddProductAsync("Çay");
        var backup = await _backups.CreateAsync("Elle", owner);
        Tamper(backup.Path);

        // Verification reports false instead of throwing, while the restore throws PosException.
        Assert.False((await _backups.VerifyAsync(backup.Path)).Verified);
        await Assert.ThrowsAsync<PosException>(() => _backups.RestoreAsync(backup.Path, owner));
    }

    [Fact]
    public async Task Backup_centre_backup_is_created_inspected_and_restored_with_its_recovery_key()
    {
        var owner = await OwnerAsync();
        await AddProductAsync("Çay");
        var center = Center();
        // Written into a usb folder under the test directory. Error holds the message if Ok or
        // Verified is false.
        var entry = await center.CreateAsync(Path.Combine(_dir, "usb"), "elle", null, null, CancellationToken.None, owner);
        Assert.True(entry.Ok && entry.Verified, entry.Error);
        var key = center.GetOrCreateRecoveryKeyText();

        var preview = await center.InspectAsync(entry.Path, key, null, null, CancellationToken.None);
        // The preview shows one product, a supported schema and the same business as the current
        // database.
        Assert.Equal((1, true, true), (preview.Products, preview.SchemaSupported, preview.SameBusinessAsCurrent));

        await AddProductAsync("Kahve");
        // The restore reports its outcome through Ok and leaves a safety backup file on disk.
        var result = await center.RestoreAsync(entry.Path, key, null, owner, false, null, CancellationToken.None);
        Assert.True(result.Ok, result.Error);
        Assert.True(File.Exists(result.SafetyBackup));
        Assert.Equal(["Çay"], await ProductNamesAsync());
    }

    [Fact]
    public async Task Backup_centre_refuses_a_wrong_recovery_key_and_a_tampered_file()
    {
        var owner = await OwnerAsync();
        await AddProductAsync("Çay");
        var center = Center();
        var entry = await center.CreateAsync(Path.Combine(_dir, "usb"), "elle", null, null, CancellationToken.None, owner);
        // A correctly formatted key that belongs to no backup of this business.
        var wrong = RecoveryKey.Format(RecoveryKey.Generate());

        // Inspect throws for a wrong key, while RestoreAsync below reports the failure through Ok.
        await Assert.ThrowsAsync<PosException>(() => center.InspectAsync(entry.Path, wrong, null, null, CancellationToken.None));
        await AddProductAsync("Kahve");
        Assert.False((await center.RestoreAsync(entry.Path, wrong, null, owner, false, null, CancellationToken.None)).Ok);

        Tamper(entry.Path);
        Assert.False((await center.VerifyAsync(entry.Path, center.GetOrCreateRecoveryKeyText(), null, null, CancellationToken.None)).Ok);
        // Kahve is still present, so the refused restore left the database unchanged.
        Assert.Contains("Kahve", await ProductNamesAsync());
    }
}
