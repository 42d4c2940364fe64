/*
 * Controls one named Windows service through sc.exe. Each Exists, IsRunning, start or stop check
 * runs sc.exe again and reads its STATE line. Start and stop return true at once when the service
 * is already in the target state. Otherwise they send the command and poll every half second until
 * that state appears or the timeout passes.
 */
using CalleLix.Application;

namespace CalleLix.Infrastructure.Services;

// Windows hizmetini sc.exe ile sorgular, durdurur ve başlatır. Sorgu çıktısından yalnız
// `STATE` satırı okunur ve İngilizce anahtarlarla (RUNNING/STOPPED/PENDING) değerlendirilir;
// tanınmayan durum "?" olur, hizmet bulunamazsa ya da sc.exe çalıştırılamazsa "NONE".
public sealed class WindowsServiceControl : IServiceControl
{
    readonly string _name;
    public WindowsServiceControl(string name) { _name = name; }

    static string Sc(params string[] argv)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
        };
        foreach (var a in argv) psi.ArgumentList.Add(a);          // kabuk yok: ad enjekte edilemez
        // ReadToEnd returns only when sc.exe closes its output, after which the exit wait is
        // capped at 15 seconds.
        using var p = System.Diagnostics.Process.Start(psi)!;
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit(15_000);
        return o;
    }

    static string State(string o)
    {
        foreach (var line in o.Split('\n'))
            if (line.Contains("STATE"))
                return line.Contains("RUNNING") ? "RUNNING" : line.Contains("STOPPED") ? "STOPPED"
                    : line.Contains("PENDING") ? "PENDING" : "?";
        return "NONE";                                             // örneğin "FAILED 1060: ... does not exist"
    }

    string Query()
    {
        // Failure to launch sc.exe is reported as NONE, the same as a missing service.
        try { return State(Sc("query", _name)); }
        catch (System.ComponentModel.Win32Exception) { return "NONE"; }
        catch (InvalidOperationException) { return "NONE"; }
    }

    public bool Exists => Query() != "NONE";
    public bool IsRunning => Query() == "RUNNING";

    async Task<bool> WaitAsync(string want, TimeSpan t)
    {
        var end = DateTime.UtcNow + t;
        // A final check after the deadline means even a zero timeout queries once.
        while (DateTime.UtcNow < end) { if (Query() == want) return true; await Task.Delay(500); }
        return Query() == want;
    }

    public async Task<bool> StopAsync(TimeSpan timeout)
    {
        if (Query() == "STOPPED") return true;
        // The output of the stop command is discarded; success is judged only by the polled state.
        Sc("stop", _name);
        return await WaitAsync("STOPPED", timeout);
    }

    public async Task<bool> StartAsync(TimeSpan timeout)
    {
        if (Query() == "RUNNING") return true;
        Sc("start", _name);
        return await WaitAsync("RUNNING", timeout);
    }
}
