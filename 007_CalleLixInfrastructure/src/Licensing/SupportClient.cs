/*
 * Talks to the support and update server over HTTP and keeps a local folder of problem reports
 * that could not be sent. Every request builds its address through Base, which reads the server
 * URL delegate on each call. The license service supplies the license number and device ID that
 * the update and report calls send. CheckUpdateAsync returns an offer whose size and SHA-256
 * DownloadAsync then checks before giving the file its installer name. Problem reports go through
 * PostAsync, which saves them under PendingDir on network failure; FlushPendingAsync resends and
 * deletes them, and ExportDiagnostics lists them. Report titles, descriptions, update errors and
 * diagnostic text pass through Scrub.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalleLix.Application;

namespace CalleLix.Infrastructure.Licensing;

/// <summary>
/// Destek/güncelleme sunucusuna giden çağrılar: güncelleme denetimi ve indirme,
/// güncelleme raporu, sorun bildirimi ve tanılama paketi.
/// </summary>
public sealed class SupportClient
{
    private readonly ILicenseService _lic;
    private readonly string _dataDir, _logsDir;
    /// <summary>
    /// Invoked on every Base call, so a changed server address takes effect on the next request
    /// without building a new client.
    /// </summary>
    private readonly Func<string> _serverUrl;
    private readonly HttpClient _http;

    // Env değişkeni: yalnızca hata ayıklama/dahili denemeler için. Varsayılan: kararlı.
    public static bool TestChannelRequested =>
        string.Equals(Environment.GetEnvironmentVariable("CALLELIX_UPDATE_CHANNEL"), "test",
            StringComparison.OrdinalIgnoreCase);

    // İnternet yokken üretilen bildirimler burada saklanır; bağlantı gelince FlushPendingAsync gönderir.
    private string PendingDir => Path.Combine(_dataDir, "support");

    public SupportClient(ILicenseService lic, string dataDir, string logsDir,
        Func<string> serverUrl, HttpClient? http = null)
    {
        _lic = lic; _dataDir = dataDir; _logsDir = logsDir; _serverUrl = serverUrl;
        // A client built here has a 25-second timeout; an expired timeout surfaces as
        // TaskCanceledException, which every caller handles the same way as a lost connection.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
    }

    /// <summary>
    /// Returns the server root with surrounding spaces and trailing slashes removed, so callers can
    /// append paths that start with '/'. A blank delegate result falls back to the built-in
    /// default. A plain-http address throws unless its host is loopback, and so does any string
    /// that is not an absolute URI.
    /// </summary>
    private string Base()
    {
        var u = (_serverUrl() ?? "").Trim().TrimEnd('/');
        if (u.Length == 0) u = "https://api.quadano.example";
        if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && !uri.IsLoopback))
            throw new PosException("Sunucu adresi HTTPS olmalı.");
        return u;
    }

    // Sunucunun döndürdüğü hata mesajı; yoksa 429 için bekleme mesajı, değilse verilen yedek metin.
    private static async Task<string> ErrorAsync(HttpResponseMessage r, CancellationToken ct, string fallback)
    {
        // The body is expected as a JSON object with an 'error' string; a non-JSON body, a missing
        // property or a non-string value throws inside the try and is swallowed, so the caller
        // always gets a message.
        try
        {
            var j = await r.Content.ReadFromJsonAsync<JsonElement>(ct);
            var msg = j.GetProperty("error").GetString();
            if (!string.IsNullOrWhiteSpace(msg)) return msg!;
        }
        catch { }
        return r.StatusCode == System.Net.HttpStatusCode.TooManyRequests
            ? "Çok fazla deneme yapıldı. Birkaç dakika sonra tekrar deneyin."
            : fallback;
    }

    // --- Güncelleme denetimi ve indirme ---

    /// Güncelleme var mı. Sürüm her çağrıda sunucudan sorulur; indirme adresi yalnız
    /// sunucuyla aynı ana makinedeyse kabul edilir.
    public async Task<UpdateOffer?> CheckUpdateAsync(string currentVersion, bool testChannel = false,
        CancellationToken ct = default)
    {
        // A null license number becomes empty, so the one length check covers both null and empty.
        var key = _lic.Current.LicenseNo ?? "";
        if (key is { Length: 0 })
            throw new PosException("Güncelleme denetimi için önce lisansı etkinleştirin.");
        HttpResponseMessage r;
        try
        {
            // Base runs inside the try, but its PosException is not among the caught types and
            // reaches the caller unchanged. The channel is sent as 'test' or 'kararli'.
            r = await _http.PostAsJsonAsync(Base() + "/api/v1/updates/check",
                new { licenseNo = key, deviceId = _lic.DeviceId, version = currentVersion,
                      channel = testChannel ? "test" : "kararli" }, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new PosException("Güncelleme sunucusuna ulaşılamadı. Programınız etkilenmedi; daha sonra tekrar deneyin.");
        }
        if (!r.IsSuccessStatusCode)
            throw new PosException(await ErrorAsync(r, ct, $"Güncelleme denetimi reddedildi ({(int)r.StatusCode})."));
        var j = await r.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (!j.GetProperty("updateAvailable").GetBoolean()) return null;        // "güncelsiniz" — uydurmaz
        var url = S(j, "downloadUrl") ?? throw new PosException("Sunucu indirme adresi vermedi.");
        // Only the host name is compared, ignoring case, against the host of the configured
        // server; an address on another host rejects the whole offer before anything is
        // downloaded.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var du) ||
            !string.Equals(du.Host, new Uri(Base()).Host, StringComparison.OrdinalIgnoreCase))
            throw new PosException("Sunucunun verdiği indirme adresi güvenilir değil; indirme yapılmadı.");

        // Optional fields default instead of failing: S gives null for absent or non-string
        // values, size 0 turns off the size check in DownloadAsync, and an empty Sha256 makes
        // DownloadAsync refuse the offer. Version '?' would also appear in the file names.
        return new UpdateOffer(
            Version: S(j, "version") ?? "?",
            Build: S(j, "build"),
            Channel: S(j, "channel") ?? "kararli",
            Size: j.TryGetProperty("size", out var s) ? s.GetInt64() : 0,
            Sha256: S(j, "sha256") ?? "",
            Signed: j.TryGetProperty("signed", out var sg) && sg.GetBoolean(),
            Signature: S(j, "signature"),
            Features: S(j, "features"),
            Fixes: S(j, "fixes"),
            KnownIssues: S(j, "knownIssues"),
            MinUpgradeFrom: S(j, "minUpgradeFrom"),
            RequiresManualSteps: j.TryGetProperty("requiresManualSteps", out var ms) && ms.GetBoolean(),
            DownloadUrl: url,
            ReleaseId: S(j, "releaseId"),
            Product: S(j, "product") ?? "CalleLix",
            ManifestSignature: S(j, "manifestSignature"),
            MinWindows: S(j, "minWindows"));
    }

    /// Sunucunun bildirdiği SHA-256 bilinmezse indirme hiç başlamaz.
    public async Task<string> DownloadAsync(UpdateOffer offer, string folder,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // 64 is the length of a hex-encoded SHA-256 digest; any other length, including the empty
        // default, stops before a request is made.
        if (offer.Sha256.Length != 64)
            throw new PosException("Sunucu paket özeti vermedi; indirme reddedildi.");   // karşılaştırma mecburi
        Directory.CreateDirectory(folder);
        // Bytes go to the '.indiriliyor' file first, and only a file that passed both checks is
        // moved to the '.exe' name, so a partial or mismatched download never sits under the
        // installer name.
        var tmp = Path.Combine(folder, "CalleLix-Kurulum-" + offer.Version + ".indiriliyor");
        var dest = Path.Combine(folder, "CalleLix-Kurulum-" + offer.Version + ".exe");
        try
        {
            // DownloadUrl is used as given rather than through Base. ResponseHeadersRead lets the
            // body stream into the file and the hash chunk by chunk instead of being buffered in
            // memory first.
            using var r = await _http.GetAsync(offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!r.IsSuccessStatusCode)
                throw new PosException(await ErrorAsync(r, ct, $"İndirme reddedildi ({(int)r.StatusCode})."));
            using var sha = SHA256.Create();
            // The progress denominator prefers the Content-Length header and falls back to the
            // offered size; if both are missing or zero, nothing is reported. Example: 1,048,576
            // expected and 65,536 read reports 0.0625.
            long total = 0, len = r.Content.Headers.ContentLength ?? offer.Size;
            await using (var src = await r.Content.ReadAsStreamAsync(ct))
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buf = new byte[65536]; int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n), ct);
                    // The hash is fed exactly the bytes just written, so the digest describes the
                    // file on disk.
                    sha.TransformBlock(buf, 0, n, null, 0);
                    total += n;
                    if (len > 0) progress?.Report((double)total / len);
                }
            }
            // The empty final block closes the incremental hash; Hash has no value before this
            // call.
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // Convert.ToHexString produces upper-case hex, hence the case-insensitive comparison
            // with the server value.
            var hash = Convert.ToHexString(sha.Hash!);
            // Geçici dosya her durumda finally içinde silinir.
            if (offer.Size > 0 && total != offer.Size)
                throw new PosException("İndirilen dosyanın boyutu beklenenle aynı değil; dosya silindi. Tekrar deneyin.");
            if (!string.Equals(hash, offer.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new PosException("İndirilen dosyanın SHA-256 özeti sunucunun bildirdiğiyle uyuşmuyor; dosya silindi. Kurmayın ve Quadano'e bildirin.");
            // Overwrite replaces an earlier download of the same version; after the move the
            // finally block finds no temp file.
            File.Move(tmp, dest, overwrite: true);
            return dest;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Only network errors and cancellations are rewritten here, a cancellation through ct
            // included; the PosExceptions thrown above keep their own messages.
            throw new PosException("İndirme tamamlanamadı (bağlantı kesildi). Tekrar deneyin.");
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    /// Güncelleme sonucunu sunucuya bildirir. Gönderilemezse sessizce false döner:
    /// raporlama programı engellemez.
    public async Task<bool> ReportUpdateAsync(string fromVersion, string toVersion, bool success,
        string stage, string? error, CancellationToken ct = default)
    {
        var key = _lic.Current.LicenseNo ?? "";
        // Without a license number it returns false and no request is made.
        if (key is { Length: 0 }) return false;
        try
        {
            // Only the error text is scrubbed; the versions and stage are sent as given. A bad
            // server address gives false through the caught PosException.
            using var r = await _http.PostAsJsonAsync(Base() + "/api/v1/updates/report",
                new { licenseNo = key, deviceId = _lic.DeviceId, fromVersion, toVersion,
                      success, stage, error = error is null ? null : Scrub(error) }, ct);
            return r.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or PosException)
        { return false; }
    }

    // --- Destek merkezi (tanılama paketi): günlükler+lisans olayları+sistem — sırlar çıkarılır ---

    private static readonly (System.Text.RegularExpressions.Regex Re, string Rep)[] Scrubs =
    [
        (new(@"(?im)^.*(password|şifre|sifre|parola|secret|token|private|\bpin\b|apikey).*$"),
            "[gizli satır kaldırıldı]"),
        (new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}"), "[e-posta]"),
        (new(@"\bTR\d{2}[ ]?(\d{4}[ ]?){5}\d{2}\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase), "[iban]"),
        (new(@"\b(?:\d[ -]?){13,19}\b"), "[numara]"),                  // ≥13 rakam: kart numarası — telefon sayılmaz
        (new(@"(\+?90[ ]?)?0?5\d{2}[ ]?\d{3}[ ]?\d{2}[ ]?\d{2}"), "[telefon]"),
        (new(@"KPOS(LIC|REQ)1:[A-Za-z0-9_\-]+"), "[lisans verisi]"),
        (new(@"(?i)C:\\Users\\[^\\\s]+"), @"C:\Users\[kullanıcı]"),
    ];

    /// <summary>
    /// Applies the patterns in array order, each to the output of the previous one. Whole lines
    /// naming a password, token, pin and similar words go first; the IBAN rule runs before the
    /// 13-to-19-digit rule, so an IBAN written in groups of four becomes '[iban]' and not
    /// '[numara]'. A Windows user folder keeps its prefix and loses the user name.
    /// </summary>
    public static string Scrub(string text)
    {
        foreach (var (re, rep) in Scrubs) text = re.Replace(text, rep);
        return text;
    }

    /// <summary>
    /// Gathers app, OS, .NET and license status, the last logLines lines of the newest log and the
    /// last 30 license events, then scrubs the whole text once.
    /// </summary>
    public string BuildDiagnostics(string appVersion, int logLines = 200)
    {
        string Tail(string path, int n)
        {
            // File.ReadLines streams the file and TakeLast keeps the final n lines; any read error
            // gives an empty section.
            try { return string.Join(Environment.NewLine, File.ReadLines(path).TakeLast(n)); } catch { return ""; }
        }
        var sb = new StringBuilder();
        sb.AppendLine($"CalleLix {appVersion} · {Environment.OSVersion} · {(Environment.Is64BitOperatingSystem ? "64 bit" : "32 bit")} · .NET {Environment.Version}");
        // An absent expiry date prints 'süresiz'.
        sb.AppendLine($"Lisans durumu: {_lic.Current.Status} · bitiş {_lic.Current.ExpiresAt?.ToString("yyyy-MM-dd") ?? "süresiz"}");
        // Only the most recently written callelix-*.log is included. A missing folder means no log
        // section.
        var last = Directory.Exists(_logsDir)
            ? new DirectoryInfo(_logsDir).GetFiles("callelix-*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
            : null;
        if (last is not null)
        {
            sb.AppendLine($"--- {last.Name} (son {logLines} satır) ---");
            sb.AppendLine(Tail(last.FullName, logLines));
        }
        var evPath = Path.Combine(_dataDir, "license", "license-events.log");
        if (File.Exists(evPath))
        {
            sb.AppendLine("--- lisans olayları (son 30) ---");
            sb.AppendLine(Tail(evPath, 30));
        }
        return Scrub(sb.ToString());
    }

    /// <summary>
    /// Writes one text file with the device ID, license number, BuildDiagnostics output and the
    /// chosen fields of each pending report, then scrubs everything again before writing. Returns
    /// the full path.
    /// </summary>
    public string ExportDiagnostics(string appVersion, string targetFolder)
    {
        Directory.CreateDirectory(targetFolder);
        var sb = new StringBuilder();
        sb.AppendLine("CalleLix tanılama paketi · " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
        sb.AppendLine("Cihaz kimliği: " + _lic.DeviceId + " · Lisans no: " + (_lic.Current.LicenseNo ?? "-"));
        sb.AppendLine(BuildDiagnostics(appVersion));
        if (Directory.Exists(PendingDir))
        {
            foreach (var f in Directory.GetFiles(PendingDir, "rapor-*.json"))
            {
                try
                {
                    // Pending files that are not valid JSON are skipped; only string-valued fields
                    // are printed, each scrubbed.
                    var rep = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(f));
                    sb.AppendLine("--- gönderilmemiş bildirim " + Path.GetFileNameWithoutExtension(f) + " ---");
                    foreach (var k in new[] { "title", "description", "errorCode", "appVersion" })
                    {
                        if (rep!.TryGetValue(k, out var v) && v.ValueKind == JsonValueKind.String)
                            sb.AppendLine(k + ": " + Scrub(v.GetString() ?? ""));
                    }
                }
                catch (JsonException) { }
            }
        }
        // The name holds the device ID and local time to the minute, so a second export in the
        // same minute overwrites the first.
        var path = Path.Combine(targetFolder, $"CalleLix-tanilama-{_lic.DeviceId}-{DateTime.Now:yyyyMMdd-HHmm}.txt");
        File.WriteAllText(path, Scrub(sb.ToString()), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Counts files on disk, so reports saved by earlier runs are included.
    /// </summary>
    public int PendingCount => Directory.Exists(PendingDir) ? Directory.GetFiles(PendingDir, "rapor-*.json").Length : 0;

    /// <summary>
    /// Title and license are checked before anything is built; the new reportId Guid also names the
    /// pending file if sending fails. Contact name and phone are not passed through Scrub.
    /// </summary>
    public async Task<ReportResult> SendProblemAsync(string title, string? description, string appVersion,
        string? errorCode, string? contactName, string? contactPhone, bool includeDiagnostics,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(title)) throw new PosException("Sorunu kısaca yazın.");
        var key = _lic.Current.LicenseNo ?? "";
        if (key is { Length: 0 })
            throw new PosException("Sorun bildirimi için lisanslı bir kasa gerekir. Lisansı etkinleştirin veya Quadano'i arayın.");
        var rep = new Dictionary<string, object?>
        {
            ["reportId"] = Guid.NewGuid(), ["licenseNo"] = key, ["deviceId"] = _lic.DeviceId,
            ["appVersion"] = appVersion, ["os"] = Environment.OSVersion.ToString(), ["errorCode"] = errorCode,
            ["title"] = Scrub(title), ["description"] = Scrub(description ?? ""),
            ["contactName"] = contactName, ["contactPhone"] = contactPhone,
            // Tanılama bilgisi bildirimin içinde (scrub edilmiş) gider.
            ["diagnostics"] = includeDiagnostics ? BuildDiagnostics(appVersion) : null
        };
        return await PostAsync(rep, ct);
    }

    /// <summary>
    /// Returns a ticket result on success and throws the server's message on rejection; only
    /// network errors and timeouts save the report to disk, so a rejected report is never queued.
    /// </summary>
    private async Task<ReportResult> PostAsync(Dictionary<string, object?> rep, CancellationToken ct)
    {
        try
        {
            using var r = await _http.PostAsJsonAsync(Base() + "/api/v1/support/reports", rep, ct);
            if (r.IsSuccessStatusCode)
            {
                var j = await r.Content.ReadFromJsonAsync<JsonElement>(ct);
                // Without ticketNo the number is null and the message shows it empty.
                int? no = j.TryGetProperty("ticketNo", out var t) ? t.GetInt32() : null;
                return new(no, false, $"Bildirim Quadano'e ulaştı (destek no: {no}). Sizinle iletişime geçilecek.");
            }
            // Reddedildi — kayıt sahte destek numarasıyla başarı göstermesin.
            throw new PosException(await ErrorAsync(r, ct, $"Bildirim kabul edilmedi ({(int)r.StatusCode})."));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // İnternet yoksa beklemez: diske yaz, bağlantı gelince FlushPendingAsync gönderir.
            Directory.CreateDirectory(PendingDir);
            // One file per reportId; it holds the same dictionary that would have been posted.
            File.WriteAllText(Path.Combine(PendingDir, $"rapor-{rep["reportId"]}.json"),
                System.Text.Json.JsonSerializer.Serialize(rep), Encoding.UTF8);
            return new(null, true, "İnternet yok: bildirim bu bilgisayarda saklandı ve bağlantı olduğunda otomatik gönderilecek.");
        }
    }

    /// Bekleyen bildirimleri gönderir; başarılıları ve sunucunun reddettiklerini (429 dışı 4xx)
    /// diskten siler. Bağlantı hatasında durur; okunamayan kayıt silinir.
    public async Task<int> FlushPendingAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(PendingDir)) return 0;
        int sent = 0;
        // Each file is read, posted and possibly deleted before the next one is tried.
        foreach (var f in Directory.GetFiles(PendingDir, "rapor-*.json"))
        {
            try
            {
                // Values deserialize as JsonElement, which PostAsJsonAsync writes back as the
                // stored JSON.
                var rep = JsonSerializer.Deserialize<Dictionary<string, object?>>(await File.ReadAllTextAsync(f, ct));
                using var r = await _http.PostAsJsonAsync(Base() + "/api/v1/support/reports", rep, ct);
                // Success deletes and counts; a 4xx other than 429 deletes without counting; 5xx
                // and 429 keep the file for a later flush. Example: 400 removes the file with sent
                // unchanged, 503 leaves it.
                if (r.IsSuccessStatusCode || ((int)r.StatusCode is >= 400 and < 500 &&
                    r.StatusCode != System.Net.HttpStatusCode.TooManyRequests)) // sunucu yanıtladı: yeniden denemek anlamsız
                { File.Delete(f); if (r.IsSuccessStatusCode) sent++; }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { break; }
            // Kayıt okunamadı: yeniden denense de gönderilemez, silinir.
            catch (JsonException) { try { File.Delete(f); } catch { } }
        }
        // The result counts reports the server accepted, not files removed.
        return sent;
    }

    /// <summary>
    /// Returns the string value of property k, or null when it is absent or not a JSON string; a
    /// numeric 'version' gives null and the caller's default.
    /// </summary>
    private static string? S(JsonElement j, string k) =>
        j.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
