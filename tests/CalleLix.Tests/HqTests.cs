/*
 * Starts the HQ web host on a loopback HTTPS port, with its own data folder for each test, and
 * drives it the way operators and branches do. Admin users and enrolment codes are written
 * straight into the HQ database. Sign-in and reports go through the JSON API with a bearer token.
 * Branches enrol and sync from their own SQLite files. Each test's state is the temp folder, the
 * port chosen in the constructor, and the _allowance delegate, which the host reads through a
 * wrapper so that a test can replace it after start-up.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Hq;
using CalleLix.Infrastructure.Licensing;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;
using CalleLix.Infrastructure.Sync;
using CalleLix.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;

namespace CalleLix.Tests;

/// <summary>
/// The Genel Merkez server (HqHost) on 127.0.0.1, with users and codes made the way the command
/// line makes them (HqAdmin) and branches enrolling through 007's BranchService and HqClient.
/// </summary>
public sealed class HqTests : IAsyncLifetime
{
    /// <summary>
    /// The folder holds the HQ data under hq plus one subfolder for each branch. DisposeAsync
    /// deletes all of it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "callelix-hq-" + Guid.NewGuid().ToString("N"));
    private readonly int _port;
    private WebApplication _app = null!;
    // Licensed by default (the issue allows a test to set the allowance); one test swaps in the real licence.
    private Func<Task<HqAllowance>> _allowance = () => Task.FromResult(HqAllowance.Unlimited);
    /// <summary>
    /// Certificate validation is switched off on this client, so HTTPS calls to the loopback host
    /// succeed whatever certificate it presents.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler
    { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });

    public HqTests()
    {
        // Binding to port 0 gets a free port. The socket is disposed when the constructor ends,
        // which releases the port for the host started in InitializeAsync.
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        _port = ((IPEndPoint)s.LocalEndPoint!).Port;
        // The trailing slash makes relative paths such as "api/hq/login" append to the base
        // address instead of replacing its last segment.
        _http.BaseAddress = new Uri(Url + "/");
    }

    private string Url => $"https://127.0.0.1:{_port}";
    private string HqDir => Path.Combine(_dir, "hq");

    /// <summary>
    /// Allowance wraps the field in a lambda instead of passing its current value. A test that
    /// reassigns _allowance therefore changes what the running host sees.
    /// </summary>
    public async Task InitializeAsync() => _app = await HqHost.StartAsync(new HqOptions
    {
        DataDir = HqDir,
        Port = _port,
        Quiet = true,
        Allowance = () => _allowance(),
    });

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Pooled SQLite connections keep the database files open. Clearing the pools first lets
        // the folder be deleted, and an IOException from a leftover handle is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>Runs one HqAdmin job on the HQ database, as Program's Act does.</summary>
    private async Task<T> AdminAsync<T>(Func<HqDbContext, Task<T>> job)
    {
        // Opens the same genel-merkez.db that the host uses under HqDir, so rows written here are
        // visible through the API.
        await using var db = new HqDbContext(HqDbContext.Options(Path.Combine(HqDir, "genel-merkez.db")));
        return await job(db);
    }

    private async Task<JsonElement> LoginAsync(string user, string password)
    {
        var r = await _http.PostAsJsonAsync("api/hq/login", new { Username = user, Password = password });
        // The body is read as a raw JsonElement so that tests can check Ok and whether a Token
        // property is present at all.
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    private async Task<(BranchService Branch, PosDbContextFactory F, SessionUser Owner)> BranchAsync(string name)
    {
        var path = Path.Combine(_dir, name, "callelix.db");
        // Each branch name gets its own folder and database file. The file is created and migrated
        // before the factory opens it.
        PosDbContextFactory.Initialize(path);
        var f = new PosDbContextFactory(PosDbContextFactory.Options(path));
        // The owner is created and signed in on that branch database, which gives the session that
        // EnrollAsync and the sale need.
        return (new BranchService(f), f, await InfrastructureStartTests.OwnerAsync(f));
    }

    [Fact]
    public async Task Admin_added_on_the_command_line_signs_in_and_reads_the_branches()
    {
        // The job returns 0 only because AdminAsync requires a result. A branchCodes value of "*"
        // is passed for this admin.
        await AdminAsync(async db => { await HqAdmin.CreateUserAsync(db, "yonetici", "Ali", "Sifre1234", isAdmin: true, branchCodes: "*", actor: "komut satırı"); return 0; });

        var login = await LoginAsync("yonetici", "Sifre1234");
        Assert.True(login.GetProperty("Ok").GetBoolean());
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/hq/branches");
        req.Headers.Authorization = new("Bearer", login.GetProperty("Token").GetString());
        var res = await _http.SendAsync(req);

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // No branch has enrolled yet, so the list comes back as an empty JSON array.
        Assert.Equal(0, (await res.Content.ReadFromJsonAsync<JsonElement>()).GetArrayLength());
    }

    [Fact]
    public async Task Wrong_password_is_refused()
    {
        await AdminAsync(async db => { await HqAdmin.CreateUserAsync(db, "yonetici", "Ali", "Sifre1234", isAdmin: true, branchCodes: "*", actor: "komut satırı"); return 0; });

        var login = await LoginAsync("yonetici", "yanlis-sifre");

        Assert.False(login.GetProperty("Ok").GetBoolean());
        // A failed login carries no Token property at all, not even a null one.
        Assert.False(login.TryGetProperty("Token", out _));
    }

    [Fact]
    public async Task Panel_is_served_at_the_root()
    {
        var res = await _http.GetAsync("");

        Assert.Equal("text/html", res.Content.Headers.ContentType?.MediaType);
        Assert.Contains("/api/hq/login", await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Enrolment_code_works_once_and_is_refused_the_second_time()
    {
        var code = await AdminAsync(db => HqAdmin.CreateEnrollCodeAsync(db, "ANK01", "Ankara", "komut satırı"));
        using var hq = new HqClient(Url);

        // Both calls use the same code with different device Guids and machine names.
        var first = await hq.EnrollAsync(new HqEnrollRequest(code, Guid.NewGuid(), "SUBE", "Şube", "PC-1", "test"));
        var second = await hq.EnrollAsync(new HqEnrollRequest(code, Guid.NewGuid(), "SUBE", "Şube", "PC-2", "test"));

        Assert.True(first.Ok, first.Error);
        Assert.Equal(("ANK01", "Ankara"), (first.BranchCode, first.BranchName));
        // The second use is refused and receives no branch key.
        Assert.False(second.Ok);
        Assert.Null(second.BranchKey);
    }

    [Fact]
    public async Task Without_a_licence_a_branch_cannot_enrol()
    {
        // The licence service as Program builds it: shipped (empty) trusted keys, no licence file.
        var license = new LicenseService(new LicenseVerifier(TrustedKeyStore.LoadEmbedded(), allowTestKeys: false),
            Path.Combine(_dir, "license"), DeviceIdentity.Compute(),
            evidence: new WindowsDeviceEvidence(appTag: "CalleLix-Cihaz-v2", keyDir: _dir));
        // From here on, every allowance check by the host refreshes the real licence service. With
        // the embedded trusted keys and no licence file, that refresh yields no usable licence.
        _allowance = async () => HqAllowance.FromLicense(await license.RefreshAsync());
        var code = await AdminAsync(db => HqAdmin.CreateEnrollCodeAsync(db, "ANK01", "Ankara", "komut satırı"));
        var (branch, _, owner) = await BranchAsync("sube");

        // Enrolment is refused with a PosException whose message mentions the licence.
        var ex = await Assert.ThrowsAsync<PosException>(() => branch.EnrollAsync(Url, code, owner));

        Assert.Contains("lisans", ex.Message, StringComparison.OrdinalIgnoreCase);
        // The refused attempt leaves the branch not enrolled in its own database.
        Assert.False((await branch.GetAsync()).Enrolled);
    }

    [Fact]
    public async Task Enrolled_branch_pushes_a_sale_and_the_report_shows_it()
    {
        var code = await AdminAsync(db => HqAdmin.CreateEnrollCodeAsync(db, "ANK01", "Ankara", "komut satırı"));
        await AdminAsync(async db => { await HqAdmin.CreateUserAsync(db, "yonetici", "Ali", "Sifre1234", isAdmin: true, branchCodes: "*", actor: "komut satırı"); return 0; });
        var (branch, f, owner) = await BranchAsync("sube");
        var enrolled = await branch.EnrollAsync(Url, code, owner);
        var tea = await new CatalogService(f).SaveProductAsync(new Product { Name = "Çay", SalePrice = 40m, VatRate = 20, Stock = 5 }, null);
        // Sells 2 of the product at 40 with 20 VAT, paid 80 in cash, on the branch's own database.
        await new StandardCheckoutService(f, new SettingsService(f)).CompleteAsync(new CheckoutRequest(Guid.NewGuid(), owner.Id,
            [new CheckoutLine(tea.Id, tea.Name, 2, 40m, 20)], [new CheckoutPayment(PaymentMethod.Cash, 80m)]));

        // SyncNowAsync pushes the queued sale to HQ. The test expects no error from it.
        var sync = await branch.SyncNowAsync();

        Assert.Equal((true, "ANK01"), (enrolled.Enrolled, enrolled.Code));
        Assert.Null(sync.Error);
        var token = (await LoginAsync("yonetici", "Sifre1234")).GetProperty("Token").GetString();
        // Today's local date in yyyy-MM-dd is used as both from and to, with an empty branch
        // parameter.
        var day = DateTime.Today.ToString("yyyy-MM-dd");
        using var req = new HttpRequestMessage(HttpMethod.Get, $"api/hq/report?from={day}&to={day}&branch=");
        req.Headers.Authorization = new("Bearer", token);
        var report = await (await _http.SendAsync(req)).Content.ReadFromJsonAsync<JsonElement>();
        // The report must hold exactly one branch row, the enrolled ANK01.
        var row = Assert.Single(report.GetProperty("Branches").EnumerateArray());
        Assert.Equal("ANK01", row.GetProperty("Code").GetString());
        // One sale, gross 80 (2 × 40), all of it cash.
        Assert.Equal((1, 80m, 80m), (row.GetProperty("SaleCount").GetInt32(), row.GetProperty("Gross").GetDecimal(), row.GetProperty("Cash").GetDecimal()));
    }
}
