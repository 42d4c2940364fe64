/*
 * Runs the update helper as a separate dotnet process with command-line switches and checks its
 * exit code and the JSON result it writes under the data directory. Each test builds small shell
 * scripts that stand in for the installer and the app and leave marker files when run. The tests
 * then assert on those files. Every test gets its own temporary directory, which Dispose deletes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalleLix.Tests;

/// <summary>The update helper run as UpdateCoordinator runs it: its own process, the same switches.</summary>
public class UpdaterTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("callelix-upd-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    string Script(string name, string body)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Mode 0b111_101_101 is rwxr-xr-x, so the helper can execute the script directly.
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }

    static (int Code, JsonElement? Result) Run(string dataDir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        // The helper dll is loaded from the test output directory, so it must be copied there
        // alongside the tests.
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CalleLix.Updater.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // A helper still running after 60 seconds fails the test instead of hanging it.
        Assert.True(p.WaitForExit(60_000));
        var result = Path.Combine(dataDir, "updates", "son-guncelleme-sonucu.json");
        // Clone detaches the element from its JsonDocument; a missing result file yields null
        // rather than throwing.
        return (p.ExitCode, File.Exists(result) ? JsonDocument.Parse(File.ReadAllText(result)).RootElement.Clone() : null);
    }

    string[] Switches(string installer, string sha, string app, string data) =>
        ["--installer", installer, "--sha256", sha, "--pid", "0", "--app", app,
         "--expected", "2.0.0", "--data", data, "--app-args", "--data " + data];

    static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// The app relaunch can finish after the helper exits, so this polls up to 20 seconds for a
    /// non-empty file; on timeout ReadAllText throws if the file is still absent.
    /// </summary>
    static string WaitFor(string path)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < until && !(File.Exists(path) && new FileInfo(path).Length > 0)) Thread.Sleep(100);
        return File.ReadAllText(path).Trim();
    }

    [Fact]
    public void Installer_exiting_zero_succeeds_and_relaunches_app_after_update()
    {
        var data = Path.Combine(_dir, "data");
        var installed = Path.Combine(_dir, "installed.txt");
        var relaunched = Path.Combine(_dir, "relaunched.txt");
        var installer = Script("setup.sh", $"echo \"$@\" > '{installed}'\nexit 0");
        var app = Script("app.sh", $"echo \"$@\" > '{relaunched}'");

        // Sha returns uppercase hex, and the test passes it lowercased to the helper.
        var (code, result) = Run(data, Switches(installer, Sha(installer).ToLowerInvariant(), app, data));

        Assert.Equal(0, code);
        Assert.True(result!.Value.GetProperty("ok").GetBoolean());
        Assert.Equal(0, result.Value.GetProperty("code").GetInt32());
        Assert.Equal("Kurulum tamamlandı.", result.Value.GetProperty("message").GetString());
        Assert.Contains("/SILENT", File.ReadAllText(installed));
        // The single --app-args string comes back unchanged with --after-update appended.
        Assert.Equal($"--data {data} --after-update", WaitFor(relaunched));
    }

    [Fact]
    public void Checksum_mismatch_installs_nothing_and_says_so()
    {
        var data = Path.Combine(_dir, "data");
        var installed = Path.Combine(_dir, "installed.txt");
        var installer = Script("setup.sh", $"touch '{installed}'");
        var app = Script("app.sh", "true");

        var (code, result) = Run(data, Switches(installer, new string('0', 64), app, data));

        // A rejected checksum still exits 0; the failure is reported only through ok false and
        // code -10.
        Assert.Equal(0, code);
        Assert.False(result!.Value.GetProperty("ok").GetBoolean());
        Assert.Equal(-10, result.Value.GetProperty("code").GetInt32());
        Assert.Contains("SHA-256", result.Value.GetProperty("message").GetString());
        Assert.False(File.Exists(installed));
    }

    [Fact]
    public void Missing_data_exits_2()
    {
        // Without --data the helper exits with code 2.
        var (code, _) = Run(_dir, "--installer", "x", "--sha256", "y");
        Assert.Equal(2, code);
    }
}
