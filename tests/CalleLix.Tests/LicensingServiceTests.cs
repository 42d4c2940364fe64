/*
 * Tests the licence service, built as the programs build it, with a fresh temp folder per test.
 * The folder holds the licence folder and serves as the device evidence key directory. The tests
 * cover activation requests, missing and untrusted licences, and the announcement client. A stub
 * HttpMessageHandler stands in for the announcement server: it records every URI it is asked for
 * and answers with a fixed status and body, so tests can check both what was requested and how
 * failures are reported.
 */
using System.Net;
using System.Text;
using CalleLix.Application;
using CalleLix.Infrastructure.Licensing;
using CalleLix.Licensing;

namespace CalleLix.Tests;

/// <summary>
/// The licence service as the programs build it: the shipped trusted keys, this machine's device
/// id and device evidence, and a licence folder of its own.
/// </summary>
public sealed class LicensingServiceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "callelix-lic-" + Guid.NewGuid().ToString("N"));
    private readonly LicenseService _svc;

    public LicensingServiceTests()
    {
        // Test keys are refused, the device id is computed from this machine, and evidence keys go
        // under the test folder.
        _svc = new LicenseService(new LicenseVerifier(TrustedKeyStore.LoadEmbedded(), allowTestKeys: false),
            Path.Combine(_dir, "license"), DeviceIdentity.Compute(),
            evidence: new WindowsDeviceEvidence(appTag: "CalleLix-Cihaz-v2", keyDir: _dir));
    }

    public void Dispose()
    {
        // An IOException from a file that is still open is ignored, and the folder is left behind.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>A licence text that decodes but is signed by a key this build does not trust.</summary>
    private static string UntrustedLicence() => LicenseFormat.EncodeLicense(new LicenseEnvelope(
        Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")), "vendor-2026", LicenseFormat.Alg, Convert.ToBase64String(new byte[256])));

    [Fact]
    public void Activation_request_carries_this_device_and_a_proof_of_its_key()
    {
        var text = _svc.CreateActivationRequest(null, "1.0.0");

        // If decoding fails, the error TryDecodeRequest reports becomes the assertion message.
        Assert.True(LicenseFormat.TryDecodeRequest(text, out var req, out var error), error);
        Assert.Equal(DeviceIdentity.Compute(), req!.DeviceId);
        Assert.Equal("yazilim", req.KeyLevel);
        // The proof is the device key's signature over the request's own fields.
        var payload = HwidPolicy.ProofPayload(req.RequestId, req.DeviceId, req.CreatedAt, req.Hw, null);
        // The payload is rebuilt from the decoded fields and checked with the request's own public
        // key, so any altered field makes verification fail.
        Assert.True(HwidPolicy.VerifyProof(Convert.FromBase64String(req.KeyPublic), payload, Convert.FromBase64String(req.Proof)));
    }

    [Fact]
    public async Task Without_a_licence_there_is_no_usable_licence_and_no_sale()
    {
        // The licence folder does not exist yet, so there is nothing to load.
        var info = await _svc.RefreshAsync();

        Assert.Equal(LicenseStatus.Missing, info.Status);
        Assert.False(info.HasUsableLicense);
        // No sale is allowed at the current time, and the blocked reason explains why.
        Assert.False(_svc.CanCompleteSale(DateTime.UtcNow));
        Assert.StartsWith("Geçerli lisans yok", _svc.SaleBlockedReason);
    }

    [Fact]
    public async Task Licence_from_an_untrusted_key_is_refused_and_not_installed()
    {
        // The import is refused with the exact untrusted-key message.
        var ex = await Assert.ThrowsAsync<PosException>(() => _svc.ImportAsync(UntrustedLicence()));

        Assert.Equal("Lisans, bu sürümün tanımadığı bir anahtarla imzalanmış.", ex.Message);
        // The refused licence is not written to the licence file.
        Assert.False(File.Exists(Path.Combine(_dir, "license", "license.kposlic")));
        Assert.Equal(LicenseStatus.Missing, (await _svc.RefreshAsync()).Status);
    }

    [Fact]
    public async Task Untrusted_licence_file_put_in_the_folder_reads_as_invalid()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "license"));
        // Writing the file directly bypasses the check that ImportAsync makes.
        await File.WriteAllTextAsync(Path.Combine(_dir, "license", "license.kposlic"), UntrustedLicence());

        var info = await _svc.RefreshAsync();

        // A file that is present but fails verification reads as Invalid, not Missing, and is not
        // usable.
        Assert.Equal((LicenseStatus.Invalid, false), (info.Status, info.HasUsableLicense));
    }

    /// <summary>Answers every request with the given status and body.</summary>
    private sealed class Server(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Collects every requested URI in the order the requests arrive.
        /// </summary>
        public List<Uri> Asked { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!);
            // Every request gets the same status and body, labelled as UTF-8 JSON.
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task Announcements_are_fetched_kept_and_marked_read()
    {
        var now = DateTimeOffset.UtcNow;
        // a1 is two days old, a2 is three days old and important, and old ended a day ago.
        var body = $$"""
            {"announcements":[
              {"id":"a1","title":"Bakım","body":"Pazar 02:00","kind":"bakim","important":false,"publishedAt":"{{now.AddDays(-2):O}}"},
              {"id":"a2","title":"Uyarı","body":"Yeni sürüm","kind":"uyari","important":true,"publishedAt":"{{now.AddDays(-3):O}}"},
              {"id":"old","title":"Bitti","body":"-","kind":"genel","important":false,"publishedAt":"{{now.AddDays(-9):O}}","endsAt":"{{now.AddDays(-1):O}}"}]}
            """;
        var server = new Server(HttpStatusCode.OK, body);
        // The base address comes from a delegate. The announcement list is stored under _dir.
        var client = new AnnouncementClient(_svc, _dir, () => "https://api.quadano.example", new HttpClient(server));

        // A successful refresh returns null and makes exactly one request, to the announcements
        // path.
        Assert.Null(await client.RefreshAsync("1.0.0"));
        Assert.Equal("/api/v1/announcements", server.Asked.Single().AbsolutePath);
        // The ended announcement is left out. a2 is listed before a1 even though it was published
        // earlier, so important ones come first.
        Assert.Equal(["a2", "a1"], client.Visible().Select(a => a.Id));
        client.MarkRead("a1");

        // A later start without the network shows the stored list with its read marks.
        var offline = new AnnouncementClient(_svc, _dir, () => "https://api.quadano.example", new HttpClient(new Server(HttpStatusCode.BadGateway, "")));
        // A second client on the same _dir meets a 502 from the server, and the refresh returns
        // that failure as text.
        Assert.Equal("sunucu 502", await offline.RefreshAsync("1.0.0"));
        // It still shows the two stored announcements with one unread and a1 read, so the list and
        // the read marks were saved under _dir.
        Assert.Equal((2, 1, true), (offline.Visible().Count, offline.Unread(), offline.IsRead("a1")));
    }

    [Fact]
    public async Task Announcements_need_a_secure_server_address()
    {
        var server = new Server(HttpStatusCode.OK, """{"announcements":[]}""");
        // The base address is plain http, not https.
        var client = new AnnouncementClient(_svc, _dir, () => "http://duyuru.example", new HttpClient(server));

        Assert.Equal("güvenli bağlantı gerekli", await client.RefreshAsync("1.0.0"));
        // The refresh is refused before any request is sent.
        Assert.Empty(server.Asked);
    }
}
