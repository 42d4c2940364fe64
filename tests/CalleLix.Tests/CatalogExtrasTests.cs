/*
 * Exercises the catalogue add-on services, each test against its own SQLite file in a new
 * temporary folder. Dispose deletes that folder after clearing the connection pools. Only
 * CatalogService is built in the constructor; the other services are created inside the tests on
 * the same factory and so share that one database. ProductAsync makes products with VAT 20 and
 * defaults of price 50 and stock 0, and AccountAsync makes accounts with customer as the default
 * type. Most tests pair a successful call with a refused one that must throw PosException.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;
using Microsoft.Data.Sqlite;

namespace CalleLix.Tests;

/// <summary>
/// Campaigns, customer prices, serials and service cases, lots, sets, variants, extra fields and
/// label templates, on a real SQLite file set up by PosDbContextFactory.Initialize, with the
/// services built as ServerHost builds them.
/// </summary>
public sealed class CatalogExtrasTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "callelix-test-" + Guid.NewGuid().ToString("N"));
    private readonly PosDbContextFactory _f;
    private readonly CatalogService _catalog;

    public CatalogExtrasTests()
    {
        var db = Path.Combine(_dir, "callelix.db");
        PosDbContextFactory.Initialize(db);
        _f = new PosDbContextFactory(PosDbContextFactory.Options(db));
        _catalog = new CatalogService(_f, null);
    }

    public void Dispose()
    {
        // Pooled connections keep the file open, so they are cleared before deleting. A failed
        // delete is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private Task<Product> ProductAsync(string name, decimal price = 50m, decimal stock = 0m, bool serial = false) =>
        _catalog.SaveProductAsync(new Product { Name = name, SalePrice = price, VatRate = 20, Stock = stock, TrackSerial = serial }, null);

    private Task<Guid> AccountAsync(SessionUser by, string name, AccountType type = AccountType.Customer) =>
        new AccountService(_f, null).CreateAsync(new AccountInput("", name, type, null, null, null, null, null,
            false, 0m, 30, true, null), 0m, by);

    [Fact]
    public async Task Saved_campaign_prices_a_sale_line()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var campaigns = new CampaignService(_f);
        var p = await ProductAsync("Dondurma 500 ml", 80m);
        // A 25 percent campaign on this product, valid from today to seven days ahead.
        await campaigns.SaveAsync(null, new CampaignInput("Yaz İndirimi", CampaignKind.PercentOff, p.Id, null, 25m, 0, 0,
            DateTime.Today, DateTime.Today.AddDays(7), true), owner);

        // The sale screen asks for the live rules and prices each line with CampaignEngine.
        var hit = CampaignEngine.Best(new CampaignLine(p.Id, null, 2, 80m, 160m, false), await campaigns.ActiveRulesAsync(), DateTime.Now);
        // Two units at 80 make a 160 line, and 25 percent of 160 is the expected 40 discount.
        // After the line has only been priced, the list still shows the campaign as running with 0
        // uses.
        Assert.Equal(40m, hit!.Discount);
        Assert.Equal(("Geçerli", 0), (await campaigns.ListAsync(false)).Select(r => (r.State, r.TimesUsed)).Single());
    }

    [Fact]
    public async Task Customer_price_is_saved_and_resolved_for_that_customer_only()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var prices = new CustomerPriceService(_f);
        var p = await ProductAsync("Un 5 kg", 200m);
        var bakery = await AccountAsync(owner, "Fırın Ekmek");
        var other = await AccountAsync(owner, "Başka Müşteri");

        // A 10 percent customer rate on the 200 list price resolves to 180 for this customer only.
        // The other customer gets the list price with source liste.
        await prices.SetAsync(new CustomerPriceEntry(bakery, p.Id, null, 10m), owner.Id);

        Assert.Equal(180m, (await prices.PriceAsync(bakery, p.Id)).Price);
        Assert.Equal(new ResolvedPrice(200m, "liste"), await prices.PriceAsync(other, p.Id));
        // An entry that fills in both 150 and 5 is refused.
        await Assert.ThrowsAsync<PosException>(() => prices.SetAsync(new CustomerPriceEntry(bakery, p.Id, 150m, 5m), owner.Id));
    }

    [Fact]
    public async Task Serials_are_stocked_in_scanned_scrapped_and_traced()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var serials = new SerialService(_f);
        var p = await ProductAsync("Telefon X", 9000m, serial: true);

        // StockInAsync returns how many serials it registered, 2 here.
        Assert.Equal(2, await serials.StockInAsync(p.Id, ["IMEI-001", "IMEI-002"], "ilk parti", owner));
        // Scan text with spaces around it and in lower case still resolves to the stored IMEI-001
        // with no message.
        var scan = await serials.ResolveScanAsync(" imei-001 ");
        Assert.Equal((p.Id, "IMEI-001", null), (scan.Product.Id, scan.Pick.Serial, scan.Message));

        // Index 1 is expected to be IMEI-002, the unit traced below. Scrapping it leaves one of
        // the two units and a product stock of 1.
        var second = (await serials.AvailableAsync(p.Id))[1];
        await serials.ScrapAsync(second.Id, "Ekran kırık geldi", owner);

        var trace = Assert.Single(await new SerialTraceService(_f).TraceAsync("imei-002"));
        // A unit stocked in without a purchase source reports PurchaseKnown false and the supplier
        // text Bilinmiyor.
        Assert.Equal((SerialStatus.Scrapped, false, "Bilinmiyor"), (trace.Status, trace.PurchaseKnown, trace.Supplier));
        Assert.Equal(["Stoka giriş", "Hurda"], trace.Events.Select(e => e.Type));
        Assert.Equal(1m, (await _catalog.GetProductAsync(p.Id))!.Stock);
    }

    [Fact]
    public async Task Serial_list_with_one_already_registered_saves_none()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var serials = new SerialService(_f);
        var p = await ProductAsync("Tablet Y", 5000m, serial: true);
        await serials.StockInAsync(p.Id, ["SN-1"], null, owner);

        // sn-1 clashes with the stored SN-1 despite the different case, and the whole list is
        // rejected. SN-2 is not saved either, so only one unit stays available.
        await Assert.ThrowsAsync<PosException>(() => serials.StockInAsync(p.Id, ["SN-2", "sn-1"], null, owner));
        Assert.Single(await serials.AvailableAsync(p.Id));
    }

    [Fact]
    public async Task Unknown_purchase_source_of_a_serial_is_filled_in_once()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var p = await ProductAsync("Kulaklık", 1500m, serial: true);
        await new SerialService(_f).StockInAsync(p.Id, ["KL-7"], null, owner);
        var supplier = await AccountAsync(owner, "Ege Elektronik", AccountType.Supplier);
        var trace = new SerialTraceService(_f);
        var unit = (await trace.TraceAsync("KL-7"))[0].UnitId;

        // The first correction sets the supplier and a cost of 900 on a unit whose source was
        // unknown. A second correction on the same unit is refused.
        await trace.CorrectPurchaseSourceAsync(unit, supplier, null, 900m, "Fatura A-12", owner);

        var t = (await trace.TraceAsync("KL-7"))[0];
        Assert.Equal((true, "Ege Elektronik", 900m), (t.PurchaseKnown, t.Supplier, t.PurchasePrice));
        await Assert.ThrowsAsync<PosException>(() => trace.CorrectPurchaseSourceAsync(unit, supplier, null, 800m, "ikinci", owner));
    }

    [Fact]
    public async Task Service_case_is_opened_on_a_serial_once_and_shows_in_its_trace()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var p = await ProductAsync("Laptop Z", 30000m, serial: true);
        await new SerialService(_f).StockInAsync(p.Id, ["LT-9"], null, owner);
        var cases = new ServiceCaseService(_f);
        var intake = new ServiceIntake("LT-9", null, null, "Ali Veli", "0555", "Açılmıyor", "Çizik yok", "Şarj aleti");

        var c = await cases.OpenAsync(intake, owner);
        // A second case for the same serial is refused. The trace, looked up in lower case, lists
        // only the first case as Received and ends with its opening event.
        await Assert.ThrowsAsync<PosException>(() => cases.OpenAsync(intake, owner));

        var trace = Assert.Single(await new SerialTraceService(_f).TraceAsync("lt-9"));
        Assert.Equal((c.No, ServiceStatus.Received), trace.Services.Select(s => (s.No, s.Status)).Single());
        Assert.Equal("Servis kaydı açıldı", trace.Events[^1].Type);
    }

    [Fact]
    public async Task Lots_are_received_and_sold_first_expiry_first_and_expired_ones_written_off()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var lots = new LotService(_f);
        var p = await ProductAsync("Yoğurt 1 kg", 60m);
        var today = DateTime.Today;
        // Three lots are received: 5 units expiring in 30 days, 3 in 5 days, and 2 that expired
        // yesterday.
        await lots.ReceiveAsync(new LotReceipt(p.Id, "L-LATE", today.AddDays(30), 5m), owner.Id);
        await lots.ReceiveAsync(new LotReceipt(p.Id, "L-SOON", today.AddDays(5), 3m), owner.Id);
        var old = await lots.ReceiveAsync(new LotReceipt(p.Id, "L-OLD", today.AddDays(-1), 2m), owner.Id);

        await using (var db = _f.CreateDbContext())
        {
            var tracked = (await db.Products.FindAsync(p.Id))!;
            // Consuming 4 as of today skips the expired lot and takes the earliest valid expiry
            // first. That uses all 3 of L-SOON and then 1 of L-LATE, leaving L-OLD at 2 and L-LATE
            // at 4, and the emptied lot is left out of the list.
            await LotStock.ConsumeAsync(db, tracked, 4m, Guid.NewGuid(), today);
            // Without SaveChangesAsync, the consumption made in this context would never reach the
            // database that LotsAsync reads.
            await db.SaveChangesAsync();
        }

        var left = await lots.LotsAsync(p.Id);
        Assert.Equal([("L-OLD", 2m), ("L-LATE", 4m)], left.Select(l => (l.LotNo, l.Remaining)));
        // Writing off L-LATE, which has not expired, is refused. Writing off the expired L-OLD
        // returns its remaining 2.
        await Assert.ThrowsAsync<PosException>(() => lots.WriteOffExpiredAsync(left[1].LotId, "bozuk", owner.Id));
        Assert.Equal(2m, await lots.WriteOffExpiredAsync(old.LotId, "SKT geçti", owner.Id));
    }

    [Fact]
    public async Task Set_availability_follows_its_scarcest_component()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var bundles = new BundleService(_f);
        var cup = await ProductAsync("Kupa", 40m, stock: 7m);
        var spoon = await ProductAsync("Kaşık", 10m, stock: 10m);
        var set = await ProductAsync("Kupa Seti", 120m);

        // One set needs 2 cups and 1 spoon.
        await bundles.SetItemsAsync(set.Id, [new BundleLine(cup.Id, 2m), new BundleLine(spoon.Id, 1m)], owner.Id);

        // 7 cups ÷ 2 gives 3 whole sets and 10 spoons ÷ 1 gives 10, so the smaller figure, 3, is
        // the availability. A product with no components gives null, and a set may not contain
        // another set.
        Assert.Equal(3m, await bundles.AvailableAsync(set.Id));
        Assert.Null(await bundles.AvailableAsync(cup.Id));
        var outer = await ProductAsync("Büyük Set", 300m);
        await Assert.ThrowsAsync<PosException>(() => bundles.SetItemsAsync(outer.Id, [new BundleLine(set.Id, 1m)], owner.Id));
    }

    [Fact]
    public async Task Variants_are_created_from_a_matrix_and_extended_without_touching_existing_cells()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var variants = new VariantService(_f);
        var m = await variants.CreateAsync(new VariantPlan("Tişört", null, 250m, 100m, 10m, ["Kırmızı", "Mavi"], ["S", "M"]), owner.Id);

        // 2 colours × 2 sizes make 4 cells, each named from the base name, colour and size.
        Assert.Equal(4, m.Cells.Count);
        Assert.Equal("Tişört Mavi M", m.At("Mavi", "M")!.Name);
        // Every generated barcode has 13 characters and starts with 20.
        Assert.All(m.Cells, c => Assert.True(c.Barcode.Length == 13 && c.Barcode.StartsWith("20")));

        // Adding size L with no new colours gives 2 × 3 = 6 cells, and the existing Kırmızı/S cell
        // keeps its product id.
        var wider = await variants.AddAsync(m.GroupId, [], ["L"], owner.Id);
        Assert.Equal((6, "Tişört"), (wider.Cells.Count, wider.BaseName));
        Assert.Equal(m.At("Kırmızı", "S")!.ProductId, wider.At("Kırmızı", "S")!.ProductId);
    }

    [Fact]
    public async Task Custom_field_is_defined_and_a_product_value_saved_and_shown()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var fields = new CustomFieldService(_f);
        var p = await ProductAsync("Dizüstü", 25000m);
        var ram = await fields.DefineAsync(new CustomFieldInput("ram", "Bellek", CustomFieldType.Number, null, "GB"), owner.Id);

        // The value is stored as 16 and shown with the field's unit, GB.
        await fields.SetValuesAsync(p.Id, new Dictionary<Guid, string?> { [ram.Id] = "16" }, owner.Id);
        Assert.Equal("16 GB", Assert.Single(await fields.ValuesAsync(p.Id)).Display);

        // Text that is not a number is refused, and the earlier 16 stays in place.
        await Assert.ThrowsAsync<PosException>(() => fields.SetValuesAsync(p.Id, new Dictionary<Guid, string?> { [ram.Id] = "on altı" }, owner.Id));
        Assert.Equal("16", Assert.Single(await fields.ValuesAsync(p.Id)).Value);

        // A dot is a decimal point unless it groups thousands, as the shown value "1.250 GB" does.
        foreach (var (typed, stored) in new[] { ("2.5", "2.5"), ("1.250", "1250") })
        {
            // 2.5 is stored unchanged, while 1.250 is stored as 1250.
            await fields.SetValuesAsync(p.Id, new Dictionary<Guid, string?> { [ram.Id] = typed }, owner.Id);
            Assert.Equal(stored, Assert.Single(await fields.ValuesAsync(p.Id)).Value);
        }
    }

    [Fact]
    public async Task Label_template_is_saved_as_the_first_default_and_listed()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var labels = new LabelService(_f);
        var design = new LabelDesign { WidthMm = 40, HeightMm = 25, Elements = [new LabelElement { Kind = LabelElementKind.Text, Text = "Fiyat" }] };

        // An id of Guid.Empty saves a new template. The spaces around the name are trimmed, and as
        // the only template it becomes the default.
        var t = await labels.SaveAsync(new LabelTemplate { Id = Guid.Empty, Name = " Raf etiketi " }, design, owner.Id);

        var listed = Assert.Single(await labels.TemplatesAsync());
        Assert.Equal((t.Id, "Raf etiketi", true), (listed.Id, listed.Name, listed.IsDefault));
        Assert.Equal("Fiyat", Assert.Single(LabelDesign.From(listed).Elements).Text);
        // A second template with the same name is refused.
        await Assert.ThrowsAsync<PosException>(() => labels.SaveAsync(new LabelTemplate { Name = "Raf etiketi" }, design, owner.Id));
    }
}
