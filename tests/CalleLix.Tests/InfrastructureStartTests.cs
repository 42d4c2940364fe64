/*
 * Runs the infrastructure services against a real SQLite file made by
 * PosDbContextFactory.Initialize in a fresh temp folder for each test. The tests cover migrations,
 * sign-in and lockout, settings, catalogue, categories, terminals, terminal stamping of rows and
 * the sync outbox. Every test builds its services on the shared factory _f. Tests that need a
 * signed-in owner get one from OwnerAsync, which HqTests also calls to prepare branch databases.
 * Dispose clears SQLite's connection pools before removing the folder, so pooled handles don't
 * block the delete.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Tests;

/// <summary>
/// Start and sign-in on a real SQLite file, set up by PosDbContextFactory.Initialize as the server does.
/// </summary>
public sealed class InfrastructureStartTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "callelix-test-" + Guid.NewGuid().ToString("N"));
    private readonly string _db;
    private readonly PosDbContextFactory _f;

    public InfrastructureStartTests()
    {
        _db = Path.Combine(_dir, "callelix.db");
        // The file is created and migrated before any context opens it, the same way the server
        // prepares its database.
        PosDbContextFactory.Initialize(_db);
        _f = new PosDbContextFactory(PosDbContextFactory.Options(_db));
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        // An IOException from a handle that is still open is ignored, and the folder is left
        // behind.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private string Schema()
    {
        // Pooling=False makes this connection release the file as soon as it is disposed, instead
        // of lingering in the pool between the two schema reads.
        using var c = new SqliteConnection($"Data Source={_db};Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        // Joins every stored CREATE statement, ordered by object name, into one string. Two calls
        // can then be compared as text to detect any schema change.
        cmd.CommandText = "SELECT group_concat(sql, ';') FROM (SELECT sql FROM sqlite_master WHERE sql IS NOT NULL ORDER BY name)";
        return (string)cmd.ExecuteScalar()!;
    }

    private Task<SessionUser> OwnerAsync() => OwnerAsync(_f);

    /// <summary>First run: the owner is created and signed in (also used by the other infrastructure test files).</summary>
    internal static async Task<SessionUser> OwnerAsync(PosDbContextFactory f)
    {
        var auth = new AuthService(f);
        // Fixed credentials are used. The login must succeed, which the null-forgiving operator
        // assumes.
        await auth.CreateOwnerAsync("patron", "İşletme Sahibi", "gizli123");
        return (await auth.LoginAsync("patron", "gizli123"))!;
    }

    [Fact]
    public void Initialize_applies_both_migrations_and_a_second_run_changes_nothing()
    {
        using (var db = _f.CreateDbContext())
        {
            // Exactly two migrations are defined, and every one of them is applied.
            Assert.Equal(2, db.Database.GetMigrations().Count());
            Assert.Equal(db.Database.GetMigrations(), db.Database.GetAppliedMigrations());
        }
        // Every table the raw-SQL data move counts exists under the name it uses.
        Assert.Equal(19 + 4, DataImport.Snapshot(_db, readOnly: true).Count);

        // A second Initialize on the migrated file must leave the schema text identical and must
        // not create a backups folder.
        var before = Schema();
        PosDbContextFactory.Initialize(_db);
        Assert.Equal(before, Schema());
        Assert.False(Directory.Exists(Path.Combine(_dir, "backups")));
    }

    [Fact]
    public async Task First_run_creates_owner_who_logs_in_and_adds_staff_with_pin()
    {
        var auth = new AuthService(_f);
        var staff = new StaffService(_f);
        Assert.False(await auth.HasUsersAsync());

        await auth.CreateOwnerAsync("Patron", "İşletme Sahibi", "gizli123");
        // " PATRON", with a leading space and different case, still signs in the owner created as
        // "Patron". Login therefore trims the name and ignores case.
        var owner = await auth.LoginAsync(" PATRON", "gizli123");
        Assert.Equal(Role.Owner, owner!.Role);
        // A wrong password returns null instead of throwing.
        Assert.Null(await auth.LoginAsync("patron", "yanlis99"));

        // Creates a cashier with password kasa1234 and PIN 4826, with the owner as the acting
        // user. The returned id is compared after the PIN login.
        var id = await staff.CreateAsync(new StaffInput("ayse", "Ayşe Kasiyer", Role.Cashier, true, null), "kasa1234", "4826", owner);
        Assert.Equal(id, (await staff.LoginWithPinAsync("ayse", "4826"))!.Id);
        // A PIN that is one digit off is rejected with null.
        Assert.Null(await staff.LoginWithPinAsync("ayse", "4827"));
    }

    [Fact]
    public async Task Fifth_wrong_password_locks_even_the_right_one()
    {
        var auth = new AuthService(_f);
        await auth.CreateOwnerAsync("patron", "İşletme Sahibi", "gizli123");
        // Each of the five failures returns null. The sixth attempt, even with the correct
        // password, throws PosException instead of signing in.
        for (var i = 0; i < 5; i++) Assert.Null(await auth.LoginAsync("patron", "yanlis99"));
        await Assert.ThrowsAsync<PosException>(() => auth.LoginAsync("patron", "gizli123"));
    }

    [Fact]
    public async Task Settings_are_saved_and_read_back()
    {
        var settings = new SettingsService(_f);
        // The with expression copies the current settings and changes four fields. A null actor is
        // passed.
        await settings.SaveAsync((await settings.GetAsync()) with
            { BusinessName = "Çarşı Market", PaperWidthMm = 58, AutoPrint = true, DayStartHour = 4 }, null);
        var back = await settings.GetAsync();
        Assert.Equal(("Çarşı Market", 58, true, 4), (back.BusinessName, back.PaperWidthMm, back.AutoPrint, back.DayStartHour));
    }

    [Fact]
    public async Task Device_settings_stay_with_their_terminal_when_per_terminal()
    {
        // With perTerminalDevices, device settings such as PrinterName are stored per current
        // TerminalScope.
        var settings = new SettingsService(_f, perTerminalDevices: true);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        using (TerminalScope.Use(a))
            await settings.SaveAsync((await settings.GetAsync()) with { PrinterName = "Ön kasa yazıcısı" }, null);
        // Terminal b never saved anything, so it sees the empty default printer name, not terminal
        // a's.
        using (TerminalScope.Use(b)) Assert.Equal("", (await settings.GetAsync()).PrinterName);
        using (TerminalScope.Use(a)) Assert.Equal("Ön kasa yazıcısı", (await settings.GetAsync()).PrinterName);
    }

    [Fact]
    public async Task Product_is_saved_found_by_barcode_and_text_and_its_barcode_stays_unique()
    {
        var catalog = new CatalogService(_f);
        // The barcode is padded with spaces, and the stock is fractional at 12.5.
        var p = await catalog.SaveProductAsync(new Product
            { Name = "Şeker Küp 1 kg", Barcode = " 8690000000011 ", StockCode = "SK1", SalePrice = 54.90m, VatRate = 1, Stock = 12.5m }, null);

        // The lookup with the unpadded barcode finds the product, so saving trims the barcode.
        Assert.Equal(p.Id, (await catalog.FindByBarcodeAsync("8690000000011"))!.Id);
        // The lower-case search "seker kup", without Turkish letters, finds "Şeker Küp 1 kg".
        Assert.Equal(p.Id, Assert.Single(await catalog.GetProductsAsync(new ProductFilter("seker kup"))).Id);
        // The service rejects a second product with the same barcode by throwing
        // DuplicateBarcodeException.
        await Assert.ThrowsAsync<DuplicateBarcodeException>(() =>
            catalog.SaveProductAsync(new Product { Name = "Başka ürün", Barcode = "8690000000011" }, null));
        // Amounts are stored ×10 000, the scale the raw-SQL totals divide by.
        Assert.Equal(12.5m, DataImport.Snapshot(_db, readOnly: true)["Products.Stock"]);
    }

    [Fact]
    public async Task Database_refuses_a_second_product_with_the_same_barcode_but_not_without_one()
    {
        await using (var db = _f.CreateDbContext())
        {
            // Two products without a barcode save without error, so uniqueness does not apply to
            // missing barcodes.
            db.Products.AddRange(new Product { Name = "A" }, new Product { Name = "B" });
            await db.SaveChangesAsync();
        }
        await using var db2 = _f.CreateDbContext();
        db2.Products.AddRange(new Product { Name = "C", Barcode = "1" }, new Product { Name = "D", Barcode = "1" });
        // Going straight through the context, two products with barcode "1" fail at SaveChanges
        // with DbUpdateException, which shows the database enforces uniqueness itself.
        await Assert.ThrowsAsync<DbUpdateException>(() => db2.SaveChangesAsync());
    }

    [Fact]
    public async Task Categories_are_saved_renamed_and_moved()
    {
        var owner = await OwnerAsync();
        var cats = new CategoryService(_f);
        // A null id creates a category and returns its id. Passing that id again, as on the rename
        // two lines below, renames the category.
        var drinks = await cats.SaveAsync(null, "İçecek", owner);
        var snacks = await cats.SaveAsync(null, "Atıştırmalık", owner);
        await cats.SaveAsync(drinks, "Soğuk İçecek", owner);
        // Moving snacks by -1 puts it ahead of drinks. ListAsync returns categories in position
        // order: Atıştırmalık, then Soğuk İçecek.
        await cats.MoveAsync(snacks, -1, owner);

        Assert.Equal(["Atıştırmalık", "Soğuk İçecek"], (await cats.ListAsync()).Select(c => c.Name));
    }

    [Fact]
    public async Task Terminals_are_registered_renamed_and_deactivated()
    {
        var owner = await OwnerAsync();
        var terms = new TerminalService(_f);
        // New terminals are named Kasa 1 and Kasa 2 in the order they register.
        var t1 = await terms.EnsureAsync("cihaz-1", "PC1");
        var t2 = await terms.EnsureAsync("cihaz-2", "PC2");
        Assert.Equal(("Kasa 1", "Kasa 2"), (t1.Name, t2.Name));
        // The same device key returns the same terminal and updates its machine name, which is
        // checked at the end.
        Assert.Equal(t1.Id, (await terms.EnsureAsync("cihaz-1", "PC1-yeni")).Id);

        await terms.RenameAsync(t2.Id, "Arka Kasa", owner);
        await terms.SetActiveAsync(t2.Id, false, owner);
        // Deactivating the terminal that is the current scope throws PosException. Deactivating t2
        // just above, outside any scope, succeeds.
        using (TerminalScope.Use(t1.Id))
            await Assert.ThrowsAsync<PosException>(() => terms.SetActiveAsync(t1.Id, false, owner));

        var list = await terms.ListAsync();
        Assert.Equal(("Arka Kasa", false), list.Where(t => t.Id == t2.Id).Select(t => (t.Name, t.IsActive)).Single());
        Assert.Equal("PC1-yeni", list.Single(t => t.Id == t1.Id).MachineName);
    }

    [Fact]
    public async Task New_rows_carry_the_current_terminal_and_the_first_terminal_adopts_ownerless_ones()
    {
        var user = Guid.NewGuid();
        await using (var db = _f.CreateDbContext())
        {
            // This shift is saved outside any TerminalScope, before any terminal exists, so it has
            // no terminal.
            db.Shifts.Add(new Shift { UserId = user });
            await db.SaveChangesAsync();
        }
        var terms = new TerminalService(_f);
        // Registering the first terminal gives it the shift that has no terminal. The second
        // terminal gets none.
        var t1 = await terms.EnsureAsync("cihaz-1", "PC1");
        var t2 = await terms.EnsureAsync("cihaz-2", "PC2");
        // Rows saved inside a scope are stamped with that scope's terminal.
        using (TerminalScope.Use(t2.Id))
        {
            await using var db = _f.CreateDbContext();
            db.Shifts.Add(new Shift { UserId = user });
            await db.SaveChangesAsync();
        }

        await using var read = _f.CreateDbContext();
        // In OpenedAt order, the first shift now belongs to t1 and the second to t2.
        Assert.Equal(new Guid?[] { t1.Id, t2.Id }, await read.Shifts.OrderBy(s => s.OpenedAt).Select(s => s.TerminalId).ToListAsync());
    }

    [Fact]
    public async Task Enrolled_branch_queues_product_changes_but_not_those_from_hq()
    {
        // Switches the outbox on for this database file.
        SyncOutboxState.Set(_db, true);
        // Saving through CatalogService while the outbox is on queues a product row.
        var p = await new CatalogService(_f).SaveProductAsync(new Product { Name = "Çay 500 g", SalePrice = 120m }, null);
        await using (var db = _f.CreateDbContext())
        using (SyncOutboxState.FromHq())
        {
            db.Products.Add(new Product { Name = "Merkezden gelen" });
            await db.SaveChangesAsync();
        }

        await using var read = _f.CreateDbContext();
        // Exactly one outbox row exists, and it belongs to the product saved through
        // CatalogService.
        var row = Assert.Single(await read.SyncOutbox.ToListAsync());
        Assert.Equal(("product", p.Id), (row.Kind, row.EntityId));
        // The payload is SyncProduct JSON that carries the saved price.
        Assert.Equal(120m, SyncJson.Read<SyncProduct>(row.Payload)!.SalePrice);
    }
}
