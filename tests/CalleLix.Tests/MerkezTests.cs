/*
 * Starts the Merkez server on free loopback ports with a fresh data folder and a generated
 * certificate for each test, then acts as tills through RemoteClient and typed RemoteProxy
 * instances. A till first pairs using the code kept in the server's data folder. Pairing yields a
 * terminal key, and the second client also carries the certificate thumbprint seen by the first
 * connection, so its calls run on the server as that terminal. The tests cover service
 * registration, selling, handover, printing per till, refused pairing and sessions, and UDP
 * discovery.
 */
using System.Net;
using System.Net.Sockets;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Hardware.Printing;
using CalleLix.Remote;
using CalleLix.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;

namespace CalleLix.Tests;

/// <summary>
/// The Merkez server as ServerOptions starts it (no licence gate), reached by a till's RemoteClient
/// on 127.0.0.1.
/// </summary>
public sealed class MerkezTests : IAsyncLifetime
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "callelix-merkez-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A TCP port for HTTPS and a separate UDP port for discovery are both picked before the host
    /// starts.
    /// </summary>
    private readonly int _port = FreePort(SocketType.Stream, ProtocolType.Tcp);
    private readonly int _discoveryPort = FreePort(SocketType.Dgram, ProtocolType.Udp);
    private WebApplication _app = null!;

    private string Url => $"https://127.0.0.1:{_port}";

    public async Task InitializeAsync() => _app = await ServerHost.StartAsync(new ServerOptions
    {
        DataDir = _dir,
        Port = _port,
        Certificate = ServerHost.CreateCertificate("localhost"),
        Quiet = true,
        DiscoveryPort = _discoveryPort,
    });

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Pooled SQLite connections are cleared so the data folder can be deleted. An IOException
        // is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static int FreePort(SocketType type, ProtocolType protocol)
    {
        using var s = new Socket(AddressFamily.InterNetwork, type, protocol);
        // Binding to port 0 makes the OS assign a free port. The socket is closed on return, which
        // frees the port for the server.
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    /// <summary>
    /// The proxy implements T and forwards each call through the given client.
    /// </summary>
    private static T Proxy<T>(RemoteClient client) where T : class => (T)RemoteProxy<T>.Create(client);

    [Fact]
    public void Every_service_a_till_may_call_is_registered_on_the_Merkez()
    {
        // Every type a till may call must resolve from the server's service container.
        foreach (var t in RemoteServices.Types)
            Assert.True(_app.Services.GetService(t) is not null, t.Name + " is not registered");
    }

    /// <summary>Pairs a till with the code shown on the Merkez and returns its client.</summary>
    private async Task<(RemoteClient Client, PairResponse Pair)> PairAsync(string device = "cihaz-1")
    {
        using var first = new RemoteClient(Url);
        // The pairing code is read from the data folder, as the Merkez shows it.
        var pair = await first.PairAsync(new PairRequest(ServerHost.PairingCode(_dir), device, "KASA-1"));
        Assert.True(pair.Ok, pair.Error);
        // The returned client trusts the certificate thumbprint that the first connection saw and
        // sends the terminal key with each call.
        return (new RemoteClient(Url, first.SeenThumbprint) { TerminalKey = pair.TerminalKey }, pair);
    }

    [Fact]
    public async Task A_paired_till_creates_the_owner_signs_in_sells_and_reads_the_sale_back()
    {
        var (client, pair) = await PairAsync();
        using var _ = client;
        var auth = Proxy<IAuthService>(client);

        // A fresh server has no users, so the owner can be created.
        Assert.False(await auth.HasUsersAsync());
        await auth.CreateOwnerAsync("patron", "İşletme Sahibi", "gizli123");
        var owner = (await auth.LoginAsync("patron", "gizli123"))!;
        var product = await Proxy<ICatalogService>(client).SaveProductAsync(
            new Product { Name = "Çay 1 kg", Barcode = "8690001000011", SalePrice = 150m, VatRate = 10m, Stock = 5m }, owner.Id);
        // Sells 2 at 150 with 10 VAT, paid 300 in cash.
        var sold = await Proxy<IStandardCheckoutService>(client).CompleteAsync(new CheckoutRequest(
            Guid.NewGuid(), owner.Id, [new CheckoutLine(product.Id, product.Name, 2m, 150m, 10m)],
            [new CheckoutPayment(PaymentMethod.Cash, 300m, 300m)]));
        var sale = await Proxy<ISalesService>(client).GetAsync(sold.SaleId);

        Assert.Equal(300m, sale!.Total);
        // The sale is stamped with the terminal id that pairing returned.
        Assert.Equal(pair.TerminalId, sale.TerminalId);
        Assert.Equal(2m, Assert.Single(sale.Lines).Quantity);
    }

    [Fact]
    public async Task A_cashier_hands_the_till_over_to_a_verified_cashier_who_then_sells_under_their_own_session()
    {
        var (client, _) = await PairAsync();
        using var c = client;
        var auth = Proxy<IAuthService>(client);
        var staff = Proxy<IStaffService>(client);
        var shifts = Proxy<IShiftManagement>(client);
        await auth.CreateOwnerAsync("patron", "İşletme Sahibi", "gizli123");
        var owner = (await auth.LoginAsync("patron", "gizli123"))!;
        var tea = await Proxy<ICatalogService>(client).SaveProductAsync(
            new Product { Name = "Çay 1 kg", SalePrice = 150m, VatRate = 10m, Stock = 5m }, owner.Id);
        await staff.CreateAsync(new StaffInput("ayse", "Ayşe", Role.Cashier, true, null), "sifre123", "4821", owner);
        await staff.CreateAsync(new StaffInput("mehmet", "Mehmet", Role.Cashier, true, null), "sifre456", "7395", owner);

        var giver = (await staff.LoginWithPinAsync("ayse", "4821"))!;
        // The giving cashier opens a shift with 100 as the opening amount.
        var shift = await shifts.OpenAsync(giver.Id, 100m);
        // HandoverWindow verifies the receiver's PIN as Dialogs.VerifyAsync does.
        var receiver = (await staff.LoginWithPinAsync("mehmet", "7395"))!;
        // Hands the shift to the receiver with 100 counted and an empty note, acting as the giver.
        var handover = await shifts.HandoverAsync(shift, receiver.Id, 100m, "", giver);
        // The giver's history is read right after the handover and must contain the handover
        // entry.
        var giversLog = await staff.HistoryAsync(giver.Id);
        // ShellViewModel.TakeOverAsync: the giver's session ends, the receiver's starts.
        await staff.LogoutAsync(giver);
        await staff.LogSwitchAsync(giver, receiver);
        // The sale is made under the receiver's user id.
        var sold = await Proxy<IStandardCheckoutService>(client).CompleteAsync(new CheckoutRequest(
            Guid.NewGuid(), receiver.Id, [new CheckoutLine(tea.Id, tea.Name, 1m, 150m, 10m)],
            [new CheckoutPayment(PaymentMethod.Cash, 150m, 150m)]));

        Assert.Equal(("Ayşe", "Mehmet"), (handover.From, handover.To));
        Assert.Contains(giversLog, a => a.Action == "Kasa devir teslimi");
        Assert.Equal(receiver.Id, (await Proxy<ISalesService>(client).GetAsync(sold.SaleId))!.UserId);
    }

    [Fact]
    public async Task A_tills_test_page_prints_on_its_own_printer_and_other_tills_do_not_see_the_job()
    {
        var (till, _) = await PairAsync("cihaz-1");
        var (other, _) = await PairAsync("cihaz-2");
        using var t1 = till;
        using var t2 = other;
        var auth = Proxy<IAuthService>(till);
        await auth.CreateOwnerAsync("patron", "İşletme Sahibi", "gizli123");
        var owner = (await auth.LoginAsync("patron", "gizli123"))!;
        // The second till signs in too, so that its GetJobsAsync call has a session.
        await Proxy<IAuthService>(other).LoginAsync("patron", "gizli123");
        var file = Path.Combine(_dir, "kasa-1.prn");
        var settings = Proxy<ISettingsService>(till);
        // The first till's printer target is a file in the data folder.
        await settings.SaveAsync((await settings.GetAsync()) with { PrinterName = "FILE:" + file }, owner.Id);
        // App.AddTill wraps the Merkez's print service so the till prints on its own printer.
        var printing = new TerminalPrintService(Proxy<IPrintService>(till), settings, new WindowsReceiptPrinter());

        await printing.EnqueueTestPageAsync();

        // Latin1 decoding keeps each byte as one character, so the page heading can be found in
        // the raw file.
        Assert.Contains("YAZDIRMA TEST", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(file)));
        // Exactly one job exists for this till, and it is marked Printed.
        Assert.Equal(PrintJobStatus.Printed, Assert.Single(await printing.GetJobsAsync()).Status);
        // The other till's job list is empty, so jobs are kept per terminal.
        Assert.Empty(await Proxy<IPrintService>(other).GetJobsAsync());
    }

    [Fact]
    public async Task A_wrong_code_is_not_paired_and_a_call_without_a_session_is_refused()
    {
        using var stranger = new RemoteClient(Url);
        // A wrong pairing code gets no terminal key.
        var wrong = await stranger.PairAsync(new PairRequest("YANLIS99", "cihaz-2", "KASA-2"));
        var (client, _) = await PairAsync();
        using var c = client;

        // This till is paired but never signed in, so the call is refused with PosException.
        var refused = await Assert.ThrowsAsync<PosException>(() =>
            Proxy<ISalesService>(client).GetHistoryAsync(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow));

        Assert.False(wrong.Ok);
        Assert.Null(wrong.TerminalKey);
        Assert.StartsWith("Merkezde oturum yok", refused.Message);
    }

    [Fact]
    public async Task Discovery_answers_a_probe_with_the_https_port()
    {
        // Probes the loopback discovery port and waits two seconds for answers.
        var found = await Discovery.FindAsync(TimeSpan.FromSeconds(2), _discoveryPort, IPAddress.Loopback);

        // Exactly one answer arrives, carrying the HTTPS URL with the server's port.
        Assert.Equal($"https://127.0.0.1:{_port}", Assert.Single(found).Url);
    }
}
