/*
 * Starts the central HTTPS server that tills talk to. It prepares the data folder, database, TLS
 * certificate, terminal key store and pairing code, and registers the application services as
 * singletons over a shared DbContext factory. It then builds a Kestrel app with three endpoints:
 * ping; pair, which checks the code, throttling, license and device limit before issuing a bearer
 * key; and rpc, which verifies that key and hands the request to the dispatcher inside a terminal
 * scope. A background loop polls for automatic backups, and branch sync and LAN discovery start
 * once the app is listening.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CalleLix.Application;
using CalleLix.Hardware.Printing;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Security;
using CalleLix.Infrastructure.Services;
using CalleLix.Licensing;
using CalleLix.Remote;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CalleLix.Server;

/// <summary>
/// Merkez sunucusu. Uygulama servisleri veritabanının başında yaşar,
/// istemci HTTPS üzerinden RPC ile konuşur.
/// </summary>
public static class ServerHost
{
    public const string Version = "1.0.0-rc.6";

    /// <summary>
    /// Exposes the same type list the RPC dispatcher is built from below.
    /// </summary>
    public static IReadOnlyList<Type> Remotable => RemoteServices.Types;

    public static async Task<WebApplication> StartAsync(ServerOptions o)
    {
        // The database, certificate, key store, pairing code and backup paths all sit in this
        // folder, so it must exist before any of them is touched.
        Directory.CreateDirectory(o.DataDir);
        var db = Path.Combine(o.DataDir, "callelix.db");
        // Runs before the app is built, so every service resolved later sees an initialized
        // database at this path.
        PosDbContextFactory.Initialize(db); // şema bu kapıdan geçer

        // A certificate passed in options is used as is, and nothing is read from or written to
        // disk for it.
        var cert = o.Certificate ?? LoadOrCreateCertificate(o.DataDir);
        // One key store instance is shared by the pair and rpc endpoints, MerkezAdminService and
        // MerkezTerminalService, and it is also registered in DI below.
        var keys = new TerminalKeyStore(Path.Combine(o.DataDir, "kasalar.json"));
        // The returned code is discarded here because the pair endpoint rereads the file on every
        // request.
        PairingCode(o.DataDir); // ilk başlatmada kodu üret

        var builder = WebApplication.CreateSlimBuilder();
        // Listens on every interface at o.Port and accepts HTTPS only.
        builder.WebHost.ConfigureKestrel(k => k.ListenAnyIP(o.Port,
            l => l.UseHttps(cert)));
        // With Quiet set, the loggers created later for backups and RPC errors still exist but
        // have no providers to write to.
        if (o.Quiet) builder.Logging.ClearProviders();
        // Windows hizmeti olarak da çalışabilir.
        builder.Host.UseWindowsService(s => s.ServiceName = "CalleLix Merkez");

        var services = builder.Services;
        // Her hizmet çağrısında taze DbContext.
        services.AddSingleton<IDbContextFactory<Infrastructure.Persistence.PosDbContext>>(
            new PosDbContextFactory(PosDbContextFactory.Options(db)));

        // When no license is given, the GetService<ILicenseGate> calls in the factories below
        // return null.
        if (o.License is not null)
            services.AddSingleton<ILicenseGate>(o.License);

        services.AddSingleton<ISettingsService>(p => new SettingsService(
            p.GetRequiredService<IDbContextFactory<PosDbContext>>(),
            p.GetService<ILicenseGate>(), perTerminalDevices: true));
        services.AddSingleton<IAuthService, AuthService>();
        // ILicenseGate DI'da değilse (lisansız geliştirme) null → plan sınırı uygulanmaz.
        services.AddSingleton<ICatalogService>(p => new CatalogService(
            p.GetRequiredService<IDbContextFactory<PosDbContext>>(),
            p.GetService<ILicenseGate>()));
        services.AddSingleton<ISalesService, SalesService>();
        services.AddSingleton<IStandardCheckoutService, StandardCheckoutService>();
        services.AddSingleton<IShiftService, ShiftService>();
        services.AddSingleton<IPrintService>(p => new PrintService(
            p.GetRequiredService<IDbContextFactory<PosDbContext>>(),
            p.GetRequiredService<ISettingsService>(),
            // Each till takes its own jobs (TakeForTerminalAsync) and prints them on its printer.
            new WindowsReceiptPrinter(), printHere: false));
        services.AddSingleton<ICampaignService, CampaignService>();
        services.AddSingleton<IDrawerLog, DrawerLog>();
        services.AddSingleton<IStockTransferService, StockTransferService>();
        services.AddSingleton<ICustomFieldService, CustomFieldService>();
        services.AddSingleton<ICustomerPriceService, CustomerPriceService>();
        services.AddSingleton<ILotService, LotService>();
        services.AddSingleton<IBundleService, BundleService>();
        services.AddSingleton<IBranchService>(p => new BranchService(
            p.GetRequiredService<IDbContextFactory<PosDbContext>>(),
            Version));
        // Receives o.License directly, so it may get null in an unlicensed run.
        services.AddSingleton<IMerkezAdminService>(p => new MerkezAdminService(
            o.License,
            p.GetRequiredService<TerminalService>(),
            keys, o.DataDir,
            p.GetRequiredService<IDbContextFactory<PosDbContext>>()));
        services.AddSingleton<IStaffService, StaffService>();
        // Registered as a concrete type so that MerkezAdminService and MerkezTerminalService
        // resolve the same singleton; singletons are built on first request, so the registration
        // order does not matter.
        services.AddSingleton<TerminalService>();
        // This wrapper, built with the key store, is the ITerminalService injected into the pair
        // endpoint.
        services.AddSingleton<ITerminalService>(p => new MerkezTerminalService(
            p.GetRequiredService<TerminalService>(), keys,
            p.GetRequiredService<IDbContextFactory<PosDbContext>>()));
        services.AddSingleton<IAccountService>(p => new AccountService(
            p.GetRequiredService<IDbContextFactory<PosDbContext>>(),
            p.GetService<ILicenseGate>()));
        services.AddSingleton<IReportCatalog,
            Infrastructure.Reporting.ReportCatalog>();
        services.AddSingleton<IDayEndService,
            Infrastructure.Reporting.DayEndService>();
        services.AddSingleton<ISerialService, SerialService>();
        services.AddSingleton<IVariantService, VariantService>();
        services.AddSingleton<ILabelService, LabelService>();
        services.AddSingleton<IServiceCaseService, ServiceCaseService>();
        services.AddSingleton<ISerialTraceService, SerialTraceService>();
        services.AddSingleton<IFinanceService, FinanceService>();
        services.AddSingleton<ITradeService, TradeService>();
        services.AddSingleton<IReportService, ReportService>();
        services.AddSingleton<IRefundService, RefundService>();
        services.AddSingleton<IShiftManagement, ShiftManagementService>();
        services.AddSingleton<IHeldCartService, HeldCartService>();
        // Gets the raw database file path and a backups subfolder of the data directory.
        services.AddSingleton<IBackupService>(p =>
            new BackupService(p.GetRequiredService<IDbContextFactory<PosDbContext>>(),
            p.GetRequiredService<ISettingsService>(), db,
            Path.Combine(o.DataDir, "backups")));
        services.AddSingleton<IBackupCenter>(p => new BackupCenterService(
            p.GetRequiredService<IDbContextFactory<PosDbContext>>(),
            p.GetRequiredService<ISettingsService>(),
            p.GetRequiredService<IBackupService>(), db,
            dataDir: o.DataDir,
            imagesDir: Path.Combine(o.DataDir, "images")));
        services.AddSingleton<ICategoryService, CategoryService>();
        services.AddSingleton<IAuditService, AuditService>();
        services.AddSingleton<IOverviewService, Infrastructure.Reporting.OverviewService>();
        services.AddSingleton<ScanService>();
        services.AddSingleton(keys);
        // Maps each remotable type by its simple Name; two types with the same name would make
        // ToDictionary throw when the dispatcher is first resolved.
        services.AddSingleton(p => new RpcDispatcher(p, RemoteServices.Types
            .ToDictionary(t => t.Name)));

        var app = builder.Build();

        {
            // Zamanlanmış otomatik yedek (arka plan).
            var centerLog = app.Services.GetRequiredService<ILoggerFactory>()
                .CreateLogger("CalleLix.Merkez.Yedek");
            // Cancelled when the host begins stopping, and that ends the backup loop at whichever
            // await it is in.
            var stop = app.Lifetime.ApplicationStopping;
            // Runs detached and is not awaited; every exception is caught inside so the task never
            // faults unobserved.
            _ = Task.Run(async () =>
            {
                // Waits 90 seconds after startup before the first attempt, and exits quietly if
                // shutdown comes first.
                try { await Task.Delay(TimeSpan.FromSeconds(90), stop); }
                catch (OperationCanceledException) { return; }
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        // The backup center itself decides whether a backup is due; this loop only
                        // asks every 5 minutes and logs each entry it returns.
                        var e = await app.Services.GetRequiredService<IBackupCenter>()
                            .RunAutoIfDueAsync("zamanlı", stop);
                        foreach (var k in e)
                            centerLog.LogInformation("Merkez otomatik yedek: {File} ({Target})",
                                k.FileName, k.TargetLabel);
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and the loop carries on to the next 5-minute
                        // poll.
                        centerLog.LogWarning(ex, "Merkez otomatik yedek denemesi başarısız");
                    }
                    try { await Task.Delay(TimeSpan.FromMinutes(5), stop); }
                    catch (OperationCanceledException) { return; }
                }
            });
        }

        // Resolving here builds the dispatcher and its type map once, before any request arrives.
        var dispatcher = app.Services.GetRequiredService<RpcDispatcher>();

        // Hatalı eşleştirme denemeleri uzak adrese göre sınırlanır.
        var pairThrottle = new FailureThrottle(10);

        var log = app.Services.GetRequiredService<ILoggerFactory>()
            .CreateLogger("CalleLix.Merkez.Rpc");
        // Unexpected dispatch errors are logged with their reference number under the Rpc
        // category.
        dispatcher.LogError = (refNo, ex) =>
            log.LogError(ex, "Beklenmeyen hata, kayıt no {Ref}", refNo);

        // Needs no key, so clients can check reachability and version before pairing.
        app.MapGet("/api/ping", () => Results.Json(
            new PingResponse("CalleLix Merkez", Version, DateTime.UtcNow), RpcJson.Options));

        // Checks run in this order: request shape, throttle, code, license, device limit, terminal
        // state; only a request that passes all of them gets a key.
        app.MapPost("/api/pair", async (HttpContext http, ITerminalService terminals) =>
        {
            var req = await http.Request.ReadFromJsonAsync<PairRequest>(RpcJson.Options);
            // A missing device id is refused before the throttle is consulted, so it is not
            // counted as a failure.
            if (req is null || string.IsNullOrWhiteSpace(req.DeviceId))
                return Results.Json(new PairResponse(false, "Geçersiz istek."), RpcJson.Options);

            // Clients with an unknown remote address all share the "?" throttle bucket.
            var ip = http.Connection.RemoteIpAddress?.ToString() ?? "?";
            // The block is checked before the code is compared, so a blocked address cannot keep
            // testing codes.
            if (pairThrottle.IsBlocked(ip, DateTime.UtcNow))
            {
                return Results.Json(new PairResponse(false,
                    "Çok sayıda hatalı deneme yapıldı; bu adres bir süre engellendi. Birkaç dakika sonra yeniden deneyin.",
                    null, null, null), RpcJson.Options);
            }

            // Reads the current file each time, so a renewed code takes effect without a restart.
            var code = PairingCode(o.DataDir);
            // Ends are trimmed and letters uppercased, so " abcd2345 " is compared as "ABCD2345";
            // FixedTimeEquals returns false when the lengths differ.
            var presented = Encoding.UTF8.GetBytes((req.Code ?? string.Empty).Trim().ToUpperInvariant());
            var expected = Encoding.UTF8.GetBytes(code);
            if (!CryptographicOperations.FixedTimeEquals(presented, expected))
            {
                // Only a wrong code records a failure against the address.
                pairThrottle.Fail(ip, DateTime.UtcNow);
                return Results.Json(new PairResponse(false,
                    "Eşleştirme kodu hatalı. Kodu merkez bilgisayardaki CalleLix Merkez penceresinden okuyun."),
                    RpcJson.Options);
            }
            // Success is reported before the license checks, so a later license or device-limit
            // refusal does not count as a failed attempt.
            pairThrottle.Success(ip);

            // Lisans kapısı: geçersiz merkezde istemci hiç bağlanamasın.
            if (o.License is { } gate)
            {
                // The snapshot is read once so both checks use the same license state.
                var snap = gate.Current;
                if (!snap.HasUsableLicense)
                {
                    return Results.Json(new PairResponse(false,
                        "Merkezde geçerli lisans yok: " + snap.Message), RpcJson.Options);
                }

                // Lisanstaki kasa sınırı: yeni cihaz sınır doluysa eşleştirilmez.
                var maxDevices = snap.MaxDevices;
                // A limit of 0 or less means no limit, and a device already in the key store may
                // re-pair at the limit: with a limit of 3 and 3 keys, a new device is refused but
                // a known one passes.
                if (maxDevices > 0 && !keys.HasDevice(req.DeviceId.Trim()) && keys.Count >= maxDevices)
                {
                    return Results.Json(new PairResponse(false,
                        $"Lisansınız {maxDevices} kasaya izin veriyor; {keys.Count} kasa zaten bağlı. Ek kasa için lisansınızı yükseltin veya kullanılmayan bir kasayı merkezden kaldırın."),
                        RpcJson.Options);
                }
            }

            // Uses the trimmed device id, and "?" as the name when no machine name is sent.
            var term = await terminals.EnsureAsync(req.DeviceId.Trim(),
                string.IsNullOrWhiteSpace(req.MachineName) ? "?" : req.MachineName.Trim());
            // An inactive terminal is refused without a key being issued.
            if (!term.IsActive)
            {
                return Results.Json(new PairResponse(false,
                    term.Name + " merkezde pasif. Yönetim → Kasalar'dan etkinleştirin."),
                    RpcJson.Options);
            }
            // The issued key is bound to both the terminal id and the device id and is returned
            // with the terminal name and id.
            var bearer = keys.Issue(term.Id, req.DeviceId.Trim());
            return Results.Json(new PairResponse(true, null, bearer, term.Name, term.Id), RpcJson.Options);
        });

        app.MapPost("/api/rpc", async (HttpContext http) =>
        {
            // A missing header yields an empty string, and a key that does not verify returns 401
            // before the body is read.
            var terminalId = keys.Verify(http.Request.Headers["X-Quadano-Terminal"].ToString());
            if (terminalId is null)
                return Results.StatusCode(StatusCodes.Status401Unauthorized);

            var req = await http.Request.ReadFromJsonAsync<RpcRequest>(RpcJson.Options);
            // A body that deserializes to null gets 400 only after authentication has passed.
            if (req is null) return Results.BadRequest();

            // The terminal id stays in scope for the whole dispatch and is released when the using
            // block ends.
            using (TerminalScope.Use(terminalId))
            {
                var session = http.Request.Headers["X-Quadano-Session"].ToString();
                // An empty session header is passed as null rather than as an empty string.
                var resp = await dispatcher.DispatchAsync(
                    req, session is { Length: > 0 } ? session : null);
                return Results.Json(resp, RpcJson.Options);
            }
        });

        // Returns once the server is listening; the caller owns the running app and its shutdown.
        await app.StartAsync();
        // Branch sync and discovery start only after the server is up and stop on the same
        // shutdown token as the backup loop.
        if (o.BranchSync)
        {
            Infrastructure.Sync.BranchSyncLoop.Start(
                app.Services.GetRequiredService<IBranchService>(),
                app.Lifetime.ApplicationStopping);
        }
        // Discovery runs only for a positive port, and its reply advertises the HTTPS port and
        // this machine's name.
        if (o.DiscoveryPort > 0)
        {
            _ = Discovery.RespondAsync(o.DiscoveryPort,
                new DiscoveryReply("CalleLix Merkez", Version, o.Port, Environment.MachineName),
                app.Lifetime.ApplicationStopping);
        }
        return app;
    }

    // ----- Eşleştirme kodu -----

    public static string PairingCode(string dataDir)
    {
        var f = Path.Combine(dataDir, "eslestirme-kodu.txt");
        // A stored code is reused only if its trimmed text is exactly 8 characters; otherwise a
        // new one is generated and overwrites the file. It is uppercased to match the uppercased
        // code a client presents.
        if (File.Exists(f) && File.ReadAllText(f).Trim() is { Length: 8 } ok)
            return ok.ToUpperInvariant();
        const string alphabet = "ABCDEFGHJKLMNPRSTUVYZ23456789"; // karışan harf yok
        // Each of the 8 characters is drawn uniformly from the 29-character alphabet by a
        // cryptographic RNG, giving 29^8 possible codes.
        var code = new string(Enumerable.Range(0, 8)
            .Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)])
            .ToArray());
        File.WriteAllText(f, code);
        return code;
    }

    public static string RenewPairingCode(string dataDir)
    {
        // Yenilemek eski kodu geçersiz kılar.
        var f = Path.Combine(dataDir, "eslestirme-kodu.txt");
        // The old code is kept as .eski, replacing any earlier one, and with the file gone
        // PairingCode generates and saves a fresh code.
        if (File.Exists(f)) File.Move(f, f + ".eski", overwrite: true);
        return PairingCode(dataDir);
    }

    // ----- Sertifika -----

    // Sertifika bir kez üretilip saklanır; parolası diskte DPAPI ile korunur.

    public static X509Certificate2 LoadOrCreateCertificate(string dataDir)
    {
        var pfx = Path.Combine(dataDir, "merkez.pfx");
        var keyFile = Path.Combine(dataDir, "merkez.key");
        // Both files are required; if either is missing, a new certificate and password are
        // created and written over whatever exists.
        if (File.Exists(pfx) && File.Exists(keyFile))
        {
            // The password is protected with machine scope, so any process on this computer can
            // decrypt it, but a copy of the files on another machine cannot.
            var pass = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(keyFile), null, DataProtectionScope.LocalMachine));
            return X509CertificateLoader.LoadPkcs12FromFile(pfx, pass,
                X509KeyStorageFlags.Exportable);
        }
        var cert = CreateCertificate(Environment.MachineName);
        // 24 random bytes become a 48-character hex password.
        var newPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, newPassword));
        File.WriteAllBytes(keyFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(newPassword),
            null, DataProtectionScope.LocalMachine));
        // The certificate is reloaded from the saved file so the instance returned matches what
        // later starts will load.
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, newPassword,
            X509KeyStorageFlags.Exportable);
    }

    /// <summary>Kendi kendine imzalı sunucu sertifikası.</summary>
    public static X509Certificate2 CreateCertificate(string host)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN=CalleLix Merkez ({host})", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The names the certificate is valid for are only this host name, localhost and the IPv4
        // loopback; no LAN address is added.
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(host);
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1")], false));
        // Validity starts one day in the past, so a client whose clock runs slightly behind still
        // accepts it, and it lasts ten years.
        var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(10));
        // Anahtarın dışa aktarılabilir kalması için PKCS#12 üzerinden yeniden yüklenir.
        return X509CertificateLoader.LoadPkcs12(
            cert.Export(X509ContentType.Pfx, ""), "", X509KeyStorageFlags.Exportable);
    }
}
