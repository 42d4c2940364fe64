/*
 * Exercises the remote layer end to end: the JSON options for RPC payloads, interface proxies that
 * send calls through a RemoteClient, the mapping of server exceptions back to client exception
 * types, HTTPS thumbprint pinning and UDP discovery. The RPC tests share RpcLoop, a local
 * HttpListener. It checks the terminal key header, deserializes an RpcRequest and passes it with
 * the session header to the real RpcDispatcher, then writes the response back. The dispatcher
 * resolves services through RpcLoop itself as IServiceProvider, which hands out FakeAuth and
 * FakeAdmin. The pinning test runs its own raw TLS loop instead, answering each connection with a
 * fixed ping reply.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Remote;

namespace CalleLix.Tests;

public class RemoteTests
{
    /// <summary>
    /// Checks that RpcJson.Options keeps named tuple fields and the Granted permission set of
    /// SessionUser across a serialize and deserialize round trip. The sets are compared with
    /// SetEquals, so element order in the JSON does not affect the result.
    /// </summary>
    [Fact]
    public void RpcJson_round_trips_named_tuples_and_read_only_sets()
    {
        (Guid id, string name) tuple = (Guid.NewGuid(), "Ali");
        var user = new SessionUser(Guid.NewGuid(), "ali", "Ali", Role.Cashier, new HashSet<Permission> { Permission.Sell, Permission.Refund });

        var t = JsonSerializer.Deserialize<(Guid id, string name)>(JsonSerializer.Serialize(tuple, RpcJson.Options), RpcJson.Options);
        var u = JsonSerializer.Deserialize<SessionUser>(JsonSerializer.Serialize(user, RpcJson.Options), RpcJson.Options)!;

        Assert.Equal(tuple, t);
        Assert.True(u.Granted!.SetEquals(user.Granted!));
    }

    /// <summary>
    /// FakeAdmin echoes by.Username, so getting the login name back from a null argument shows that
    /// the dispatcher substituted the session user created by the earlier LoginAsync. That makes
    /// the login call a precondition for the admin call.
    /// </summary>
    [Fact]
    public async Task Proxy_calls_run_on_the_dispatcher_with_the_login_token()
    {
        // Each test starts its own loop on a free port. Disposing it closes the listener, which
        // also ends the background accept loop.
        using var server = RpcLoop.Start();
        // TerminalKey must equal RpcLoop.Key, otherwise the loop answers 401 before anything is
        // dispatched.
        using var client = new RemoteClient(server.Url) { TerminalKey = RpcLoop.Key };
        var auth = (IAuthService)RemoteServices.CreateProxy(typeof(IAuthService), client);
        var admin = (IMerkezAdminService)RemoteServices.CreateProxy(typeof(IMerkezAdminService), client);

        SessionUser user = await auth.LoginAsync("ali", "1234");

        Assert.Contains(Permission.Sell, user.Granted!);
        // The SessionUser slot is sent empty; the server fills it from the token.
        Assert.Equal("ali", await admin.RenewPairingCodeAsync(null!));
    }

    /// <summary>
    /// Three refusals in one flow. The first CreateActivationRequestAsync must run before
    /// LoginAsync so that no session exists yet. The second runs after login and reaches FakeAdmin.
    /// The third comes from a client with no terminal key.
    /// </summary>
    [Fact]
    public async Task Server_refusals_come_back_as_their_exception_types()
    {
        using var server = RpcLoop.Start();
        using var client = new RemoteClient(server.Url) { TerminalKey = RpcLoop.Key };
        var auth = (IAuthService)RemoteServices.CreateProxy(typeof(IAuthService), client);
        var admin = (IMerkezAdminService)RemoteServices.CreateProxy(typeof(IMerkezAdminService), client);
        // stranger sets no TerminalKey, so its requests stop at the 401 step of RpcLoop; the test
        // expects that status to reach the caller as a PosException.
        using var stranger = new RemoteClient(server.Url);

        var noSession = await Assert.ThrowsAsync<PosException>(() => admin.CreateActivationRequestAsync(null!));
        await auth.LoginAsync("ali", "1234");
        // With a session the call reaches FakeAdmin, whose DuplicateBarcodeException must arrive
        // on the client as the same type carrying the same message.
        var dup = await Assert.ThrowsAsync<DuplicateBarcodeException>(() => admin.CreateActivationRequestAsync(null!));
        var unknown = await Assert.ThrowsAsync<PosException>(() => ((IAuthService)RemoteServices.CreateProxy(typeof(IAuthService), stranger)).HasUsersAsync());

        Assert.StartsWith("Merkezde oturum yok", noSession.Message);
        Assert.Equal(new DuplicateBarcodeException("8690001").Message, dup.Message);
        Assert.Contains("tanımıyor", unknown.Message);
    }

    /// <summary>
    /// A client created without a pin accepts the throwaway self-signed certificate and records its
    /// hash as SeenThumbprint. A client pinned to a fixed 64-character value that is not that hash
    /// must fail the ping with a PosException.
    /// </summary>
    [Fact]
    public async Task Unpinned_client_records_the_thumbprint_and_a_pinned_one_refuses_another()
    {
        using var cert = SelfSigned();
        using var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        // The loop handles connections one at a time and never exits. Handshakes the client
        // aborts, as the pinned client does, raise AuthenticationException or IOException and are
        // skipped so that accepting continues. Up to 4096 bytes are read as the request without
        // parsing it, and a fixed PingResponse is returned.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var conn = await tcp.AcceptTcpClientAsync();
                using var ssl = new SslStream(conn.GetStream());
                try { await ssl.AuthenticateAsServerAsync(cert); } catch (AuthenticationException) { continue; } catch (IOException) { continue; }
                await ssl.ReadAsync(new byte[4096]);
                byte[] body = JsonSerializer.SerializeToUtf8Bytes(new PingResponse("CalleLix Merkez", "1", DateTime.UtcNow), RpcJson.Options);
                // The header gives the exact body length; the using declarations close the stream
                // and the connection after the body is written.
                await ssl.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await ssl.WriteAsync(body);
            }
        });
        string url = $"https://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}";
        using var first = new RemoteClient(url);
        using var pinned = new RemoteClient(url, new string('A', 64));

        Assert.Equal("CalleLix Merkez", (await first.PingAsync()).Server);
        // The recorded thumbprint must be SHA-256 over the raw DER bytes of the certificate,
        // written as uppercase hex, which is what Convert.ToHexString produces.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(cert.RawData)), first.SeenThumbprint);
        var ex = await Assert.ThrowsAsync<PosException>(() => pinned.PingAsync());
        Assert.Contains("sertifika", ex.Message);
    }

    /// <summary>
    /// RespondAsync answers probes on the chosen port with the given DiscoveryReply, and FindAsync
    /// probes that port on loopback for one second and collects the replies.
    /// </summary>
    [Fact]
    public async Task Discovery_answers_a_probe_with_the_server_address()
    {
        int port;
        // A throwaway UdpClient bound to port 0 only supplies a free port number; it is disposed
        // at once so that the responder can bind that port.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var cts = new CancellationTokenSource();
        Task responder = Discovery.RespondAsync(port, new DiscoveryReply("CalleLix Merkez", "1.0", 7461, "KASA-PC"), cts.Token);

        var found = await Discovery.FindAsync(TimeSpan.FromSeconds(1), port, IPAddress.Loopback);
        // The test expects RespondAsync to finish without throwing once its token is cancelled;
        // awaiting it would surface any failure.
        cts.Cancel();
        await responder;

        var only = Assert.Single(found);
        // The URL combines the address the reply came from with the port carried in the reply
        // (7461), not with the probe port.
        Assert.Equal("https://127.0.0.1:7461", only.Url);
        Assert.Contains("KASA-PC", only.Label);
    }

    /// <summary>
    /// Creates a 2048-bit RSA self-signed certificate valid from one day ago to one day ahead.
    /// Exporting it as PFX and reloading it with X509CertificateLoader yields a certificate that
    /// carries its private key independently of the disposed rsa and c objects, so SslStream can
    /// use it as a server certificate.
    /// </summary>
    static X509Certificate2 SelfSigned()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=CalleLix Merkez (test)", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var c = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// The /api/rpc step of the Merkez on a plain HttpListener (127.0.0.1): terminal key check,
    /// then the real RpcDispatcher over two small fake services.
    /// </summary>
    sealed class RpcLoop : IDisposable, IServiceProvider
    {
        /// <summary>
        /// The value RpcLoop requires in the RpcHeaders.TerminalKey header; the test clients copy
        /// it into TerminalKey.
        /// </summary>
        public const string Key = "test-kasa-anahtari";
        readonly HttpListener _listener = new();
        public string Url { get; private init; } = "";

        /// <summary>
        /// Learns a free port by briefly binding a TcpListener to port 0, registers an HttpListener
        /// prefix on that port and starts a background request loop. The dispatcher gets this loop
        /// as its service provider, along with the remote service types keyed by each type's simple
        /// Name.
        /// </summary>
        public static RpcLoop Start()
        {
            int port;
            using (var t = new TcpListener(IPAddress.Loopback, 0)) { t.Start(); port = ((IPEndPoint)t.LocalEndpoint).Port; }
            var loop = new RpcLoop { Url = $"http://127.0.0.1:{port}" };
            loop._listener.Prefixes.Add(loop.Url + "/");
            loop._listener.Start();
            var dispatcher = new RpcDispatcher(loop, RemoteServices.Types.ToDictionary(t => t.Name));
            _ = Task.Run(async () =>
            {
                // Dispose closes the listener; GetContextAsync then throws, and the catch returns
                // to end the loop.
                while (loop._listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await loop._listener.GetContextAsync(); } catch { return; }
                    // A missing or different key gets 401 with an empty body and never reaches the
                    // dispatcher.
                    if (ctx.Request.Headers[RpcHeaders.TerminalKey] != Key) { ctx.Response.StatusCode = 401; ctx.Response.Close(); continue; }
                    var req = await JsonSerializer.DeserializeAsync<RpcRequest>(ctx.Request.InputStream, RpcJson.Options);
                    // The session header is passed through as it is; before login it is null.
                    var resp = await dispatcher.DispatchAsync(req!, ctx.Request.Headers[RpcHeaders.Session]);
                    ctx.Response.ContentType = "application/json";
                    await JsonSerializer.SerializeAsync(ctx.Response.OutputStream, resp, RpcJson.Options);
                    ctx.Response.Close();
                }
            });
            return loop;
        }

        /// <summary>
        /// Each resolution creates a new fake; any other requested type yields null.
        /// </summary>
        public object? GetService(Type t) => t == typeof(IAuthService) ? new FakeAuth() : t == typeof(IMerkezAdminService) ? new FakeAdmin() : null;
        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// LoginAsync always succeeds with the given username and grants only Sell; HasUsersAsync is
    /// always true.
    /// </summary>
    sealed class FakeAuth : IAuthService
    {
        public Task<bool> HasUsersAsync() => Task.FromResult(true);
        public Task<SessionUser> CreateOwnerAsync(string username, string displayName, string password) => throw new NotSupportedException();
        public Task<SessionUser> LoginAsync(string username, string password)
            => Task.FromResult(new SessionUser(Guid.NewGuid(), username, "Ali", Role.Cashier, new HashSet<Permission> { Permission.Sell }));
    }

    /// <summary>
    /// RenewPairingCodeAsync returns the Username of the SessionUser it receives, so tests can see
    /// which user the dispatcher supplied. CreateActivationRequestAsync always throws
    /// DuplicateBarcodeException to exercise exception mapping.
    /// </summary>
    sealed class FakeAdmin : IMerkezAdminService
    {
        public Task<string> RenewPairingCodeAsync(SessionUser by) => Task.FromResult(by.Username);
        public Task<string> CreateActivationRequestAsync(SessionUser by) => throw new DuplicateBarcodeException("8690001");
        public Task<MerkezStatus> GetStatusAsync(SessionUser by) => throw new NotSupportedException();
        public Task<MerkezStatus> InstallLicenseAsync(string licenseText, SessionUser by) => throw new NotSupportedException();
    }
}
