/*
 * Drives the back-office services end to end against a throwaway SQLite database in a fresh
 * temporary folder for each test instance, which Dispose deletes again. The constructor builds the
 * account, trade, finance and catalog services on one factory, so each assertion reads back what
 * earlier calls in the same test wrote. Every test first gets an owner session from
 * InfrastructureStartTests.OwnerAsync and passes it as the acting user. The transfer test opens a
 * second database as another branch and carries outbox payloads between the two by hand through
 * BranchAsync and OutboxTransferAsync.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Tests;

/// <summary>
/// Back office (accounts, documents, finance, branch transfers) on real SQLite files set up by
/// PosDbContextFactory.Initialize, with the services built as ServerHost builds them.
/// </summary>
public sealed class BackOfficeTests : IDisposable
{
    /// <summary>
    /// A unique folder name keeps repeated or parallel runs from sharing database files, and Open
    /// puts every database of a test inside it so that Dispose removes them together.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "callelix-test-" + Guid.NewGuid().ToString("N"));
    private readonly PosDbContextFactory _f;
    private readonly AccountService _accounts;
    private readonly TradeService _trade;
    private readonly FinanceService _finance;
    private readonly CatalogService _catalog;

    public BackOfficeTests()
    {
        _f = Open("callelix.db");
        _accounts = new AccountService(_f, null);
        _trade = new TradeService(_f, new SettingsService(_f, null, perTerminalDevices: true));
        _finance = new FinanceService(_f);
        _catalog = new CatalogService(_f, null);
    }

    /// <summary>
    /// Initialize prepares the file at this path before a factory is made with options for the same
    /// path. The second branch database in the transfer test is created here too.
    /// </summary>
    private PosDbContextFactory Open(string name)
    {
        var path = Path.Combine(_dir, name);
        PosDbContextFactory.Initialize(path);
        return new PosDbContextFactory(PosDbContextFactory.Options(path));
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep the files open, so the pools are cleared before the
        // folder is deleted. An IOException during deletion is ignored so that cleanup never fails
        // a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Without a limit, the flag taken from limit.HasValue is false and the amount is 0. With
    /// limit: 1000m they are true and 1000.
    /// </summary>
    private Task<Guid> AccountAsync(SessionUser by, string name, AccountType type, decimal? limit = null) =>
        _accounts.CreateAsync(new AccountInput("", name, type, null, null, null, null, null,
            limit.HasValue, limit ?? 0m, 30, true, null), 0m, by);

    private Task<Product> ProductAsync(string barcode, decimal stock) =>
        _catalog.SaveProductAsync(new Product { Name = "Zeytinyağı 1 L", Barcode = barcode, SalePrice = 400m, VatRate = 20, Stock = stock }, null);

    /// <summary>A one-line document, prices VAT-inclusive so the total is quantity × price.</summary>
    private Task<TradeDocument> DraftAsync(SessionUser by, TradeDocKind kind, Guid account, Guid product, decimal qty, decimal price) =>
        _trade.SaveDraftAsync(null, new TradeDocInput(kind, account, DateTime.Now, null, null, null, null, true, 0m,
            [new TradeLineInput(product, qty, price, 20)]), by);

    [Fact]
    public async Task Account_sale_collection_and_reversal_show_on_the_statement()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var customer = await AccountAsync(owner, "Ali Çelik", AccountType.Customer, limit: 1000m);
        var p = await ProductAsync("8690000000301", 10m);

        // A credit (veresiye) sale at the till, as the sale screen sends it.
        await new StandardCheckoutService(_f, new SettingsService(_f)).CompleteAsync(new CheckoutRequest(Guid.NewGuid(), owner.Id,
            [new CheckoutLine(p.Id, p.Name, 2m, 400m, 20)], [new CheckoutPayment(PaymentMethod.Account, 800m)], AccountId: customer));
        // The till sale of 2 × 400 = 800 goes entirely onto the customer's account. Collecting 300
        // lowers the balance to 500, and reversing that collection brings it back to 800.
        var collection = await _accounts.CollectAsync(customer, 300m, PaymentMethod.Cash, null, Guid.NewGuid(), owner);
        await _accounts.ReverseAsync(collection, "Yanlış cari", owner);

        var s = await _accounts.StatementAsync(customer, null, null);
        // The reversed collection stays on the statement as a row flagged Reversed, followed by
        // its own Reversal row, rather than being removed.
        Assert.Equal([AccountTxType.Sale, AccountTxType.Collection, AccountTxType.Reversal], s.Rows.Select(r => r.Type));
        Assert.Equal((800m, 500m, 800m), (s.Rows[0].Balance, s.Rows[1].Balance, s.ClosingBalance));
        Assert.True(s.Rows[1].Reversed);
        Assert.Equal(800m, await _accounts.BalanceAsync(customer));
    }

    [Fact]
    public async Task Sale_over_the_credit_limit_is_refused_and_the_document_stays_a_draft()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var customer = await AccountAsync(owner, "Veli Demir", AccountType.Customer, limit: 1000m);
        var p = await ProductAsync("8690000000302", 10m);
        // The first sale of 2 × 400 = 800 is approved within the 1000 limit.
        await _trade.ApproveAsync((await DraftAsync(owner, TradeDocKind.Sale, customer, p.Id, 2m, 400m)).Id, false, null, owner);

        var second = await DraftAsync(owner, TradeDocKind.Sale, customer, p.Id, 1m, 400m);
        // Approving another 1 × 400 would raise the balance to 1200, above the 1000 limit, so
        // approval throws. The next checks show that the document is still a draft and the balance
        // still 800, so the refused approval left nothing behind.
        var ex = await Assert.ThrowsAsync<PosException>(() => _trade.ApproveAsync(second.Id, false, null, owner));
        Assert.Contains("borç limiti", ex.Message);
        Assert.Equal(TradeDocStatus.Draft, (await _trade.GetAsync(second.Id))!.Status);
        Assert.Equal(800m, await _accounts.BalanceAsync(customer));
    }

    [Fact]
    public async Task Purchase_is_approved_into_stock_and_paid_and_a_sale_document_is_delivered()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var supplier = await AccountAsync(owner, "Ege Gıda", AccountType.Supplier);
        var customer = await AccountAsync(owner, "Çarşı Lokantası", AccountType.Customer);
        var p = await ProductAsync("8690000000303", 0m);

        var purchase = await DraftAsync(owner, TradeDocKind.Purchase, supplier, p.Id, 10m, 240m);
        // Approving with deliverAll true and a cash payment of 10 × 240 = 2400 is expected to
        // complete the purchase at once with the whole amount paid.
        purchase = await _trade.ApproveAsync(purchase.Id, deliverAll: true, new TradePaymentInput(FinanceChannel.Cash, 2400m), owner);
        Assert.Equal(TradeDocStatus.Completed, purchase.Status);
        var bought = (await _catalog.FindByBarcodeAsync("8690000000303"))!;
        // Stock in, and the net unit cost (240 incl. 20% VAT) becomes the purchase price.
        Assert.Equal((10m, 200m), (bought.Stock, bought.PurchasePrice));
        // This database holds only one purchase, so the list has exactly one row, paid 2400 and
        // open 0.
        var row = Assert.Single((await _trade.ListAsync(new TradeDocFilter(TradeDocKind.Purchase))).Items);
        Assert.Equal((2400m, 0m), (row.Paid, row.Open));

        var sale = await _trade.ApproveAsync((await DraftAsync(owner, TradeDocKind.Sale, customer, p.Id, 4m, 400m)).Id, false, null, owner);
        var line = Assert.Single(sale.Lines);
        // Delivering 1 and then 3 of the 4 sold units completes the sale only after the second
        // delivery. Stock goes from 10 to 6, and the customer owes 4 × 400 = 1600.
        await _trade.DeliverAsync(sale.Id, [new DeliveryInput(line.Id, 1m)], owner);
        sale = await _trade.DeliverAsync(sale.Id, [new DeliveryInput(line.Id, 3m)], owner);
        Assert.Equal(TradeDocStatus.Completed, sale.Status);
        Assert.Equal(6m, (await _catalog.FindByBarcodeAsync("8690000000303"))!.Stock);
        Assert.Equal(1600m, await _accounts.BalanceAsync(customer));
    }

    [Fact]
    public async Task Bank_payment_is_allocated_to_open_documents_then_reversed()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var supplier = await AccountAsync(owner, "Ege Gıda", AccountType.Supplier);
        var p = await ProductAsync("8690000000304", 0m);
        // Two purchases of 5 × 100 = 500 and 3 × 100 = 300, the first approved with full delivery
        // and the second without. Both remain open for payment.
        var d1 = await _trade.ApproveAsync((await DraftAsync(owner, TradeDocKind.Purchase, supplier, p.Id, 5m, 100m)).Id, true, null, owner);
        var d2 = await _trade.ApproveAsync((await DraftAsync(owner, TradeDocKind.Purchase, supplier, p.Id, 3m, 100m)).Id, false, null, owner);
        var bank = await _finance.SaveBankAccountAsync(new BankAccount { Name = "Vadesiz", BankName = "Ziraat", OpeningBalance = 5000m }, owner);

        // A 700 bank payment splits into 500 for the first document and 200 for the second. That
        // closes the first and leaves 100 open on the second. For the supplier the test expects
        // -100, which is 800 in purchases against 700 paid.
        var entry = await _finance.RecordAsync(new FinanceInput(FinanceKind.Payment, supplier, FinanceChannel.Bank, 700m, null, null,
            [new AllocationInput(d1.Id, 500m), new AllocationInput(d2.Id, 200m)], bank.Id, Guid.NewGuid()), owner);
        Assert.Equal([100m], (await _finance.OpenDocumentsAsync(supplier)).Select(r => r.Open));
        Assert.Equal(-100m, await _accounts.BalanceAsync(supplier));

        // Reversing the entry reopens both documents at 500 and 300. The bank statement shows 5000
        // − 700 = 4300 for the payment, then 5000 again after the Reversal row. The finance list
        // still shows the entry, flagged Reversed.
        await _finance.ReverseAsync(entry.Id, "Yanlış hesap", owner);
        Assert.Equal([500m, 300m], (await _finance.OpenDocumentsAsync(supplier)).OrderByDescending(r => r.Open).Select(r => r.Open));
        var stmt = await _finance.BankStatementAsync(bank.Id);
        Assert.Equal([(BankTxType.Payment, 4300m), (BankTxType.Reversal, 5000m)], stmt.Select(r => (r.Type, r.Balance)));
        Assert.True(Assert.Single(await _finance.ListAsync(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1))).Reversed);
    }

    [Fact]
    public async Task Bank_fee_entered_on_the_bank_screen_lowers_the_balance()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var bank = await _finance.SaveBankAccountAsync(new BankAccount { Name = "Vadesiz", BankName = "Ziraat", OpeningBalance = 5000m }, owner);

        // The 25 fee takes the 5000 opening balance to 4975 as the only statement row. A manual
        // entry of type Collection is refused.
        await _finance.BankManualAsync(bank.Id, BankTxType.Fee, 25m, "Hesap işletim ücreti", owner);

        Assert.Equal((BankTxType.Fee, 4975m), Assert.Single(await _finance.BankStatementAsync(bank.Id)) is var r ? (r.Type, r.Balance) : default);
        await Assert.ThrowsAsync<PosException>(() => _finance.BankManualAsync(bank.Id, BankTxType.Collection, 10m, "x", owner));
    }

    [Fact]
    public async Task Allocation_above_a_documents_open_amount_is_refused()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        var supplier = await AccountAsync(owner, "Ege Gıda", AccountType.Supplier);
        var p = await ProductAsync("8690000000305", 0m);
        var d = await _trade.ApproveAsync((await DraftAsync(owner, TradeDocKind.Purchase, supplier, p.Id, 5m, 100m)).Id, false, null, owner);
        // After 300 of the 5 × 100 = 500 document is paid, 200 remains open.
        await _finance.RecordAsync(new FinanceInput(FinanceKind.Payment, supplier, FinanceChannel.Cash, 300m, null, null,
            [new AllocationInput(d.Id, 300m)], null, Guid.NewGuid()), owner);

        // Allocating 250 against the 200 still open is refused. The open amount afterwards is
        // unchanged, so the refused payment was not partly kept.
        var ex = await Assert.ThrowsAsync<PosException>(() => _finance.RecordAsync(new FinanceInput(FinanceKind.Payment, supplier,
            FinanceChannel.Cash, 250m, null, null, [new AllocationInput(d.Id, 250m)], null, Guid.NewGuid()), owner));
        Assert.Contains("Çifte ödeme", ex.Message);
        Assert.Equal([200m], (await _finance.OpenDocumentsAsync(supplier)).Select(r => r.Open));
    }

    [Fact]
    public async Task Stock_transfer_is_sent_by_one_branch_and_received_by_another()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        // A second database acts as the other branch with its own owner, and each side is enrolled
        // with the other as its only peer.
        var other = Open("sube-b.db");
        var bOwner = await InfrastructureStartTests.OwnerAsync(other);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        await BranchAsync(_f, a, "A01", "Merkez şube", new BranchPeer(b, "B02", "Çarşı şube"));
        await BranchAsync(other, b, "B02", "Çarşı şube", new BranchPeer(a, "A01", "Merkez şube"));
        var p = await ProductAsync("8690000000306", 20m);
        // The receiving branch holds a product with the same barcode and a stock of 1, and the
        // incoming line is expected to be Matched.
        await new CatalogService(other, null).SaveProductAsync(new Product { Name = "Zeytinyağı 1 L", Barcode = "8690000000306", Stock = 1m }, null);

        // Sending 8 of 20 lowers the sender's stock to 12 right away, before the other branch has
        // received anything.
        var sent = await new StockTransferService(_f).SendAsync(b, [new TransferLineInput(p.Id, 8m)], null, owner);
        Assert.Equal(12m, (await _catalog.FindByBarcodeAsync("8690000000306"))!.Stock);
        // Merkez relays the sender's outbox payload to the receiving branch.
        await using (var db = other.CreateDbContext())
            await StockTransferService.ApplyFromHqAsync(db, b, await OutboxTransferAsync(_f));

        var inB = new StockTransferService(other);
        var incoming = Assert.Single(await inB.ListAsync());
        Assert.True(incoming.CanReceive && incoming.Lines[0].Matched);
        // Receiving 7 of the 8 sent, with a note, gives ReceivedWithDifference and raises the
        // receiver's stock from 1 to 8.
        var done = await inB.ReceiveAsync(sent.Id, [new ReceiveLine(incoming.Lines[0].LineId, 7m)], "1 şişe kırık", bOwner);
        Assert.Equal(TransferStatus.ReceivedWithDifference, done.Status);
        Assert.Equal(8m, (await new CatalogService(other, null).FindByBarcodeAsync("8690000000306"))!.Stock);

        // The receiver's own outbox payload, carried back into the sender's database, brings the
        // sender's copy of the transfer to the same status with a received quantity of 7.
        await using (var db = _f.CreateDbContext())
            await StockTransferService.ApplyFromHqAsync(db, a, await OutboxTransferAsync(other));
        var back = Assert.Single(await new StockTransferService(_f).ListAsync());
        Assert.Equal((TransferStatus.ReceivedWithDifference, 7m), (back.Status, back.Lines[0].ReceivedQuantity));
    }

    [Fact]
    public async Task Transfer_of_more_than_the_stock_is_refused()
    {
        var owner = await InfrastructureStartTests.OwnerAsync(_f);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        await BranchAsync(_f, a, "A01", "Merkez şube", new BranchPeer(b, "B02", "Çarşı şube"));
        var p = await ProductAsync("8690000000307", 3m);
        // Sending 5 with only 3 in stock is refused, and the stock stays at 3.
        await Assert.ThrowsAsync<PosException>(() =>
            new StockTransferService(_f).SendAsync(b, [new TransferLineInput(p.Id, 5m)], null, owner));
        Assert.Equal(3m, (await _catalog.FindByBarcodeAsync("8690000000307"))!.Stock);
    }

    /// <summary>Enrolled branch: the settings enrolment writes, with the outbox on.</summary>
    private static async Task BranchAsync(PosDbContextFactory f, Guid id, string code, string name, BranchPeer peer)
    {
        await using var db = f.CreateDbContext();
        // OutboxTransferAsync later expects a transfer row in this database's outbox, and its
        // FirstAsync throws if there is none.
        SyncOutboxState.Set(db.Database.GetDbConnection().DataSource, true);
        // Five settings rows mark the database as an enrolled branch and record its id, code and
        // name, plus a JSON list holding the single peer.
        foreach (var (k, v) in new[] { (BranchKeys.Enrolled, bool.TrueString), (BranchKeys.Id, id.ToString()), (BranchKeys.Code, code),
                     (BranchKeys.Name, name), (BranchKeys.Peers, SyncJson.Write(new List<BranchPeer> { peer })) })
            db.Settings.Add(new AppSetting { Key = k, Value = v });
        await db.SaveChangesAsync();
    }

    private static async Task<SyncTransfer> OutboxTransferAsync(PosDbContextFactory f)
    {
        await using var db = f.CreateDbContext();
        // The highest Seq is the newest transfer row, so after several sends the most recent
        // payload is the one carried over.
        var row = await db.SyncOutbox.Where(o => o.Kind == "transfer").OrderByDescending(o => o.Seq).FirstAsync();
        return SyncJson.Read<SyncTransfer>(row.Payload)!;
    }
}
