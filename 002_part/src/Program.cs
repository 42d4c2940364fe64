/*
 * Runs a one-shot installer update: it reads `--key value` arguments, checks the installer file's
 * SHA-256 against the expected hash, and waits for the running app to exit. It then runs the
 * installer silently and waits for it to finish, then relaunches the app. Every outcome goes to a
 * JSON result file and a timestamped log in the updates folder through `Finish`.
 * `FinishAndRestart` then relaunches the app when it can. All helpers share one `LogContext`,
 * passed by ref, so values set in `MainAsync` (such as `app`) are seen by the later calls.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// Güncelleme yardımcısı: Inno kurulum dosyasını SHA-256 ile doğrular, CalleLix'un kapanmasını bekler,
/// sessiz kurur ve uygulamayı yeniden açar.
/// </summary>
internal class Program
{
    private struct LogContext
    {
        /// <summary>
        /// Parsed command-line options, with keys compared case-insensitively.
        /// </summary>
        public Dictionary<string, string> options;

        public string logPath;

        /// <summary>
        /// The updates folder under `--data`; the log and result files are written here.
        /// </summary>
        public string updates;

        /// <summary>
        /// False only when `--no-restart` was passed.
        /// </summary>
        public bool restart;

        /// <summary>
        /// Stays empty until `--app` is read, and `FinishAndRestart` does not relaunch anything
        /// while it is empty.
        /// </summary>
        public string app;
    }

    private static int Main(string[] args)
    {
        // Blocks the synchronous entry point on the async work, so the process exits with its
        // code.
        return MainAsync(args).GetAwaiter().GetResult();
    }

    private static async Task<int> MainAsync(string[] args)
    {
        LogContext logContext = default(LogContext);
        logContext.options = Parse(args);
        string dataRoot;
        try
        {
            // Without `--data` there is no folder for the log or result, so the run exits with 2
            // and writes nothing.
            dataRoot = Need("data", ref logContext);
        }
        catch
        {
            return 2;
        }

        logContext.updates = Path.Combine(dataRoot, "updates");
        Directory.CreateDirectory(logContext.updates);
        logContext.logPath = Path.Combine(logContext.updates, "guncelleme-yardimcisi.log");
        logContext.app = "";
        // Each run gets its own installer log, named from the local start time.
        string setupLog = Path.Combine(logContext.updates, $"kurulum-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        logContext.restart = !logContext.options.ContainsKey("no-restart");
        try
        {
            // A missing argument throws `ArgumentException`; the outer catch records it with code
            // -1.
            string installer = Need("installer", ref logContext);
            string sha = Need("sha256", ref logContext);
            logContext.app = Need("app", ref logContext);
            string expected = Need("expected", ref logContext);
            int pid = (int.TryParse(logContext.options.GetValueOrDefault("pid"), out var parsedPid) ? parsedPid : 0);
            Log("Başladı: " + Path.GetFileName(installer) + " → " + expected, ref logContext);

            using FileStream installerLock = File.Open(installer, FileMode.Open, FileAccess.Read, FileShare.Read);
            FileStream fileStream = File.OpenRead(installer);
            try
            {
                // `Convert.ToHexString` gives uppercase hex, so the case-insensitive compare
                // accepts `--sha256` in either case.
                if (!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(fileStream)), sha, StringComparison.OrdinalIgnoreCase))
                {
                    Finish(ok: false, -10, "Kurulum dosyası doğrulamadan sonra değişmiş (SHA-256 uyuşmuyor); kurulum yapılmadı.", null, ref logContext);
                    return FinishAndRestart(ref logContext);
                }
            }
            finally
            {
                if (fileStream != null)
                {
                    await fileStream.DisposeAsync();
                }
            }

            if (pid > 0)
            {
                try
                {
                    using Process proc = Process.GetProcessById(pid);
                    if (!proc.WaitForExit(TimeSpan.FromMinutes(2.0)))
                    {
                        Finish(ok: false, -11, "CalleLix 2 dakika içinde kapanmadı; kurulum yapılmadı.", null, ref logContext);
                        return FinishAndRestart(ref logContext);
                    }
                }
                catch (ArgumentException)
                {
                }
            }

            Thread.Sleep(800);
            string extra = logContext.options.GetValueOrDefault("installer-args") ?? "";
            // Fixed Inno switches come first, then `--installer-args`. `Trim` drops the trailing
            // space when no extra arguments are given.
            ProcessStartInfo psi = new ProcessStartInfo(installer, ("/SP- /SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /LOG=\"" + setupLog + "\" " + extra).Trim())
            {
                UseShellExecute = true
            };
            Process setup;
            try
            {
                setup = Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                Finish(ok: false, -12, "Windows yönetici izni (UAC) verilmedi; kurulum yapılmadı. Program eski sürümle açılıyor.", null, ref logContext);
                return FinishAndRestart(ref logContext);
            }

            // `Process.Start` can return null when shell execution starts no new process.
            if (setup == null)
            {
                Finish(ok: false, -13, "Kurulum başlatılamadı.", null, ref logContext);
                return FinishAndRestart(ref logContext);
            }

            // Waits with no timeout, as long as the installer runs.
            setup.WaitForExit();
            int code = setup.ExitCode;
            string friendly = code switch
            {
                0 => "Kurulum tamamlandı.",
                1 => "Kurulum başlatılamadı (Inno Setup kodu 1).",
                2 => "Kurulum kullanıcı tarafından başlamadan iptal edildi (kod 2).",
                3 => "Kurulum hazırlık aşamasında hata verdi (kod 3).",
                4 => "Kurulum sırasında ölümcül hata (kod 4); Inno Setup değişiklikleri geri aldı.",
                5 => "Kurulum sırasında iptal edildi (kod 5); değişiklikler geri alındı.",
                8 => "Kurulum hazırlanırken durdu; Windows yeniden başlatma bekliyor olabilir (kod 8).",
                _ => $"Kurulum {code} koduyla bitti.",
            };
            Finish(code == 0, code, friendly, setupLog, ref logContext);
        }
        catch (Exception ex)
        {
            // The installer log is attached only if the installer got far enough to create it.
            Finish(ok: false, -1, "Güncelleme yardımcısı hatası: " + ex.Message, File.Exists(setupLog) ? setupLog : null, ref logContext);
        }

        return FinishAndRestart(ref logContext);
    }

    internal static Dictionary<string, string> Parse(string[] args)
    {
        // Example: `--data C:\d --no-restart --installer-args --x` gives `data="C:\d"`,
        // `no-restart=""` and `installer-args="--x"`. A repeated key keeps its last value. Tokens
        // not starting with `--` that were not taken as values are skipped.
        Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only these two keys take the next token even when it starts with `--`, so they can carry
        // switches.
        HashSet<string> takesNextArg = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "app-args", "installer-args" };
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--"))
            {
                continue;
            }

            string key = args[i].Substring(2);
            if (i + 1 < args.Length && (takesNextArg.Contains(key) || !args[i + 1].StartsWith("--")))
            {
                options[key] = args[++i];
            }
            else
            {
                options[key] = "";
            }
        }

        return options;
    }

    private static string Need(string k, ref LogContext refCtx)
    {
        // An empty value, as a bare flag gives, counts as missing.
        if (refCtx.options.TryGetValue(k, out string value) && value.Length > 0)
        {
            return value;
        }

        throw new ArgumentException("eksik argüman: --" + k);
    }

    private static void Log(string s, ref LogContext refCtx)
    {
        // Logging failures are swallowed so they never stop an update.
        try
        {
            File.AppendAllText(refCtx.logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private static void Finish(bool ok, int code, string msg, string setupLog, ref LogContext refCtx)
    {
        var result = new
        {
            ok,
            code,
            message = msg,
            log = setupLog,
            at = DateTime.UtcNow
        };
        try
        {
            // Overwrites the previous result on each call. `log` is serialized as null when no
            // installer log applies, and `at` is in UTC.
            File.WriteAllText(Path.Combine(refCtx.updates, "son-guncelleme-sonucu.json"), JsonSerializer.Serialize(result));
        }
        catch
        {
        }

        Log((ok ? "SONUÇ: başarılı · " : "SONUÇ: başarısız · ") + msg, ref refCtx);
    }

    private static int FinishAndRestart(ref LogContext refCtx)
    {
        // Relaunches only when a restart was not disabled, `--app` was read and that file still
        // exists.
        if (refCtx.restart && refCtx.app.Length != 0 && File.Exists(refCtx.app))
        {
            try
            {
                string arguments = refCtx.options.GetValueOrDefault("app-args") ?? "";
                ProcessStartInfo startInfo = new ProcessStartInfo(refCtx.app)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(refCtx.app),
                    Arguments = (arguments + " --after-update").Trim()
                };
                Process.Start(startInfo);
                Log("CalleLix yeniden açıldı: " + startInfo.Arguments, ref refCtx);
            }
            catch (Exception ex)
            {
                Log("CalleLix açılamadı: " + ex.Message, ref refCtx);
            }
        }

        // Every path through here returns 0; the outcome is recorded only in the result file.
        return 0;
    }
}
