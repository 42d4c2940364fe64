/*
 * Verifies a signed license file on disk, rejects files older than one already accepted, and turns
 * the result into the LicenseInfo that the sale gate reads. RefreshAsync, ImportAsync and the
 * online paths all end in EvaluateAsync, which compares the hardware binding and a clock anchor
 * (the newest sale and the last seen time) and manages a time-limited re-binding window.
 * ActivateOnlineAsync and SyncOnlineAsync fetch a file from the server and pass it to ImportAsync.
 * Shared state lives in a DPAPI-protected JSON record that each step reads, changes and writes
 * back, and in the fields _doc, _effectiveNow and Current.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Licensing;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Licensing;

/// <summary>
/// Lisans istemcisi. Doğrulama dosyayla, yenileme sunucuyla yapılır; istemci
/// imzalayamaz. Durum dosyası (state.bin) son görülen zamanı ve en yeni lisansı
/// tutar: eski lisans geri yüklenemez, saat geri alınırsa son bilinen tarih
/// kullanılır (ClockGuard).
/// </summary>
public sealed class LicenseService : ILicenseService, ILicenseGate
{
    /// <summary>
    /// Used when the LicenseServerUrl setting is empty after trimming.
    /// </summary>
    public const string DefaultServerUrl = "https://api.pos-licensing.example";

    private readonly LicenseVerifier _verifier;
    private readonly string _dir;
    private readonly IDbContextFactory<PosDbContext>? _db;
    private readonly TimeProvider _clock;
    private readonly ISettingsService? _settings;
    private readonly HttpClient? _http;
    private readonly IDeviceEvidence? _evidence;
    /// <summary>
    /// Last accepted document. It is set to null when the file is missing, fails verification or is
    /// older than the stored one; SyncOnlineAsync does nothing while it is null.
    /// </summary>
    private LicenseDocument? _doc;
    /// <summary>
    /// Clock time chosen by the last EvaluateAsync. CanCompleteSale uses it in place of the system
    /// clock.
    /// </summary>
    private DateTimeOffset? _effectiveNow;

    public string DeviceId { get; }
    public LicenseInfo Current { get; private set; }

    /// <summary>
    /// Only the verifier, directory and device id are required. Without a database there is no sale
    /// anchor, without evidence there is no hardware check, and a missing clock defaults to the
    /// system clock.
    /// </summary>
    public LicenseService(
        LicenseVerifier verifier,
        string licenseDir,
        string deviceId,
        IDbContextFactory<PosDbContext>? db = null,
        TimeProvider? clock = null,
        ISettingsService? settings = null,
        HttpClient? http = null,
        IDeviceEvidence? evidence = null)
    {
        _verifier = verifier;
        _dir = licenseDir;
        DeviceId = deviceId;
        _db = db;
        _clock = clock ?? TimeProvider.System;
        _settings = settings;
        _http = http;
        _evidence = evidence;
        // Until the first refresh, Current carries only the device id.
        Current = new LicenseInfo { DeviceId = deviceId };
    }

    /// <summary>v2 lisansı için donanım değerlendirmesi; v1 veya cihaz kanıtı yoksa null.</summary>
    private HwDecision? Hardware(LicenseDocument d)
    {
        // Returns null for v1 documents (no Binding) and when this machine supplies no evidence.
        // The caller then skips all HWID v2 handling.
        var b = d.Binding;
        if (b is null || _evidence is null) return null;
        var keyMatch = false;
        if (b.KeyThumbprint.Length > 0)
        {
            var pub = _evidence.PublicKey;
            // Matching the thumbprint alone is not enough. The key must also sign a fresh 32-byte
            // random challenge, which is checked against the same public key, so a stored old
            // signature cannot pass.
            if (pub is not null && HwidPolicy.Thumbprint(pub) == b.KeyThumbprint)
            {
                var challenge = RandomNumberGenerator.GetBytes(32);
                var sig = _evidence.Sign(challenge);
                keyMatch = sig is not null && HwidPolicy.VerifyProof(pub, challenge, sig);
            }
        }
        // The key result is folded into a verdict together with the binding's recorded hardware
        // ids and the current ones.
        return HwidPolicy.Decide(b, _evidence.Hw, keyMatch);
    }

    /// <summary>Yeniden eşleştirme parmak izi: disk kimliği ve cihaz anahtarı özetinden üretilir.</summary>
    private string ReactSig()
    {
        // Hashes "disk id|key thumbprint" with SHA-256 and keeps the first 16 hex characters. A
        // missing part becomes an empty string, so with no evidence at all the input is just "|".
        // EvaluateAsync compares this value to tell whether the same changed hardware is still
        // present.
        var ev = _evidence;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            (ev?.Hw.GetValueOrDefault("disk") ?? "") + "|" + (ev?.PublicKey is { } pub ? HwidPolicy.Thumbprint(pub) : "")))).Substring(0, 16);
    }

    /// <summary>Ekranda gösterilen koruma düzeyi.</summary>
    private static string Security(LicenseDocument d) => d.Binding is null
        ? "Yalnızca Windows kimliği (v1)"
        : d.Binding.KeyLevel switch
        {
            "tpm" => "TPM anahtarı",
            "yazilim" => "Yazılım anahtarı",
            _ => "Donanım kimlikleri (anahtarsız)",
        };

    /// <summary>Hangi kimliğin değiştiği (etiket ve kayıt dilinde).</summary>
    private static string Summary(HwDecision h) =>
        string.Join(" · ", h.Changes.Select(c =>
            HwKeys.Label(c.Key) + ": " + (c.Value == HwChange.Same ? "aynı" : c.Value == HwChange.Changed ? "değişti" : "bilinmiyor")))
        + " · " + HwKeys.Label("key") + ": " + (h.KeyMatch ? "aynı" : "eşleşmedi");

    /// <summary>
    /// All three files sit in the license directory given to the constructor.
    /// </summary>
    private string LicensePath => Path.Combine(_dir, "license.kposlic");
    private string StatePath => Path.Combine(_dir, "state.bin");
    private string EventsPath => Path.Combine(_dir, "license-events.log");

    // ---------- Dosyadan yenileme (ILicenseService) ----------

    public async Task<LicenseInfo> RefreshAsync()
    {
        // With no file, the service returns to the blank unlicensed state without logging
        // anything.
        if (!File.Exists(LicensePath))
        {
            _doc = null;
            return Current = new LicenseInfo { DeviceId = DeviceId };
        }

        string text;
        // A read error reports Invalid but leaves _doc as it was.
        try { text = await File.ReadAllTextAsync(LicensePath); }
        catch (Exception e) { return Current = Fail(LicenseStatus.Invalid, "Lisans dosyası okunamadı: " + e.Message); }

        var r = _verifier.Verify(text);
        if (!r.IsOk)
        {
            _doc = null;
            Log("Doğrulama başarısız: " + r.Status);
            return Current = Fail(LicenseStatus.Invalid, r.Message);
        }

        // The signature is valid at this point. The document must still not be older than the
        // newest one recorded in state for the same license id.
        var older = Older(r.Document!, ReadState());
        if (older is not null)
        {
            _doc = null;
            Log("Eski lisans dosyası reddedildi: " + older);
            return Current = Fail(LicenseStatus.Invalid,
                "Lisans dosyası bu bilgisayarda daha önce yüklenen lisanstan eski. " +
                "Güncel lisans dosyasını yükleyin veya Quadano ile iletişime geçin.");
        }

        _doc = r.Document;
        // EvaluateAsync also writes state, so even a plain refresh moves LastSeen forward.
        return Current = await EvaluateAsync(_doc!);
    }

    /// <summary>
    /// Eski lisans geri yüklenemez: ödeme/güncelleme geçmişi geri alınmasın.
    /// <paramref name="st"/> önceden okunmuş durumdur.
    /// </summary>
    private static string? Older(LicenseDocument doc, State st)
    {
        // The check applies only to the same license id. A new license id, or state with no
        // record, always passes.
        if (st.NewestLicenseId is not { } id || id != doc.LicenseId) return null; // kayıtlı lisans yok veya farklı lisans
        // An equal revision is allowed; only a lower one is rejected.
        if (doc.Revision < st.NewestRevision)
            return $"koşul sürümü {doc.Revision} < {st.NewestRevision}";
        // İmza tarihinde bir saniyelik tolerans tanınır.
        if (st.NewestIssuedAt is { } at && doc.IssuedAt < at.AddSeconds(-1))
            return $"imza tarihi {doc.IssuedAt:yyyy-MM-dd HH:mm} < {at:yyyy-MM-dd HH:mm}";
        return null;
    }

    /// <summary>
    /// Persisted as JSON. The defaulted parameters let records written with fewer fields still
    /// deserialize.
    /// </summary>
    private sealed record State(
        DateTimeOffset? LastSeen,
        Guid? PendingRequestId,
        DateTimeOffset? IgnoreDataUpTo,
        DateTimeOffset? NewestIssuedAt = null,
        Guid? NewestLicenseId = null,
        long NewestRevision = 0,
        DateTimeOffset? ReactivationSince = null,   // HWID v2: eşleşmeme ne zaman başladı
        string? ReactivationSig = null,             // parmak izi imzası (paket değiştiyse yeni süre)
        DateTimeOffset[]? GraceStarts = null);      // son bir yıldaki yeniden eşleştirme süresi başlangıçları

    /// <summary>
    /// The JSON is encrypted with DPAPI at LocalMachine scope, using the Entropy bytes below. Any
    /// failure is swallowed, so the file on disk keeps its previous content and the next ReadState
    /// returns that.
    /// </summary>
    private void WriteState(State s)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllBytes(StatePath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(s), Entropy, DataProtectionScope.LocalMachine));
        }
        catch { /* durum yazılamadı; eski durumla sürer */ }
    }

    /// <summary>
    /// ReadState must pass the same bytes to Unprotect. With different bytes, existing state can no
    /// longer be read and ReadState falls back to an empty state.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalleLix.LicenseState.v1");

    // ---------- Değerlendirme ----------

    private async Task<LicenseInfo> EvaluateAsync(LicenseDocument d)
    {
        // The raw clock reading is used only as input to ClockGuard. Everything below works with
        // eff.
        var now = _clock.GetUtcNow();
        var st = ReadState();

        var newestSale = await NewestSaleAsync();
        // Sales up to and including IgnoreDataUpTo do not count as the clock anchor. ImportAsync
        // sets this cutoff when it resets the anchor, so sales dated after the license's issue
        // time do not make the clock look wrong.
        if (newestSale is { } ns && st.IgnoreDataUpTo is { } ignore && ns <= ignore)
            newestSale = null; // yok sayılan tarihe kadarki satışlar saat denetimine girmez

        var (eff, suspect) = ClockGuard.Evaluate(now, st.LastSeen, newestSale);

        _effectiveNow = eff;
        if (suspect)
            Log($"Saat tutarsızlığı: sistem {now:u}, son bilinen {eff:u}");

        // Donanım kimliği (HWID v2): farklı cihaz değilse cihaz eşleşmesi donanım
        // değerlendirmesiyle yapılır; yeniden eşleştirme gerekirse süre verilir.
        var hw = Hardware(d);
        // When the hardware verdict says this is the same machine, the document's device id is
        // replaced with the local one. The evaluator's own device comparison then passes, and the
        // hardware verdict decides instead. v1 documents go through unchanged.
        var effDoc = hw is not null && hw.Verdict != HwVerdict.FarkliCihaz
            ? d with { DeviceId = DeviceId }
            : d;
        var ev = LicenseEvaluator.Evaluate(effDoc, DeviceId, eff);
        DateTimeOffset? reactDeadline = null;
        DateTimeOffset? reactSince = null;
        var reactRequired = false;
        string? sig = null;
        DateTimeOffset[]? starts = null;
        // A different-device verdict overrides whatever the evaluator returned.
        if (hw is not null && hw.Verdict == HwVerdict.FarkliCihaz)
        {
            ev = new Evaluation(LicenseStatus.Missing, null,
                hw.Reason + " Verileriniz silinmez; Lisans ekranından yeni aktivasyon isteği oluşturun.");
            Log("HWID v2: farklı cihaz · " + Summary(hw));
        }
        else if (hw is not null && hw.Verdict == HwVerdict.AyniCihazYenidenEslestir && ev.Status == LicenseStatus.Valid)
        {
            // The re-binding window is applied only when the evaluator itself returned Valid.
            sig = ReactSig();
            // Only grace starts from the 365 days before eff are counted. Older ones are dropped
            // and the pruned list is stored.
            var list = (st.GraceStarts ?? Array.Empty<DateTimeOffset>()).Where(x => x > eff.AddDays(-365)).ToList();
            // Same fingerprint as the stored window: the existing start time is kept. With three
            // or more starts in the year: the start is backdated by a full grace period, so the
            // deadline equals eff and the check below at once yields Missing. Otherwise a new
            // window starts now and is added to the list.
            if (st.ReactivationSince is { } since && st.ReactivationSig == sig)
                reactSince = since;
            else if (list.Count >= 3)
                reactSince = eff - HwidPolicy.ReactivationGrace;
            else
            {
                reactSince = eff;
                list.Add(eff);
                Log("HWID v2: yeniden eşleştirme gerekiyor · " + Summary(hw));
            }
            starts = list.ToArray();
            // For example, with a start time s the deadline is s + ReactivationGrace, whatever
            // length HwidPolicy gives that value.
            reactDeadline = reactSince + HwidPolicy.ReactivationGrace;
            reactRequired = true;
            // At or after the deadline the status becomes Missing. Before it the status stays
            // Valid and keeps the evaluator's days left.
            ev = eff >= reactDeadline.Value
                ? new Evaluation(LicenseStatus.Missing, null, hw.Reason + " Yeniden etkinleştirme süresi doldu; satış için lisansı yeniden etkinleştirin. Verileriniz silinmez.")
                : new Evaluation(LicenseStatus.Valid, ev.DaysLeft, hw.Reason + $" {reactDeadline.Value.LocalDateTime:dd.MM.yyyy} tarihine kadar program çalışmaya devam eder; internet varsa otomatik yeniden eşleştirilir, yoksa Lisans ekranından aktivasyon isteği oluşturun.");
        }
        else if (hw is not null && hw.Verdict == HwVerdict.AyniCihazYenidenEslestir && st.ReactivationSince is null)
        {
            // Reached only when the evaluator did not return Valid and no window is recorded. Only
            // a log line is written, and no grace state is created.
            Log("HWID v2: küçük donanım değişikliği (lisans geçerli) · " + Summary(hw));
        }

        // The reactivation fields keep their previous values when this pass set nothing.
        // ImportAsync is the only place that clears ReactivationSince and ReactivationSig.
        WriteState(st with
        {
            LastSeen = eff,
            ReactivationSince = reactSince ?? st.ReactivationSince,
            ReactivationSig = sig ?? st.ReactivationSig,
            GraceStarts = starts ?? st.GraceStarts,
        });

        // Status, modules and message all use eff, not the system clock.
        return new LicenseInfo
        {
            Status = ev.Status,
            DeviceSecurity = Security(d),
            ReactivationRequired = reactRequired,
            ReactivationDeadline = reactDeadline,
            HardwareSummary = hw is null ? null : Summary(hw),
            Message = suspect
                ? ev.Message + " Bilgisayar saati son bilinen tarihten geride; süre hesabında son bilinen tarih kullanıldı. Saat doğruysa yeni aktivasyon isteği oluşturup bize iletin."
                : ev.Message,
            DeviceId = DeviceId,
            LicenseNo = d.LicenseNo,
            CustomerName = d.CustomerName,
            TypeName = LicenseTypes.Name(d.LicenseType),
            ValidFrom = d.ValidFrom,
            ExpiresAt = d.ExpiresAt,
            DaysLeft = ev.DaysLeft,
            Modules = d.Modules.Where(m => d.ModuleUntil is null || !d.ModuleUntil.TryGetValue(m, out var until) || eff < until).ToArray(),
            ExpiredModules = d.Modules.Where(m => d.ModuleUntil is not null && d.ModuleUntil.TryGetValue(m, out var until) && eff >= until).ToArray(),
            Revision = d.Revision,
            IssuedAt = d.IssuedAt,
            MaxDevices = d.MaxDevices,
            MaxBranches = d.MaxBranches,
            IsTrial = d.Trial,
            IsTestLicense = d.Environment == "test",
            ClockRollbackSuspected = suspect,
            KeyId = d.KeyId,
        };
    }

    private LicenseInfo Fail(LicenseStatus s, string msg) =>
        new() { Status = s, Message = msg, DeviceId = DeviceId };

    /// <summary>
    /// A missing file gives a fully empty state. A file that is present is decrypted first and then
    /// read as JSON.
    /// </summary>
    private State ReadState()
    {
        try
        {
            if (!File.Exists(StatePath)) return new State(null, null, null);
            var raw = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(StatePath), Entropy, DataProtectionScope.LocalMachine));
            // Content that does not start with '{' is taken to be a bare timestamp in invariant
            // culture and becomes LastSeen only.
            if (raw.StartsWith('{'))
                return JsonSerializer.Deserialize<State>(raw) ?? new State(null, null, null);
            // Eski sürümün yalnız-tarih biçimi — geçiş okuması.
            return new State(DateTimeOffset.Parse(raw, System.Globalization.CultureInfo.InvariantCulture), null, null);
        }
        // Okunamıyorsa boş durumla devam edilir; neden kaydedilir.
        catch { Log("Zaman durumu okunamadı (bozuk veya değiştirilmiş)."); return new State(null, null, null); }
    }

    /// <summary>
    /// Each line starts with the UTC time in "u" format. Errors are swallowed so logging never
    /// affects the license flow.
    /// </summary>
    private void Log(string s)
    {
        try { Directory.CreateDirectory(_dir); File.AppendAllText(EventsPath, $"{_clock.GetUtcNow():u} {s}{Environment.NewLine}"); }
        catch { /* olay günlüğü asla istisna üretmesin */ }
    }

    // ---------- Talep ve çevrimiçi yenileme ----------

    public string CreateActivationRequest(string? licenseNo, string appVersion)
        => LicenseFormat.EncodeRequest(BuildRequest(licenseNo, appVersion, remember: true));

    /// <summary>
    /// Aktivasyon/yenileme isteği; cihaz kanıtı varsa imzalı donanım paketini taşır.
    /// </summary>
    private ActivationRequest BuildRequest(string? licenseNo, string appVersion, bool remember)
    {
        // RequestId is read from the new request below. It is included in the signed proof and,
        // when remembered, stored as the pending id.
        var req = new ActivationRequest
        {
            DeviceId = DeviceId,
            DeviceName = Environment.MachineName,
            LicenseNo = string.IsNullOrWhiteSpace(licenseNo) ? null : licenseNo.Trim(),
            AppVersion = appVersion,
            CreatedAt = _clock.GetUtcNow(),
        };
        // The signed payload covers the request id, device id, creation time, hardware ids and
        // license number, so none of these can be changed without the proof failing. The hardware
        // dictionary is copied before it is attached.
        if (_evidence is not null)
        {
            var evidence = new Dictionary<string, string>(_evidence.Hw);
            var pub = _evidence.PublicKey;
            var proof = pub is null ? null : _evidence.Sign(HwidPolicy.ProofPayload(
                req.RequestId, req.DeviceId, req.CreatedAt, evidence, req.LicenseNo));
            req = req with
            {
                Hw = evidence,
                KeyLevel = _evidence.KeyLevel,
                KeyPublic = pub is null ? null : Convert.ToBase64String(pub),
                Proof = proof is null ? null : Convert.ToBase64String(proof),
            };
        }
        // Only activation requests record PendingRequestId. SyncOnlineAsync passes false so that a
        // background refresh does not replace a pending offline request.
        if (remember)
        {
            var st = ReadState();
            WriteState(st with { PendingRequestId = req.RequestId });
        }
        return req;
    }

    public async Task<LicenseInfo> ActivateOnlineAsync(string licenseNo, string appVersion, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(licenseNo)) throw new PosException("Lisans kodunu girin.");
        var settings = _settings is null ? new PosSettings() : await _settings.GetAsync();
        // A trailing slash is removed so that appending the API path gives a single slash.
        var server = settings.LicenseServerUrl.Trim().TrimEnd('/');
        if (server.Length == 0) server = DefaultServerUrl;
        if (!Uri.TryCreate(server, UriKind.Absolute, out var server_uri)
            || server_uri.Scheme != Uri.UriSchemeHttps && !server_uri.IsLoopback)
            throw new PosException("Lisans sunucusu adresi HTTPS olmalı.");

        // The fallback client gets a 20-second timeout. An expired timeout arrives as
        // TaskCanceledException and is handled below.
        var http = _http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        HttpResponseMessage resp;
        try
        {
            // CreateActivationRequest stores this request's id as pending. When the server's file
            // carries the same id, ImportAsync resets the time anchor.
            resp = await http.PostAsJsonAsync(server + "/api/v1/activations",
                new { license = licenseNo.Trim(), request = CreateActivationRequest(licenseNo, appVersion) }, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new PosException("Lisans sunucusuna ulaşılamadı. Mevcut lisansınız etkilenmedi; çevrimdışı aktivasyonu kullanabilirsiniz.");
        }

        // The server's "error" text is used when it can be parsed. A 429 with no text gets a retry
        // message, and any other empty reason shows the numeric status.
        if (!resp.IsSuccessStatusCode)
        {
            string reason;
            try
            {
                var err = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
                reason = err.GetProperty("error").GetString() ?? "";
            }
            catch { reason = ""; }
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && reason.Length == 0)
                reason = "Çok fazla deneme yapıldı. Birkaç dakika sonra tekrar deneyin.";
            throw new PosException(string.IsNullOrWhiteSpace(reason) ? $"Aktivasyon reddedildi ({(int)resp.StatusCode})." : reason);
        }

        // A success response must contain a non-empty "license" string, or the call throws.
        var body = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
        var file = body.TryGetProperty("license", out var lic) ? lic.GetString() : null;
        if (string.IsNullOrWhiteSpace(file)) throw new PosException("Sunucu geçerli bir lisans döndürmedi.");
        return await ImportAsync(file);
    }

    public async Task<LicenseInfo> ImportAsync(string licenseText)
    {
        var r = _verifier.Verify(licenseText);
        if (!r.IsOk) throw new PosException(r.Message);
        var doc = r.Document!;
        // The device id is compared before any hardware check, ignoring case.
        if (!string.Equals(doc.DeviceId, DeviceId, StringComparison.OrdinalIgnoreCase))
            throw new PosException("Bu lisans başka bir bilgisayar için üretilmiş.");
        var hw = Hardware(doc);
        // A file is refused on an unusable hardware verdict. Only a different-device verdict shows
        // its own reason.
        if (hw is not null && !hw.Usable)
        {
            Log("v2 lisans yüklemesi reddedildi: " + hw.Verdict);
            throw new PosException(hw.Verdict == HwVerdict.FarkliCihaz
                ? hw.Reason
                : "Bu lisans dosyası bu bilgisayarın cihaz anahtarıyla eşleşmiyor. Programdan yeni aktivasyon isteği oluşturun.");
        }
        var older = Older(doc, ReadState());
        if (older is not null)
        {
            Log("Eski lisans dosyası reddedildi: " + older);
            throw new PosException(
                $"Bu lisans dosyası, bu bilgisayardaki lisanstan daha eski ({older}). " +
                "Eski dosyalar yeniden yüklenemez; Quadano'ten güncel dosyayı isteyin.");
        }

        // Bu dosya bu programın bekleyen talebine cevap mı?
        var pending = ReadState().PendingRequestId;
        // The file answers this program's own pending request. The state is rebuilt: LastSeen
        // becomes the issue time, and later sales are ignored up to the newest one. Rollback
        // fields and grace starts are cleared here, and the rollback fields are set again further
        // down.
        if (pending is not null && pending == doc.ActivationRequestId)
        {
            // Yetkili yeni lisans: zaman çapası imza tarihine sıfırlanır; mevcut
            // satışların tarihleri saat denetiminde yok sayılır.
            var newestSale = await NewestSaleAsync();
            WriteState(new State(
                LastSeen: doc.IssuedAt,
                PendingRequestId: null,
                IgnoreDataUpTo: newestSale is { } ns && ns > doc.IssuedAt ? ns : null,
                NewestIssuedAt: null, NewestLicenseId: null, NewestRevision: 0,
                ReactivationSince: null, ReactivationSig: null, GraceStarts: null));
            Log("Zaman çapası yetkili lisansla sıfırlandı: " + doc.IssuedAt.ToString("u"));
        }

        // Invalid and Expired throw before anything is written to the license file. Other
        // statuses, including Missing, go on to be saved.
        var info = await EvaluateAsync(doc);
        if (info.Status == LicenseStatus.Invalid)
            throw new PosException(info.Message);
        if (info.Status == LicenseStatus.Expired)
            throw new PosException("Bu lisansın süresi dolmuş; yenileme lisansı gerekli.");

        Directory.CreateDirectory(_dir);
        // The previous file is copied into history under a UTC timestamp. A second import within
        // the same second overwrites that copy.
        if (File.Exists(LicensePath))
        {
            var backups = Path.Combine(_dir, "history");
            Directory.CreateDirectory(backups);
            File.Copy(LicensePath, Path.Combine(backups, $"license-{_clock.GetUtcNow():yyyyMMdd-HHmmss}.kposlic"), true);
        }
        // The file is written to a temp file and then moved over the target, so the license file
        // is replaced in one step.
        var tmp = LicensePath + ".tmp";
        await File.WriteAllTextAsync(tmp, licenseText.Trim() + Environment.NewLine);
        File.Move(tmp, LicensePath, overwrite: true);
        Log($"Lisans yüklendi: {doc.LicenseNo} ({doc.KeyId}), bitiş {doc.ExpiresAt?.ToString("yyyy-MM-dd") ?? "süresiz"}");

        _doc = doc;
        // State is read again because EvaluateAsync, and possibly the reset above, have written it
        // since. Recording the newest id, revision and issue time makes Older reject earlier files
        // from now on. GraceStarts is kept, so the three-per-year count survives a re-import.
        var st = ReadState();
        WriteState(st with { NewestIssuedAt = doc.IssuedAt, NewestLicenseId = doc.LicenseId,
            NewestRevision = doc.Revision,
            ReactivationSince = null, ReactivationSig = null });
        return Current = info;
    }

    /// <summary>
    /// En son satışın zamanı (UTC); veritabanı yoksa veya okunamazsa null.
    /// Saat denetiminde zaman çapası olarak kullanılır.
    /// </summary>
    private async Task<DateTimeOffset?> NewestSaleAsync()
    {
        // The CreatedAt value is cast to a nullable type so that an empty Sales table gives null
        // instead of failing. The stored value is taken as UTC. Any database error also gives
        // null.
        if (_db is null) return null;
        try
        {
            await using var ctx = _db.CreateDbContext();
            var last = await ctx.Sales.AsNoTracking().MaxAsync(s => (DateTime?)s.CreatedAt);
            return last.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(last.Value, DateTimeKind.Utc)) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Aktif lisansı sunucudan kontrol eder; yeni belge varsa yükler. İnternet
    /// yok/hata ⇒ dosyadaki lisans geçerli kalır — sunucu yanıtsızlığı POS'u
    /// asla kilitlemez.
    /// </summary>
    public async Task<(LicenseInfo Info, bool Updated, string? Note)> SyncOnlineAsync(CancellationToken ct = default)
    {
        // Without an accepted document and license number there is nothing to refresh, and no note
        // is returned.
        if (_doc is null || string.IsNullOrEmpty(Current.LicenseNo)) return (Current, false, null);
        var settings = _settings is null ? new PosSettings() : await _settings.GetAsync();
        var server = settings.LicenseServerUrl.Trim().TrimEnd('/');
        if (server.Length == 0) server = DefaultServerUrl;
        if (!Uri.TryCreate(server, UriKind.Absolute, out var server_uri)
            || server_uri.Scheme != Uri.UriSchemeHttps && !server_uri.IsLoopback)
            return (Current, false, "Lisans sunucusu adresi HTTPS olmalı.");

        var http = _http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // While re-binding is required, the rebind endpoint is called in place of refresh.
        var digest = Current.ReactivationRequired ? "/api/v1/licenses/rebind" : "/api/v1/licenses/refresh";
        var request = LicenseFormat.EncodeRequest(BuildRequest(Current.LicenseNo, null, remember: false));
        HttpResponseMessage resp;
        try
        {
            resp = await http.PostAsJsonAsync(server + digest,
                new { license = Current.LicenseNo, device = DeviceId, request }, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return (Current, false, "İnternet yok: mevcut lisans kullanılıyor.");
        }

        JsonElement body;
        // The body is parsed before the status is checked, so an unreadable error response yields
        // a note rather than an exception.
        try { body = await resp.Content.ReadFromJsonAsync<JsonElement>(ct); }
        catch { return (Current, false, "Sunucu yanıtı okunamadı."); }

        if (!resp.IsSuccessStatusCode)
        {
            return (Current, false, body.TryGetProperty("error", out var e)
                ? e.GetString()
                : $"Lisans yenileme reddedildi ({(int)resp.StatusCode}).");
        }
        // An "upToDate" flag means the current file stays and Updated is false.
        if (body.TryGetProperty("upToDate", out var u) && u.GetBoolean())
            return (Current, false, null);
        var file = body.TryGetProperty("license", out var lic) ? lic.GetString() : null;
        if (string.IsNullOrWhiteSpace(file)) return (Current, false, "Sunucu lisans döndürmedi.");

        // Every PosException from ImportAsync becomes a note. Current is assigned only when
        // ImportAsync succeeds.
        try
        {
            var info = await ImportAsync(file);
            // ImportAsync has just set _doc, so this logs the new revision.
            Log($"Lisans çevrimiçi yenilendi (koşul sürümü {_doc?.Revision})");
            return (info, true, null);
        }
        catch (PosException e)
        {
            return (Current, false, e.Message);
        }
    }

    // ---------- ILicenseGate ----------

    public bool HasModule(string module) => Current.Has(module);

    /// <summary>Süre dolmadan başlatılan satış, bitişten sonraki kısa süre içinde tamamlanabilir.</summary>
    public bool CanCompleteSale(DateTime? cartStartedUtc)
    {
        // An expired license still completes a sale only if the cart was started before ExpiresAt
        // and less than 12 hours have passed since then. For example, expiry at 00:00 UTC with a
        // cart opened at 23:50 the day before: completion at 11:00 passes, at 12:00 it does not.
        // _effectiveNow is the time of the last evaluation, so it does not advance until the next
        // refresh or import.
        if (Current.Status == LicenseStatus.Valid) return true;
        return Current.Status == LicenseStatus.Expired
            && Current.ExpiresAt is { } lastDay
            && cartStartedUtc is { } started
            && started < lastDay.UtcDateTime
            && (_effectiveNow ?? _clock.GetUtcNow()) - lastDay < InProgressSaleGrace;
    }

    /// <summary>Süre dolduğunda açık kalan sepetin tamamlanabileceği süre.</summary>
    public static readonly TimeSpan InProgressSaleGrace = TimeSpan.FromHours(12);
    /// <summary>
    /// Valid gives an empty string. Every status other than Valid and Expired shares the no-license
    /// message.
    /// </summary>
    public string SaleBlockedReason => Current.Status switch
    {
        LicenseStatus.Valid => "",
        LicenseStatus.Expired => "Lisans süresi doldu; yeni satış yapılamaz. Verileriniz silinmez; geçmiş, raporlar, USB yedekleme, yedekten geri yükleme ve veri dışa aktarma açıktır. Devam etmek için lisansı yenileyin.",
        _ => "Geçerli lisans yok; satış yapılamaz. Lisans ekranından etkinleştirin.",
    };
}
