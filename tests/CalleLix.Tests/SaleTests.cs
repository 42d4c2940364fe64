/*
 * Integration tests of checkout and the services around it, run against a fresh SQLite database
 * file for each test because xUnit builds a new instance for every test. The constructor
 * initializes the database in a unique temp directory and builds the shared services over one
 * PosDbContextFactory. Dispose clears the SQLite connection pools before deleting that directory.
 * Most tests first create an owner with InfrastructureStartTests.OwnerAsync, add products through
 * ProductAsync and build requests through Sale. They then read stock, shift totals, receipts, lots
 * or logs back through the same services to check the results.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Hardware.Fiscal;
using CalleLix.Hardware.Printing;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Tests;

/// <summary>
/// The sale and what surrounds it (shift, refund, held cart, receipt, drawer, scale label), through the
/// services as ServerHost wires them, on a real SQLite file set up by PosDbContextFactory.Initialize.
/// </summary>
public sealed class SaleTests : IDisposable
{
    /// <summary>
    /// A new GUID-named directory per instance keeps tests from sharing a database file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "callelix-sale-" + Guid.NewGuid().ToString("N"));
    private readonly PosDbContextFactory _f;
    private readonly SettingsService _settings;
    private readonly CatalogService _catalog;
    private readonly StandardCheckoutService _checkout;
    private readonly ShiftManagementService _shifts;

    /// <summary>
    /// Initialize must run before the factory is built on the same path. Every service shares _f,
    /// and checkout and shifts also read their configuration through _settings, so settings saved
    /// in a test take effect for them.
    /// </summary>
    public SaleTests()
    {
        var db = Path.Combine(_dir, "callelix.db");
        PosDbContextFactory.Initialize(db);
        _f = new PosDbContextFactory(PosDbContextFactory.Options(db));
        _settings = new SettingsService(_f);
        _catalog = new CatalogService(_f);
        _checkout = new StandardCheckoutService(_f, _settings);
        _shifts = new ShiftManagementService(_f, _settings);
    }

    public void Dispose()
    {
        // Pooled connections keep the SQLite file open; clearing them lets the delete succeed. An
        // IOException on delete is swallowed so that cleanup never fails a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Saves a product with VAT rate 20 and the given stock. The plu argument only matters for
    /// scale-label lookups.
    /// </summary>
    private Task<Product> ProductAsync(string name, decimal price, decimal stock, UnitType unit = UnitType.Piece, int? plu = null) =>
        _catalog.SaveProductAsync(new Product { Name = name, SalePrice = price, VatRate = 20, Stock = stock, Unit = unit, Plu = plu }, null);

    /// <summary>
    /// Builds a one-line request priced at the product's current SalePrice and VatRate. Each call
    /// gets a new ClientRequestId, so two calls describe two different sales.
    /// </summary>
    private static CheckoutRequest Sale(Guid userId, Product p, decimal qty, params CheckoutPayment[] pays) =>
        new(Guid.NewGuid(), userId, [new CheckoutLine(p.Id, p.Name, qty, p.SalePrice, p.VatRate)], pays);

    private async Task<decimal> StockAsync(Guid id) => (await _catalog.GetProductAsync(id))!.Stock;

    [Fact]
    public async Task Sale_paid_by_cash_and_card_lowers_stock_counts_in_the_shift_and_prints_the_receipt()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var file = Path.Combine(_dir, "fis.bin");
        // AutoPrint with a printer name starting "FILE:" queues a print job after the sale that
        // the print service later writes into that file.
        await _settings.SaveAsync((await _settings.GetAsync()) with { BusinessName = "CARSI MARKET", AutoPrint = true, PrinterName = "FILE:" + file }, owner.Id);
        var tea = await ProductAsync("Çay 500 g", 25m, 10);

        var r = await _checkout.CompleteAsync(Sale(owner.Id, tea, 2,
            new CheckoutPayment(PaymentMethod.Cash, 20m, Tendered: 50m), new CheckoutPayment(PaymentMethod.CardExternalManual, 30m)));

        // Worked numbers: 2 × 25 = 50 total; cash 20 with 50 tendered gives change 50 − 20 = 30,
        // and the card pays the other 30. The first receipt in a fresh database gets sequence 1.
        Assert.Equal((1L, 50m, 30m, false), (r.ReceiptSeq, r.Total, r.Change, r.AlreadyProcessed));
        Assert.Equal(8m, await StockAsync(tea.Id));
        var shift = await _shifts.SummaryAsync((await _shifts.GetOpenAsync(owner.Id))!.Value);
        // A shift is open although the test never opened one. Its expected cash equals the 20 of
        // cash sales, so it started from zero, and the card 30 is counted separately.
        Assert.Equal((1, 20m, 30m, 20m), (shift.SaleCount, shift.CashSales, shift.CardSales, shift.ExpectedCash));

        var print = new PrintService(_f, _settings, new WindowsReceiptPrinter());
        // ProcessPendingAsync returns the number of queued jobs it handled; the sale queued
        // exactly one.
        Assert.Equal(1, await print.ProcessPendingAsync());
        // The bytes are decoded as Latin-1 only to search for ASCII text; 000001 is receipt
        // sequence 1 padded to six digits.
        var text = Encoding.Latin1.GetString(await File.ReadAllBytesAsync(file));
        Assert.Contains("CARSI MARKET", text);
        Assert.Contains("000001", text);
        Assert.Equal(PrintJobStatus.Printed, Assert.Single(await print.GetJobsAsync()).Status);
    }

    [Fact]
    public async Task Sale_with_the_real_licence_service_and_no_licence_is_refused_with_its_reason()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var tea = await ProductAsync("Çay 500 g", 25m, 10);
        // The real license service runs with production keys only (allowTestKeys: false) and a
        // license folder in the fresh temp directory where nothing has been installed, so sales
        // are blocked.
        var license = new CalleLix.Infrastructure.Licensing.LicenseService(
            new CalleLix.Licensing.LicenseVerifier(CalleLix.Licensing.TrustedKeyStore.LoadEmbedded(), allowTestKeys: false),
            Path.Combine(_dir, "license"), CalleLix.Infrastructure.Licensing.DeviceIdentity.Compute(),
            evidence: new CalleLix.Infrastructure.Licensing.WindowsDeviceEvidence(appTag: "CalleLix-Cihaz-v2", keyDir: _dir));
        var checkout = new StandardCheckoutService(_f, _settings, license);

        // The refusal must carry the service's own SaleBlockedReason, and stock staying at 10
        // shows that it happened before any write.
        var ex = await Assert.ThrowsAsync<PosException>(() => checkout.CompleteAsync(Sale(owner.Id, tea, 1, new CheckoutPayment(PaymentMethod.Cash, 25m))));

        Assert.Equal(license.SaleBlockedReason, ex.Message);
        Assert.Contains("lisans", ex.Message, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(10m, await StockAsync(tea.Id));
    }

    [Fact]
    public async Task Serial_tracked_product_is_sold_by_its_serial_and_traced_to_the_receipt()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var phone = await _catalog.SaveProductAsync(new Product { Name = "Telefon X", SalePrice = 9000m, VatRate = 20, TrackSerial = true }, null);
        var serials = new SerialService(_f);
        await serials.StockInAsync(phone.Id, ["IMEI-001", "IMEI-002"], "ilk parti", owner);
        // Only IMEI-002 is sold, by its id in SerialIds, so the trace and the remaining available
        // serial can be told apart.
        var pick = (await serials.AvailableAsync(phone.Id)).Single(x => x.Serial == "IMEI-002");

        var r = await _checkout.CompleteAsync(new CheckoutRequest(Guid.NewGuid(), owner.Id,
            [new CheckoutLine(phone.Id, phone.Name, 1, 9000m, 20, SerialIds: [pick.Id])], [new CheckoutPayment(PaymentMethod.Cash, 9000m)]));

        var trace = Assert.Single(await new SerialTraceService(_f).TraceAsync("IMEI-002"));
        Assert.Equal(SerialStatus.Sold, trace.Status);
        Assert.Equal((true, 9000m), (trace.Sold, trace.SalePrice));
        // The sale document number shown in the trace contains the receipt sequence of the sale.
        Assert.Contains(r.ReceiptSeq.ToString(), trace.SaleDocNo);
        Assert.Equal("IMEI-001", Assert.Single(await serials.AvailableAsync(phone.Id)).Serial);
    }

    [Fact]
    public async Task Repeating_a_request_returns_the_stored_sale_and_writes_nothing_more()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var p = await ProductAsync("Su", 10m, 5);
        var req = Sale(owner.Id, p, 1, new CheckoutPayment(PaymentMethod.Cash, 10m));

        var first = await _checkout.CompleteAsync(req);
        // The identical request is sent again. The second call must return the first SaleId with
        // AlreadyProcessed set, and stock falls only once: 5 − 1 = 4.
        var again = await _checkout.CompleteAsync(req);

        Assert.Equal((first.SaleId, true), (again.SaleId, again.AlreadyProcessed));
        Assert.Equal(4m, await StockAsync(p.Id));
    }

    [Fact]
    public async Task Paying_less_than_the_total_is_refused_and_nothing_is_written()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var p = await ProductAsync("Peynir", 50m, 5);

        // A cash payment of 40 against a total of 50 is refused. Stock still at 5 afterwards shows
        // that nothing was written.
        var ex = await Assert.ThrowsAsync<PosException>(() =>
            _checkout.CompleteAsync(Sale(owner.Id, p, 1, new CheckoutPayment(PaymentMethod.Cash, 40m))));

        Assert.Contains("eşit olmalı", ex.Message);
        Assert.Equal(5m, await StockAsync(p.Id));
    }

    /// <summary>
    /// A cashier selling 3 against stock 2 is refused until ApproveStockAsync issues a token for
    /// the same ClientRequestId, given the owner's id and a password. Resending the request with
    /// StockApproval set completes it, and stock goes negative: 2 − 3 = −1.
    /// </summary>
    [Fact]
    public async Task Short_stock_is_refused_for_a_cashier_until_a_manager_approves_it()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var cashier = await new StaffService(_f).CreateAsync(new StaffInput("ayse", "Ayşe Kasiyer", Role.Cashier, true, null), "kasa1234", null, owner);
        var p = await ProductAsync("Yumurta", 5m, 2);
        // The value returned by StaffService.CreateAsync is used directly as the cashier's user id
        // in the request.
        var req = Sale(cashier, p, 3, new CheckoutPayment(PaymentMethod.Cash, 15m));

        var ex = await Assert.ThrowsAsync<PosException>(() => _checkout.CompleteAsync(req));
        Assert.Contains("yetkili onayı gerekli", ex.Message);
        Assert.Equal(2m, await StockAsync(p.Id));

        var token = await _checkout.ApproveStockAsync(req.ClientRequestId, owner.Id, "gizli123");
        await _checkout.CompleteAsync(req with { StockApproval = token });
        Assert.Equal(-1m, await StockAsync(p.Id));
    }

    /// <summary>
    /// Three units at 10 are sold, and one is refunded in cash with Restock set.
    /// </summary>
    [Fact]
    public async Task Part_of_a_sale_is_refunded_in_cash_and_goes_back_to_stock()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var p = await ProductAsync("Makarna", 10m, 10);
        var sale = await _checkout.CompleteAsync(Sale(owner.Id, p, 3, new CheckoutPayment(PaymentMethod.Cash, 30m)));
        var refunds = new RefundService(_f);
        var line = Assert.Single(await refunds.GetRefundableAsync(sale.SaleId));

        var r = await refunds.CreateAsync(new RefundRequest(Guid.NewGuid(), sale.SaleId,
            [new RefundLineRequest(line.SaleLineId, 1, Restock: true)], PaymentMethod.Cash, "Paket yırtık"), owner);

        // This is the first refund in the database, so it gets sequence 1, and one unit at 10
        // gives a total of 10.
        Assert.Equal((1L, 10m), (r.RefundSeq, r.Total));
        // Stock goes 10 − 3 + 1 = 8 because the refunded unit is put back.
        Assert.Equal(8m, await StockAsync(p.Id));
        Assert.Equal(2m, Assert.Single(await refunds.GetRefundableAsync(sale.SaleId)).RefundableQty);
        var shift = await _shifts.SummaryAsync((await _shifts.GetOpenAsync(owner.Id))!.Value);
        // The refunded 10 leaves the drawer, so the shift's expected cash becomes 30 − 10 = 20.
        Assert.Equal((10m, 20m), (shift.CashRefunds, shift.ExpectedCash));
    }

    /// <summary>
    /// Both serials are sold on one two-unit line, and only IMEI-001 is refunded. Restock is false,
    /// so the test checks only which serials the line still offers, not stock.
    /// </summary>
    [Fact]
    public async Task A_second_partial_refund_of_a_serial_line_offers_only_the_units_still_sold()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var phone = await _catalog.SaveProductAsync(new Product { Name = "Telefon X", SalePrice = 9000m, VatRate = 20, TrackSerial = true }, null);
        var serials = new SerialService(_f);
        await serials.StockInAsync(phone.Id, ["IMEI-001", "IMEI-002"], "ilk parti", owner);
        var picks = await serials.AvailableAsync(phone.Id);
        var sale = await _checkout.CompleteAsync(new CheckoutRequest(Guid.NewGuid(), owner.Id,
            [new CheckoutLine(phone.Id, phone.Name, 2, 9000m, 20, SerialIds: picks.Select(x => x.Id).ToList())],
            [new CheckoutPayment(PaymentMethod.Cash, 18000m)]));
        var refunds = new RefundService(_f);
        var line = Assert.Single(await refunds.GetRefundableAsync(sale.SaleId));
        var first = line.Serials!.Single(x => x.Serial == "IMEI-001");
        await refunds.CreateAsync(new RefundRequest(Guid.NewGuid(), sale.SaleId,
            [new RefundLineRequest(line.SaleLineId, 1, Restock: false, [first.Id])], PaymentMethod.Cash, "Arızalı"), owner);

        var again = Assert.Single(await refunds.GetRefundableAsync(sale.SaleId));

        Assert.Equal("IMEI-002", Assert.Single(again.Serials!).Serial);
    }

    [Fact]
    public async Task A_lot_tracked_product_saved_from_its_card_still_sells_its_lots_first_expiry_first()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        // The product starts with zero stock; everything it sells comes from the two lots received
        // next, which arrive out of expiry order.
        var p = await ProductAsync("Yoğurt 1 kg", 60m, 0);
        var lots = new LotService(_f);
        await lots.ReceiveAsync(new LotReceipt(p.Id, "L-LATE", DateTime.Today.AddDays(30), 5m), owner.Id);
        await lots.ReceiveAsync(new LotReceipt(p.Id, "L-SOON", DateTime.Today.AddDays(5), 3m), owner.Id);
        // The product card sends a fresh Product without the lot flag.
        var saved = await _catalog.SaveProductAsync(new Product { Id = p.Id, Name = p.Name, SalePrice = 65m, VatRate = 20, IsActive = true }, owner.Id);

        // The payment of 130 equals 2 × 65, the price from the re-saved card. The sale must still
        // take its 2 units from the lot expiring first: L-SOON drops from 3 to 1 and L-LATE keeps
        // 5.
        await _checkout.CompleteAsync(Sale(owner.Id, saved, 2, new CheckoutPayment(PaymentMethod.Cash, 130m)));

        Assert.Equal([("L-SOON", 1m), ("L-LATE", 5m)], (await lots.LotsAsync(p.Id)).Select(l => (l.LotNo, l.Remaining)));
    }

    [Fact]
    public async Task Cart_is_held_and_resumed_once()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var p = await ProductAsync("Ekmek", 10m, 10);
        var held = new HeldCartService(_f);

        // Holding 2 × 10 must list the cart with a total of 20.
        var id = await held.HoldAsync("Masa 3", owner.Id, [new HeldLine(p.Id, p.Name, 2, p.SalePrice, p.VatRate)]);
        var row = Assert.Single(await held.ListAsync());
        Assert.Equal((id, 20m), (row.Id, row.Total));

        // Resuming returns the lines without warnings and removes the hold, so the list is empty
        // afterwards and a second resume of the same id is refused.
        var back = await held.ResumeAsync(id, owner.Id);
        Assert.Equal((p.Id, 2m), (Assert.Single(back.Lines).ProductId, back.Lines[0].Quantity));
        Assert.Empty(back.Warnings);
        Assert.Empty(await held.ListAsync());
        await Assert.ThrowsAsync<PosException>(() => held.ResumeAsync(id, owner.Id));
    }

    [Fact]
    public async Task Shift_is_opened_cash_moved_and_closed_with_the_counted_cash()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        // Worked numbers: a float of 100, plus 50 cash in, minus a 20 expense, gives expected cash
        // of 130. A count of 125 leaves a difference of 125 − 130 = −5.
        var id = await _shifts.OpenAsync(owner.Id, 100m);
        await _shifts.CashMoveAsync(owner.Id, CashMovementType.CashIn, 50m, "Bozuk para");
        await _shifts.CashMoveAsync(owner.Id, CashMovementType.Expense, 20m, "Temizlik");

        // A difference needs a reason before the shift can close.
        await Assert.ThrowsAsync<PosException>(() => _shifts.CloseAsync(id, 125m, "", owner));
        // Because the difference is not zero, the close with an empty reason fails and this one,
        // which gives a reason, succeeds.
        var s = await _shifts.CloseAsync(id, 125m, "5 TL eksik", owner);

        Assert.Equal((130m, 125m, -5m, 20m), (s.ExpectedCash, s.CountedCash, s.Difference, s.Expenses));
        Assert.False(s.IsOpen);
        Assert.Null(await _shifts.GetOpenAsync(owner.Id));
    }

    [Fact]
    public async Task Weighed_item_from_a_scale_label_is_resolved_and_sold()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        await _settings.SaveAsync((await _settings.GetAsync()) with { ScaleBarcodeEnabled = true }, owner.Id);
        var cheese = await ProductAsync("Kaşar", 45.90m, 10, UnitType.Kilogram, plu: 123);
        // Default profile "27IIIIIWWWWWC": PLU 00123, 01234 g.
        var label = ScaleBarcode.WithCheckDigit("270012301234");

        // Scale labels are enabled, so the label is decoded rather than looked up as a barcode; it
        // yields product PLU 123 and quantity 1234 g = 1.234 kg.
        var scan = await new ScanService(_catalog, _settings).ResolveAsync(label);
        Assert.True(scan.IsMatch && scan.FromScaleLabel);
        Assert.Equal((cheese.Id, 1.234m), (scan.Product!.Id, scan.Quantity));

        // The line passes LabelTotal and Weighing from the scan so that checkout can record the
        // label weight.
        var r = await _checkout.CompleteAsync(new CheckoutRequest(Guid.NewGuid(), owner.Id,
            [new CheckoutLine(cheese.Id, cheese.Name, scan.Quantity, cheese.SalePrice, cheese.VatRate, LabelTotal: scan.LabelTotal, Weighing: scan.Weighing)],
            [new CheckoutPayment(PaymentMethod.Cash, 56.64m)]));

        // Worked numbers: 45.90 × 1.234 = 56.6406, and the sale total comes out as 56.64, matching
        // the cash payment. Stock goes 10 − 1.234 = 8.766.
        Assert.Equal(56.64m, r.Total);
        Assert.Equal(8.766m, await StockAsync(cheese.Id));
        await using var db = _f.CreateDbContext();
        var line = await db.SaleLines.SingleAsync(l => l.SaleId == r.SaleId);
        // The line saved in the database records both where the weight came from and the weighed
        // kilograms.
        Assert.Equal((WeighSource.ScaleLabel, 1.234m), (line.WeighSource, line.WeighedKg));
    }

    [Fact]
    public async Task Scale_label_whose_plu_has_no_product_is_an_error_not_a_search()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        await _settings.SaveAsync((await _settings.GetAsync()) with { ScaleBarcodeEnabled = true }, owner.Id);

        // PLU 999 has no product. With scale labels enabled, the scan must report an error instead
        // of falling back to another kind of lookup.
        var scan = await new ScanService(_catalog, _settings).ResolveAsync(ScaleBarcode.WithCheckDigit("270099901234"));

        Assert.False(scan.IsMatch);
        Assert.NotNull(scan.Error);
    }

    [Fact]
    public async Task Quantity_prefix_and_barcode_resolve_to_the_product()
    {
        await _catalog.SaveProductAsync(new Product { Name = "Kola", Barcode = "8690000000059", SalePrice = 30m }, null);

        // The text before the asterisk is the quantity and the rest is looked up as a barcode;
        // FromScaleLabel stays false.
        var scan = await new ScanService(_catalog, _settings).ResolveAsync("3*8690000000059");

        Assert.Equal(("Kola", 3m, false), (scan.Product!.Name, scan.Quantity, scan.FromScaleLabel));
    }

    [Fact]
    public async Task Integrated_card_sale_with_no_reply_is_kept_open_and_saved_once_the_device_confirms()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        await _settings.SaveAsync((await _settings.GetAsync()) with { FiscalBrand = FiscalDeviceProvider.SimulatorBrand }, owner.Id);
        var devices = new FiscalDeviceProvider(available: () => true);
        // The simulator first gives no reply to the card charge and later reports it as paid.
        devices.Simulator.Scenario = SimScenario.TimeoutThenPaid;
        var fiscal = new IntegratedFiscalCheckoutService(_f, _checkout, _settings, devices);
        var p = await ProductAsync("Kulaklık", 250m, 3);

        // The first attempt throws and leaves exactly one open record in UnknownResult.
        var ex = await Assert.ThrowsAsync<PosException>(() => fiscal.CompleteAsync(Sale(owner.Id, p, 1, new CheckoutPayment(PaymentMethod.CardIntegrated, 250m))));
        Assert.Contains("BELİRSİZ", ex.Message);
        var open = Assert.Single(await fiscal.ListAsync(openOnly: true));
        Assert.Equal(FiscalState.UnknownResult, open.State);

        // ReconcileAsync settles the open record as paid and saves the sale as receipt 000001.
        // Stock then falls once, 3 → 2, and the simulator shows a single charge.
        Assert.Contains("#000001", await fiscal.ReconcileAsync(open.Id, owner));
        Assert.Empty(await fiscal.ListAsync(openOnly: true));
        Assert.Equal((2m, 1), (await StockAsync(p.Id), devices.Simulator.ChargeCount));
    }

    [Fact]
    public async Task Drawer_kick_is_sent_to_the_network_printer_and_logged()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        // The printer setting points at this loopback listener, so the drawer command arrives
        // here.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            await _settings.SaveAsync((await _settings.GetAsync()) with { PrinterName = $"TCP:127.0.0.1:{port}" }, owner.Id);
            var received = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var ms = new MemoryStream();
                // CopyToAsync finishes only when the sender closes the connection, so the task
                // yields the whole payload; WaitAsync below limits the wait to ten seconds.
                await client.GetStream().CopyToAsync(ms);
                return ms.ToArray();
            });
            var drawer = new CashDrawerService(_f, _settings, new PrinterTransport());

            // A manual open with a reason must send exactly the bytes of DrawerCommand.Kick() and
            // log one event with that reason and a success flag.
            var r = await drawer.OpenAsync("Para bozma", owner, manual: true);

            Assert.True(r.Opened);
            Assert.Equal(DrawerCommand.Kick(), await received.WaitAsync(TimeSpan.FromSeconds(10)));
            var ev = Assert.Single(await drawer.HistoryAsync());
            Assert.Equal(("Para bozma", true), (ev.Reason, ev.Ok));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Drawer_does_not_open_by_itself_unless_cash_sales_open_it()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        await _settings.SaveAsync((await _settings.GetAsync()) with { PrinterName = "TCP:127.0.0.1:9" }, owner.Id);
        var drawer = new CashDrawerService(_f, _settings, new PrinterTransport());

        // An automatic open (manual: false) for a cash sale, with the drawer settings left
        // unchanged, must report not opened and log nothing.
        Assert.False((await drawer.OpenAsync("Nakit satış", owner, manual: false)).Opened);
        Assert.Empty(await drawer.HistoryAsync());
    }
}
