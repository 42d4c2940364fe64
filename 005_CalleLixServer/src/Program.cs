using CalleLix.Infrastructure.Licensing;
using CalleLix.Licensing;
using CalleLix.Server;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

Console.OutputEncoding = System.Text.Encoding.UTF8;

var data = Arg("--data") ?? Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "CalleLix", "Merkez");
// A missing or non-numeric --port falls back to 7461, the port the tills assume.
var port = int.TryParse(Arg("--port"), out var p) ? p : 7461;
// The Merkez licence lives beside its data, apart from a till's licence on the same computer.
var licDir = Arg("--license-dir") ?? Path.Combine(data, "license");

var license = new LicenseService(new LicenseVerifier(TrustedKeyStore.LoadEmbedded(), allowTestKeys: false),
    licDir, DeviceIdentity.Compute(),
    evidence: new WindowsDeviceEvidence(appTag: "CalleLix-Cihaz-v2"));
var info = await license.RefreshAsync();
Console.WriteLine($"Merkez lisansı: {info.Status} {info.LicenseNo} · {info.Message} · cihaz kimliği {info.DeviceId}");

// Under the Windows service "CalleLix Merkez" (ServerHost calls UseWindowsService) there is no
// console to write to.
var host = await ServerHost.StartAsync(new ServerOptions
{
    DataDir = data,
    Port = port,
    Quiet = WindowsServiceHelpers.IsWindowsService(),
    License = license,
    BranchSync = true,
});
Console.WriteLine($"CalleLix Merkez {ServerHost.Version} çalışıyor · https://localhost:{port}/ · veri {data}"
    + " · eşleştirme kodu " + ServerHost.PairingCode(data));
await host.WaitForShutdownAsync();
return 0;

// Returns the token after the first occurrence of n, or null; "--port 8080" gives "8080".
string? Arg(string n) => args.SkipWhile(a => a != n).Skip(1).FirstOrDefault();
