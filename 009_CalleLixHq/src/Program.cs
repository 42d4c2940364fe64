/*
 * Either performs one command-line task and exits, or runs the headquarters server. The user and
 * enrollment-code commands open the database through Act and return before any licensing work. The
 * license request and import commands go through the LicenseService and exit. Otherwise the
 * license is refreshed and reported, the host is started with an allowance callback, and the
 * process waits for shutdown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CalleLix.Application;
using CalleLix.Hq;
using CalleLix.Infrastructure.Licensing;
using CalleLix.Infrastructure.Sync;
using CalleLix.Licensing;
using Microsoft.Extensions.Hosting;

Console.OutputEncoding = System.Text.Encoding.UTF8;

var data = Arg("--data") ?? Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "CalleLix", "GenelMerkez");
// Arg returns null when --port is absent, so TryParse fails and HqClient.DefaultPort is used.
var port = int.TryParse(Arg("--port"), out var p) ? p : HqClient.DefaultPort;
var dbPath = Path.Combine(data, "genel-merkez.db");

// --- Yönetici komutları ---
if (args.Contains("--yonetici"))
    return await Act(async db =>
    {
        // Indexes count the values that follow the flag: for "--yonetici a b c", index 1 is a, 2
        // is b and 3 is c. A missing third value becomes an empty string.
        await HqAdmin.CreateUserAsync(db,
            Arg("--yonetici", 1)!, Arg("--yonetici", 3) ?? "", Arg("--yonetici", 2),
            isAdmin: true, branchCodes: "*", actor: "komut satırı");
        Console.WriteLine("Yönetici eklendi.");
    });
if (args.Contains("--kullanici"))
    return await Act(async db =>
    {
        await HqAdmin.CreateUserAsync(db,
            Arg("--kullanici", 1)!, "", Arg("--kullanici", 2),
            isAdmin: false, branchCodes: Arg("--kullanici", 3) ?? "", actor: "komut satırı");
        Console.WriteLine("Kullanıcı eklendi.");
    });
if (args.Contains("--kayit-kodu"))
    return await Act(async db =>
    {
        var code = await HqAdmin.CreateEnrollCodeAsync(db,
            Arg("--kayit-kodu", 1)!, Arg("--kayit-kodu", 2) ?? "", actor: "komut satırı");
        Console.WriteLine("Şube kayıt kodu (7 gün, tek kullanımlık): " + code);
    });

// --- Lisans ---
var licDir = Arg("--license-dir") ?? Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "CalleLix", "license");
var license = new LicenseService(new LicenseVerifier(TrustedKeyStore.LoadEmbedded(), allowTestKeys: false),
    licDir, DeviceIdentity.Compute(),
    evidence: new WindowsDeviceEvidence(appTag: "CalleLix-Cihaz-v2"));
if (args.Contains("--lisans-istek"))
{
    Console.WriteLine(license.CreateActivationRequest(null, appVersion: HqHost.Version));
    return 0;
}
var lic = Arg("--lisans-yukle");
if (lic != null)
{
    try
    {
        var info = await license.ImportAsync(await File.ReadAllTextAsync(lic));
        Console.WriteLine("Lisans yüklendi: " + info.LicenseNo + " · "
            + HqAllowance.FromLicense(info).Message);
        return 0;
    }
    catch (Exception ex) when (ex is PosException or IOException)
    {
        // Only PosException and IOException turn into exit code 1; any other exception propagates.
        Console.WriteLine("HATA: " + ex.Message);
        return 1;
    }
}

// --- Sunucu ---
var info0 = await license.RefreshAsync();
Console.WriteLine($"Genel merkez lisansı: {info0.Status} {info0.LicenseNo} · "
    + HqAllowance.FromLicense(info0).Message + " · cihaz kimliği " + info0.DeviceId);

var host = await HqHost.StartAsync(new HqOptions
{
    DataDir = data,
    Port = port,
    Allowance = async () =>
    {
        // The license is refreshed on every call, so the server's allowance follows the current
        // license state rather than the one read at startup.
        var l = await license.RefreshAsync();
        return HqAllowance.FromLicense(l);
    },
});
Console.WriteLine($"CalleLix Genel Merkez {HqHost.Version} çalışıyor · https://localhost:{port}/ · veri {data}");
await host.WaitForShutdownAsync();
return 0;

async Task<int> Act(Func<HqDbContext, Task> act)
{
    HqDbContext.Initialize(dbPath);
    var db = new HqDbContext(HqDbContext.Options(dbPath));
    // Only PosException is reported with exit code 1; other exceptions propagate, and the context
    // is disposed either way.
    try { await act(db); return 0; }
    catch (PosException ex) { Console.WriteLine("HATA: " + ex.Message); return 1; }
    finally { await db.DisposeAsync(); }
}
// SkipWhile drops arguments up to the first occurrence of n, and Skip(i) then moves past it. With
// args "--port 5000", Arg("--port") yields "5000".
string? Arg(string n, int i = 1) => args.SkipWhile(a => a != n).Skip(i).FirstOrDefault();
