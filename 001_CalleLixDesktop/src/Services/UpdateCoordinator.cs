/*
 * Coordinates application updates from the support service or from a USB file pair. Both public
 * install paths first check the manifest signature through the static Trust. InstallFileAsync then
 * checks the installer against the manifest, checks Authenticode and local policy, asks for
 * confirmation and takes a backup. It then saves a PendingUpdate record, starts a temporary copy
 * of the updater helper and exits the app. On the next start, AfterStartupAsync classifies that
 * record against the running version, deletes it and reports the result to the server. Check times
 * and snooze state live in a small JSON file under the data directory.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Serilog;
using CalleLix.Application;
using CalleLix.Infrastructure.Licensing;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Güncelleme koordinasyonu.
///
/// Çevrimiçi veya USB: imzalı bildirge doğrulanır → kurulum dosyası SHA-256 ile doğrulanır →
/// Authenticode ve yerel politika denetlenir → güncelleme öncesi yedek → sonuç bildirimi bekleyen
/// işi kaydet → güncelleyiciyi başlat → çık. Satış sırasında kurulum yapılmaz.
/// </summary>
public sealed class UpdateCoordinator
{
    public UpdateCoordinator(SupportClient support, ILicenseService license, IBackupService backup)
    {
        _support = support; _license = license; _backup = backup;
    }

    private readonly SupportClient _support;
    private readonly ILicenseService _license;
    private readonly IBackupService _backup;

    /// <summary>Sunucu bildirgesi geçerli bir anahtarla imzalanmış olmalı.</summary>
    public static UpdateTrust Trust { get; set; } = UpdateTrust.Embedded(false);

    /// <summary>
    /// Without force, CheckAsync reuses the last check for this long. For example, a check made 2
    /// hours ago is reused, while one made 7 hours ago is repeated.
    /// </summary>
    public static readonly TimeSpan CacheTime = TimeSpan.FromHours(6);

    public static string CurrentVersion =>
        CalleLix.Application.AppVersion.Of(typeof(UpdateCoordinator).Assembly, "0");

    private string Dir => Path.Combine(AppPaths.DataDir, "updates");
    private string CachePath => Path.Combine(Dir, "denetim.json");

    /// <summary>
    /// Persisted check and snooze state. A snooze applies only to the version it names, so a newer
    /// offer is not hidden by it.
    /// </summary>
    private sealed record Cache(DateTime CheckedUtc, string? Version, DateTime? SnoozeUntilUtc, string? SnoozedVersion);

    public UpdateOffer? Offer { get; private set; }
    public DateTime? LastCheckUtc { get; private set; }
    public event Action<UpdateOffer>? OfferFound;

    // ---------------- önbellek & erteleme ----------------

    private Cache ReadCache()
    {
        // A missing file, an unreadable file and a null deserialisation all yield CheckedUtc =
        // DateTime.MinValue. That makes the next CheckAsync go to the server.
        try
        {
            return File.Exists(CachePath)
                ? System.Text.Json.JsonSerializer.Deserialize<Cache>(File.ReadAllText(CachePath)) ?? new(DateTime.MinValue, null, null, null)
                : new(DateTime.MinValue, null, null, null);
        }
        catch { return new(DateTime.MinValue, null, null, null); }
    }
    private void WriteCache(Cache c)
    {
        // Write failures are swallowed. The only effect is that later checks cannot rely on the
        // cache.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(CachePath, System.Text.Json.JsonSerializer.Serialize(c)); }
        catch { }
    }

    /// <summary>
    /// The read-modify-write keeps CheckedUtc and Version as they are. The snooze lasts 24 hours
    /// from now.
    /// </summary>
    public void Snooze(UpdateOffer o) => WriteCache(ReadCache() with { SnoozeUntilUtc = DateTime.UtcNow.AddHours(24), SnoozedVersion = o.Version });

    public bool IsSnoozed(UpdateOffer o)
    {
        var c = ReadCache();
        return c.SnoozedVersion == o.Version && c.SnoozeUntilUtc > DateTime.UtcNow;
    }

    // ---------------- arka/manuel denetim ----------------

    /// <summary>Destek hizmetine ulaşılamazsa çevrimdışı sonucu döner.
    /// Lisans yoksa denetim atlanır.</summary>
    public async Task<UpdateCheckResult> CheckAsync(bool force, CancellationToken ct = default)
    {
        var cache = ReadCache();
        // Offer is held only in memory. After a restart, a cached answer therefore reports
        // UpToDate with no offer, even if the stored check had found one. This lasts until six
        // hours pass or force is set.
        if (!force && DateTime.UtcNow - cache.CheckedUtc < CacheTime)
            return new(Offer is null ? UpdateCheckOutcome.UpToDate : UpdateCheckOutcome.Available, "Son denetim önbellekten.", Offer);

        // This runs after the cache check, so an unlicensed install can still receive a cached
        // answer.
        if (string.IsNullOrEmpty(_license.Current.LicenseNo))
            return new(UpdateCheckOutcome.NotLicensed, "Güncelleme denetimi için önce lisansı etkinleştirin.", null);

        try
        {
            var o = await _support.CheckUpdateAsync(CurrentVersion, SupportClient.TestChannelRequested || IsTestChannelLicense(), ct);
            LastCheckUtc = DateTime.UtcNow;
            Offer = o;
            // Only a successful call updates CheckedUtc. Offline and error outcomes leave the old
            // timestamp, so the next call tries the server again.
            WriteCache(cache with { CheckedUtc = DateTime.UtcNow, Version = o?.Version });

            if (o is null) return new(UpdateCheckOutcome.UpToDate, "CalleLix güncel. Kullanılan sürüm: " + CurrentVersion, null);
            // Subscribers are notified only for a fresh server answer, not for cached ones.
            OfferFound?.Invoke(o);
            return new(UpdateCheckOutcome.Available, $"CalleLix için yeni bir güncelleme mevcut.", o);
        }
        catch (PosException ex) when (ex.Message.Contains("ulaşılamadı"))
        {
            // An unreachable service is recognised by text in the exception message. Any other
            // PosException becomes Error with its own message.
            return new(UpdateCheckOutcome.Offline, "Güncelleme kontrolü yapılamadı. İnternet bağlantınızı kontrol edebilirsiniz.", null);
        }
        catch (PosException ex) { return new(UpdateCheckOutcome.Error, ex.Message, null); }
    }

    private static bool IsTestChannelLicense() => true;

    // ---------------- bağlam ----------------

    public UpdatePolicy.Context Context(UpdateManifest m, bool authenticode, SessionUser? user, bool cartBusy)
    {
        // Builds the input for UpdatePolicy.Evaluate. Install permission requires DeviceSettings,
        // and a null user gives false. Client status comes from the terminal config file, and
        // ManifestVerified repeats the signature check on this manifest.
        return new(CurrentVersion,
            CanInstall: user?.Can(Permission.DeviceSettings) == true,
            CartBusy: cartBusy,
            IsClientTerminal: TerminalConfig.Load(AppPaths.TerminalConfigPath).IsClient,
            ManifestVerified: Trust.Verify(m, "CalleLix").Item1,
            AuthenticodeSigned: authenticode,
            Channel: m.Channel, OfferVersion: m.Version, MinUpgradeFrom: m.MinUpgradeFrom);
    }

    // ---------------- kurulum ----------------

    /// <summary>İnternetten indirip kur. Dönüş: null = başladı (çıkıldı); metin = neden başlatılmadı.</summary>
    public async Task<string?> InstallOnlineAsync(UpdateOffer offer, SessionUser? user, Func<bool> cartBusy,
        Func<string, bool> confirm, IProgress<double>? progress, CancellationToken ct = default)
    {
        // 1. Bildirge imzası
        var (trusted, why) = Trust.Verify(offer.Manifest, "CalleLix");
        // A rejected manifest stops the process before any download; its reason text is returned
        // to the caller.
        if (!trusted) return why;

        // 2. Yerel politika (Authenticode dosya indirilince kesinleştirilir; önce kaba ön-kontrol)
        var pre = UpdatePolicy.Evaluate(Context(offer.Manifest, authenticode: true, user, cartBusy()));
        // The file is not downloaded yet, so Authenticode is assumed true and a block reason about
        // code signing is ignored. Every other policy block stops before the download.
        // InstallFileAsync evaluates the policy again with the real signature result.
        if (pre.EngelNedeni is not null && !pre.EngelNedeni.Contains("kod imzalama")) return pre.EngelNedeni;

        var file = await _support.DownloadAsync(offer, Dir, progress, ct);
        return await InstallFileAsync(file, offer.Manifest, user, cartBusy, confirm, source: "cevrimici");
    }

    /// <summary>USB'den kur — tek başına yeterli DEĞİL: imzalı .kposupd.json indirmenin yanında
    /// olmalı. Yalnız SHA-256.txt'ye güvenilmez.</summary>
    public async Task<string?> InstallFromFileAsync(string installer, string manifestPath, SessionUser? user,
        Func<bool> cartBusy, Func<string, bool> confirm)
    {
        if (!File.Exists(manifestPath))
            return "İmzalı güncelleme bildirgesi (.kposupd.json) bulunamadı. Müşteri panelindeki İndirilenler " +
                   "bölümünden kurulum dosyasıyla birlikte indirin. Yalnızca SHA-256.txt dosyasına güvenilmez.";

        var m = UpdateManifest.FromJson(await File.ReadAllTextAsync(manifestPath));
        if (m is null) return "Bildirge dosyası okunamadı veya CalleLix bildirgesi değil.";

        var (trusted, why) = Trust.Verify(m, "CalleLix");
        if (!trusted) return why;

        // The USB installer passes the same file, Authenticode and policy checks as a download,
        // measured against the separately verified manifest.
        return await InstallFileAsync(installer, m, user, cartBusy, confirm, source: "usb");
    }

    private async Task<string?> InstallFileAsync(string path, UpdateManifest m, SessionUser? user,
        Func<bool> cartBusy, Func<string, bool> confirm, string source)
    {
        // The installer is checked against the manifest before anything else. On a mismatch the
        // reason is logged and returned.
        var (ok, msg) = await CalleLix.Application.UpdateTrust.CheckFileAsync(path, m);
        if (!ok) { Log.Warning("Güncelleme dosyası reddedildi: {Msg}", msg); return msg; }

        bool authenticode = Authenticode.IsSigned(path);
        // Second policy evaluation, now with the real Authenticode result and the current cart
        // state.
        var decision = UpdatePolicy.Evaluate(Context(m, authenticode, user, cartBusy()));
        if (decision.EngelNedeni is not null) return decision.EngelNedeni;

        if (!confirm($"CalleLix {m.Version} ({(m.Channel == "kararli" ? "kararlı" : "test")}) kurulacak.\n\n" +
                     "Program kapanacak, güncelleme öncesi veritabanı yedeği alınacak ve Windows yönetici izni (UAC) " +
                     "isteyecek. Kurulumdan sonra program kendiliğinden açılır." +
                     (decision.PanelEtiketi is null ? "" : "\n\n" + decision.PanelEtiketi) + "\n\nDevam edilsin mi?"))
            return "Kurulumdan vazgeçildi.";

        // The cart is checked again because a sale may have started while the confirmation dialog
        // was open.
        if (cartBusy()) return "Satış veya ödeme başladı; kurulum yapılmadı.";

        var helper = Path.Combine(AppContext.BaseDirectory, "Updater", "CalleLix.Updater.exe");
        if (!File.Exists(helper))
            return "Güncelleme yardımcısı bulunamadı. Kurulum dosyasını elle çalıştırın: " + path;

        string? backup = null;
        // A failed backup aborts the install, so the updater is never started without a backup.
        try
        {
            var r = await _backup.CreateAsync("Güncelleme öncesi (" + m.Version + ")", null);
            backup = r.Path;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Güncelleme öncesi yedek alınamadı");
            return "Güncelleme öncesi yedek alınamadı; kurulum yapılmadı: " + ex.Message;
        }

        // Kurulum yerel yapılandırmaya dokunmaz; yine de referans amaçlı kopyalanır.
        try { File.Copy(AppPaths.TerminalConfigPath, Path.Combine(Dir, "terminal-guncelleme-oncesi.json"), true); }
        catch { }

        // The record is saved before the helper starts, so the next launch can classify the
        // outcome through AfterStartupAsync.
        new PendingUpdate(CurrentVersion, m.Version, m.Channel, path, m.Sha256,
            backup, DateTime.UtcNow, source).Save(AppPaths.DataDir);

        // Güncelleyici uygulamanın kendi dosyalarının üzerine binemez: geçici klasöre kopyala.
        var tempHelper = Path.Combine(Path.GetTempPath(), "CalleLix-Updater-" + Guid.NewGuid().ToString("N")[..8]);
        // The first eight hex characters of a new Guid give a per-run folder, for example
        // "CalleLix-Updater-3f9a1c2b".
        Directory.CreateDirectory(tempHelper);
        var helperCopy = Path.Combine(tempHelper, "CalleLix.Updater.exe");
        // Overwrite is enabled, although the folder name is new for each run.
        File.Copy(helper, helperCopy, true);

        // When ProcessPath is null, the executable in the base directory is used as the app to
        // relaunch.
        var app = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "CalleLix.exe");
        var psi = new ProcessStartInfo(helperCopy)
        {
            UseShellExecute = false,
            WorkingDirectory = tempHelper
        };
        // ArgumentList quotes each entry itself, so paths containing spaces arrive intact.
        foreach (var a in new[] { "--installer", path, "--sha256", m.Sha256,
                                  "--pid", Environment.ProcessId.ToString(), "--app", app,
                                  "--expected", m.Version, "--data", AppPaths.DataDir })
            psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("--app-args");
        // RelaunchArgs is one joined string and is passed as a single argument value.
        psi.ArgumentList.Add(RelaunchArgs());
        // Extra installer arguments are forwarded only in QA builds and only when the environment
        // variable is non-empty.
        if (BuildMode.QaEnabled &&
            Environment.GetEnvironmentVariable("KPOS_UPDATE_INSTALLER_ARGS") is { Length: > 0 } installerArgs)
        {
            psi.ArgumentList.Add("--installer-args");
            psi.ArgumentList.Add(installerArgs);
        }

        Process.Start(psi);
        Log.Information("Güncelleme başlatıldı: {From} → {To} ({Source}), yedek {Backup}",
            CurrentVersion, m.Version, source, backup);
        // Returning null tells the caller that the updater started. The app shuts down so the
        // helper can replace its files.
        App.Lifetime?.ExitForUpdate();
        return null;
    }

    /// <summary>Güncelleyicinin programı yeniden açarken vereceği argümanlar: `--after-update` ve
    /// `--qa-update-file` (iki değeriyle birlikte) taşınmaz.</summary>
    private static string RelaunchArgs()
    {
        // Example: for the arguments --qa-update-file x y --after-update --name "My Shop", the
        // loop skips the first three items and the flag. The result is: --name "My Shop".
        var args = Environment.GetCommandLineArgs().Skip(1).ToList();
        var kept = new List<string>();
        for (int i = 0; i < args.Count; i++)
        {
            // Adding 2 plus the loop's own increment skips the flag and both of its values.
            if (args[i] == "--qa-update-file") { i += 2; continue; }
            if (args[i] == "--after-update") continue;
            kept.Add(args[i].Contains(' ') ? "\"" + args[i] + "\"" : args[i]);
        }
        return string.Join(" ", kept);
    }

    // ---------------- kurulum sonucu (açılışta) ----------------

    /// <summary>Önceki açılıştaki kurulum sonucunu sınıfla, müşteri mesajı üret, sunucuya bildir.
    /// (ok,mesaj) = durum kutusunda gösterilecek; null = bekleyen iş yok.</summary>
    public async Task<(bool Ok, string Message)?> AfterStartupAsync()
    {
        var p = PendingUpdate.Load(AppPaths.DataDir);
        if (p is null) return null;
        // Verify compares the record with the running version and produces the success flag and
        // the customer message.
        var (ok, msg) = p.Verify(CurrentVersion);

        // Başarısızlıkta güncelleyicinin sonuç dosyasındaki ayrıntıyı da göster.
        string? why = null;
        try
        {
            var rp = PendingUpdate.ResultPathIn(AppPaths.DataDir);
            if (File.Exists(rp)) why = System.Text.Json.JsonDocument.Parse(File.ReadAllText(rp))
                .RootElement.GetProperty("message").GetString();
        }
        catch { }
        // The updater's detail is appended only on failure. A missing or malformed result file is
        // ignored.
        if (!ok && why is not null) msg += " Ayrıntı: " + why;

        // The record is deleted before reporting, so the outcome is handled only once even if the
        // report never arrives.
        try { File.Delete(PendingUpdate.PathIn(AppPaths.DataDir)); } catch { }
        Log.Information("Güncelleme sonucu: {Ok} · {Msg}", ok, msg);

        // Sonucu sunucuya bildir (çevrimdışıysa sessiz)
        _ = Task.Run(async () =>
        {
            // Reporting runs in the background and all errors are dropped, so an offline server
            // does not delay startup. Only failures send the message text.
            try { await _support.ReportUpdateAsync(p.FromVersion, p.ToVersion, ok, ok ? "tamam" : "kurulum",
                    ok ? null : msg); } catch { }
        });
        return (ok, msg);
    }
}
