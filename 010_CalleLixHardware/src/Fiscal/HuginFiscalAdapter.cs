/*
 * Sells through a fiscal cash register over HTTPS REST. Every call goes through SendAsync, which
 * adds identity headers, applies a per-call timeout and turns transport exceptions into a Reply
 * with a failure kind instead of throwing. SubmitSaleAsync runs a fixed order: it reads the device
 * status, opens a sale document, hands its id to the caller, then closes the document with the
 * body from BuildCloseBody and maps the HTTP status to a DeviceResult. QueryAsync and CancelAsync
 * later take that stored document id to resolve or abort a sale whose outcome was left open. One
 * HttpClient, built in the constructor, serves all calls until Dispose.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalleLix.Application.Fiscal;
using CalleLix.Domain;

namespace CalleLix.Hardware.Fiscal;

/// <summary>
/// Hugin REST servisi (https://{Host}:{Port}/v1/...). Kasa belgesi ve kart ödemesi aynı serviste.
/// Her satıştan ÖNCE cihaz durumu sorulur; DOC (açık belge) varsa hiçbir şey başlatılmadan durulur.
/// </summary>
public sealed class HuginFiscalAdapter : IFiscalDevice, IDisposable
{
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in amounts sent to the device and in
    /// ParseAmount, whatever the machine locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly HttpClient _http;
    private readonly HuginOptions _o;

    /// <remarks>
    /// <paramref name="handler"/> yalnız testler içindir (sahte cihaz HTTPS). Üretimde null.
    /// </remarks>
    public HuginFiscalAdapter(HuginOptions o, HttpMessageHandler? handler = null)
    {
        _o = o;
        // A handler is built here only when none is passed in, so an injected handler bypasses the
        // certificate callback and connect timeout below.
        handler ??= new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    // A certificate whose chain and name both validate is accepted in every mode.
                    if (errors == SslPolicyErrors.None) return true;
                    // Üretim: cihaz IP ile erişileceği için yalnız ad uyuşmazlığına izin verilir;
                    // o durumda sertifika konusunda sicil no aranır.
                    if (o.IsProduction)
                    {
                        // Exact equality means a name mismatch combined with any chain error still
                        // fails; the mismatch alone passes only when a serial number is configured
                        // and appears in the certificate subject.
                        if (errors == SslPolicyErrors.RemoteCertificateNameMismatch
                            && !string.IsNullOrEmpty(o.SerialNo) && cert != null
                            && cert.Subject.Contains(o.SerialNo, StringComparison.OrdinalIgnoreCase))
                            return true;
                        return false;
                    }
                    // Outside production this returns true for any SSL error.
                    return true; // laboratuvarda özel imzalı sertifika kabul edilir
                },
            },
            ConnectTimeout = TimeSpan.FromSeconds(8),
        };
        // Relative paths passed to SendAsync resolve against this base address. The client itself
        // never times out, so the linked token source in SendAsync is the only time limit per
        // call.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri($"https://{o.Host}:{o.Port}"),
            Timeout = Timeout.InfiniteTimeSpan, // her çağrı kendi CancellationToken'ı + zaman aşımı ile sınırlanır
        };
    }

    public string Brand => "Hugin";
    public bool IsSimulated => false;
    public FiscalCapabilities Capabilities => FiscalCapabilities.All;

    // ---------------------------------------------------------------- transport

    private sealed record Reply(int Status, JsonNode? Json, DeviceResultKind? TransportFailure, string? Detail)
    {
        /// <summary>Zarf içindeki "data" zarfı (belge/durum yanıtları); yoksa üst seviye alanlar.</summary>
        public JsonNode? Data => Json?["data"] ?? Json;
        /// <summary>
        /// Falls back to Detail (the raw non-JSON body or a transport message) or to "HTTP
        /// 500"-style text when the body has no error object; Trim removes the leftover ": " when
        /// the title or description is missing, so a title of "X" alone becomes "X".
        /// </summary>
        public string ErrorText
        {
            get
            {
                var e = Json?["error"];
                if (e is null) return Detail ?? $"HTTP {Status}";
                var title = e["title"]?.GetValue<string>() ?? e["code"]?.GetValue<string>();
                return $"{title}: {e["description"]?.GetValue<string>()}".Trim(' ', ':');
            }
        }
        public string? ErrorCode => Json?["error"]?["code"]?.GetValue<string>();
    }

    /// <summary>
    /// Dönüş kodu kuralı: HttpRequestException = bağlantı kurulamadı (OpenFailed),
    /// zaman aşımı = bağlantı yarıda kaldı (Timeout). Sadece HTTP gövdesi gelirse
    /// "cihaz kesin tepki verdi" kabul edilir.
    /// </summary>
    private async Task<Reply> SendAsync(HttpMethod method, string path, JsonNode? body, TimeSpan timeout, CancellationToken ct)
    {
        // The linked source cancels on either the caller's token or the per-call timeout, and both
        // the send and the body read share it.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        using var req = new HttpRequestMessage(method, path);
        req.Headers.TryAddWithoutValidation("X-SoftwareId", _o.SoftwareId);
        req.Headers.TryAddWithoutValidation("X-HardwareId", _o.HardwareId);
        if (!string.IsNullOrEmpty(_o.SerialNo))
            req.Headers.TryAddWithoutValidation("X-SerialNo", _o.SerialNo);
        if (body != null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        try
        {
            // Non-success HTTP statuses do not throw here; every status is returned as a Reply for
            // the caller to interpret.
            using var resp = await _http.SendAsync(req, cts.Token);
            var raw = await resp.Content.ReadAsStringAsync(cts.Token);
            JsonNode? json = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(raw)) json = JsonNode.Parse(raw);
            }
            catch (JsonException) { /* gövde JSON değil */ }
            // Detail keeps the raw body only when it was empty or not valid JSON, so ErrorText can
            // still show what the device sent.
            return new Reply((int)resp.StatusCode, json, null, json == null ? raw : null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter converts cancellation to Timeout only when the caller's own token was not
            // cancelled; a caller cancellation propagates as an exception.
            return new Reply(0, null, DeviceResultKind.Timeout, "Cihaz zamanında yanıt vermedi");
        }
        catch (HttpRequestException ex)
        {
            // Status 0 together with a TransportFailure marks that no HTTP response was received.
            return new Reply(0, null, DeviceResultKind.OpenFailed, "Cihaza bağlanılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Always two decimals, so 12.5 is sent as "12.50".
    /// </summary>
    private static string Amount(decimal v) => v.ToString("0.00", Inv);

    /// <summary>"1234.56", "1234,56" ve "1.234,56" biçimlerini okur; okunamazsa null.</summary>
    public static decimal? ParseAmount(string? s)
    {
        // Null, empty and whitespace input return null before any parsing.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // TR biçimi ("1.234,56") ile ondalık nokta ("1234.56") ayrımı: hangisi sonda ise o
        // ondalık ayıracıdır; ötekisi binlik gruplama sayılıp atılır.
        if (s.Contains(',') && s.Contains('.'))
            s = s.LastIndexOf(',') > s.LastIndexOf('.') ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
        else if (s.Contains(',')) s = s.Replace(',', '.');
        // Trace: "1.234,56" has its comma last, so the dots are dropped and the comma becomes a
        // dot, giving 1234.56; "1,234.56" drops the commas instead; "12,5" becomes 12.5. A lone
        // dot is always read as a decimal point, so "1.234" gives 1.234.
        return decimal.TryParse(s, NumberStyles.Number, Inv, out var v) ? v : null;
    }

    /// <summary>
    /// Non-string JSON values are returned as their JSON text, so a numeric 123 becomes "123";
    /// strings come back unquoted, and a missing node gives null.
    /// </summary>
    private static string? Str(JsonNode? n) => n is { } && n.GetValueKind() is not System.Text.Json.JsonValueKind.String ? n.ToJsonString() : n?.GetValue<string>();

    // ---------------------------------------------------------------- test

    public async Task<DeviceResult> TestConnectionAsync(CancellationToken ct)
    {
        // Hugin'in eşleştirme kavramı var; bu uçlardan biri ERR_MATCH_ERROR verdiyse ulaşım tam
        // çalışıyor demektir.
        var r = await SendAsync(HttpMethod.Get, "/v1/settings", null, _o.ShortTimeout, ct);
        // Transport failures are reported as ErrorCode here rather than Timeout or OpenFailed.
        if (r.TransportFailure is not null)
            return new DeviceResult(DeviceResultKind.ErrorCode, r.Detail, null);
        if (r.Status == 200)
        {
            // serialNo üst seviyede ya da data zarfının içinde olabilir — ikisine de bak.
            var sn = Str(r.Json?["serialNo"]) ?? Str(r.Data?["serialNo"]);
            // The mismatch note is added only when both the configured and the reported serial
            // exist and differ ignoring case; the result is still Confirmed.
            var extra = _o.SerialNo is { Length: > 0 } cfg && sn != null && !string.Equals(cfg, sn, StringComparison.OrdinalIgnoreCase)
                ? $" Ayarlardaki sicil no ({cfg}) cihazınkiyle uyuşmuyor."
                : "";
            return new DeviceResult(DeviceResultKind.Confirmed, $"Hugin cihazı yanıt verdi. Sicil no: {sn ?? "?"}.{extra}", null, sn);
        }
        // A 401 or the ERR_MATCH_ERROR code gets the pairing hint in front of the device's own
        // error text.
        return new DeviceResult(DeviceResultKind.ErrorCode,
            r.Status == 401 || r.ErrorCode == "ERR_MATCH_ERROR"
                ? "Eşleştirme gerekli: cihazda Uygulama Merkezi > Entegrasyon > PC Link ekranından yazılım VKN'sini girin. (" + r.ErrorText + ")"
                : r.ErrorText, null);
    }

    // ---------------------------------------------------------------- satış

    public static JsonObject BuildCloseBody(FiscalSaleRequest r)
    {
        var items = new JsonArray();
        foreach (var l in r.Lines)
        {
            // amount always carries the line total, so the device receipt matches the sale
            // whichever branch below fills in the name.
            var it = new JsonObject { ["vatRate"] = (int)l.VatRate, ["amount"] = Amount(l.Total) };
            // Adet satırı: miktar + birim fiyat — cihaz makbuzda adet × fiyat satırı basar.
            // Ağırlık/hacim (kg,g,lt) satırı: miktar ondalıklı olabildiğinden tek kalem olarak
            // ad + toplam gönderilir.
            bool piece = l.Unit == UnitType.Piece && l.Quantity == decimal.Truncate(l.Quantity)
                         && l.Quantity > 0 && l.Quantity < 100000;
            // Itemised form is used only when rounded quantity × price equals the total, e.g. 3 ×
            // 2.50 = 7.50. If the total were discounted to 7.00, the line falls to the else branch
            // and the device gets only the name and the total.
            if (piece && Money.Round(l.Quantity * l.UnitPrice) == l.Total)
            {
                it["name"] = Trim(l.Name);
                it["quantity"] = (int)l.Quantity;
                it["unitPrice"] = Amount(l.UnitPrice);
            }
            else
            {
                var unit = l.Unit switch { UnitType.Kilogram => "kg", UnitType.Gram => "g", UnitType.Litre => "lt", _ => "ad" };
                // Quantity is formatted in Turkish style with up to three decimals, e.g. 1.25 kg
                // gives "Cheese 1,25 kg"; the 48-character cut comes after the unit is appended,
                // so a long name can lose the quantity text.
                it["name"] = Trim($"{l.Name} {l.Quantity.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"))} {unit}");
            }
            items.Add(it);
        }
        var pays = new JsonArray();
        foreach (var p in r.Payments)
            pays.Add(new JsonObject { ["type"] = p.Method == PaymentMethod.Cash ? "CASH" : "EFT_POS", ["amount"] = Amount(p.Amount) });
        // referenceCode: tiresiz GUID (N biçimi).
        return new JsonObject { ["items"] = items, ["payments"] = pays, ["referenceCode"] = r.TransactionId.ToString("N") };
    }

    /// <summary>
    /// Longer strings keep only their first 48 characters.
    /// </summary>
    private static string Trim(string s) => s.Length <= 48 ? s : s[..48];

    public async Task<DeviceResult> SubmitSaleAsync(FiscalSaleRequest request, Func<string, Task>? onDeviceRef, CancellationToken ct)
    {
        // Both checks run before the device is contacted, so a declined request leaves nothing
        // open on the device.
        if (request.Payments.Count(p => p.Method != PaymentMethod.Cash) > 1)
            return new DeviceResult(DeviceResultKind.Declined, "Birden fazla kartla ödeme bu sürümde desteklenmiyor.");
        if (request.Payments.Any(p => p.Method is not (PaymentMethod.Cash or PaymentMethod.CardIntegrated)))
            return new DeviceResult(DeviceResultKind.Declined, "Bu ödeme türü cihaza gönderilemez.");

        // 1) Cihaz boş mu: açık belge varsa bu işlem için ödeme alınmaz.
        var st = await SendAsync(HttpMethod.Get, "/v1/status", null, _o.ShortTimeout, ct);
        // Nothing has been started yet, so a failed status read needs no cleanup.
        if (st.TransportFailure is not null || st.Status != 200)
            return new DeviceResult(DeviceResultKind.ErrorCode, "Cihaz durumu alınamadı; işlem başlatılmadı. " + st.ErrorText);
        if (Str(st.Data?["state"]) == "DOC")
            return new DeviceResult(DeviceResultKind.ErrorCode, $"Cihazda açık bir belge var ({Str(st.Data?["activeDocument"]?["documentId"])}). Önce cihazdaki belgeyi tamamlayın veya iptal edin.");

        // 2) Belge başlat. Sadece HTTP 200 + documentId temiz başlangıçtır.
        var open = await SendAsync(HttpMethod.Post, "/v1/documents", new JsonObject { ["docCategory"] = "SALE" }, _o.ShortTimeout, ct);
        // The POST may still have opened a document on the device, hence the warning to check for
        // one.
        if (open.TransportFailure is not null)
            return new DeviceResult(DeviceResultKind.ErrorCode, "Belge başlatılamadı; ödeme alınmadı. Cihazda açık belge kalmış olabilir, kontrol edin. " + open.Detail);
        if (open.Status != 200)
            return new DeviceResult(DeviceResultKind.ErrorCode, "Belge başlatılamadı: " + open.ErrorText);
        // documentId is looked for inside data first and then at the top level; an empty id stops
        // the sale before any payment.
        var docId = Str(open.Data?["documentId"]) ?? Str(open.Json?["documentId"]) ?? "";
        if (string.IsNullOrEmpty(docId))
            return new DeviceResult(DeviceResultKind.ErrorCode, "Cihaz belge kimliği döndürmedi.");
        // Ödemeye geçmeden ÖNCE kimliği sakla: ödeme sırasında timeout olursa satış
        // sorgulanabilir.
        if (onDeviceRef != null) await onDeviceRef(docId);

        // 3) Belgeyi kapat: PUT /v1/documents/{id}. Kart ödemesi (EFT_POS) bu çağrının içinde
        //    cihaz tarafından alınır.
        var close = await SendAsync(HttpMethod.Put, "/v1/documents/" + Uri.EscapeDataString(docId), BuildCloseBody(request), _o.PaymentTimeout, ct);
        // Timeout even when the failure was OpenFailed: the PUT may have reached the device, so the
        // outcome stays undecided rather than "definitely not charged".
        if (close.TransportFailure is not null)
            return new DeviceResult(DeviceResultKind.Timeout, close.Detail + " Ödeme alınmış olabilir; yeniden tahsilat yapmadan cihazdan sorgulayın.", null, docId);

        // Transport failures were already handled above, so only real HTTP statuses reach this
        // switch.
        switch (close.Status)
        {
            case 200:
                // receiptNo üst seviyede ya da data zarfının içinde olabilir — ikisine de bak.
                var receiptNo = Str(close.Data?["receiptNo"]) ?? Str(close.Json?["receiptNo"]);
                string? zNo = null, recNo = receiptNo;
                if (receiptNo != null)
                {
                    // A receiptNo with exactly one underscore is split, e.g. "12_345" gives zNo
                    // "12" and recNo "345"; any other form is kept whole as recNo with zNo null.
                    var parts = receiptNo.Split('_');
                    if (parts is { Length: 2 }) { zNo = parts[0]; recNo = parts[1]; }
                }
                var totals = close.Data?["totals"] ?? close.Json?["totals"];
                var eft = close.Data?["eftPayment"];
                // The timestamp comes from top-level metadata and is taken as UTC when it carries
                // no offset; unparseable text leaves it null.
                DateTimeOffset? ts = DateTimeOffset.TryParse(Str(close.Json?["metadata"]?["timestamp"]), Inv, DateTimeStyles.AssumeUniversal, out var t) ? t : null;
                return new DeviceResult(DeviceResultKind.Confirmed, null, new FiscalReceiptInfo(
                    "Hugin", _o.Model, _o.SerialNo, docId, recNo, zNo, null, ts,
                    ParseAmount(Str(totals?["documentTotal"])), Str(eft?["authorizationCode"])), docId);
            // The result is Unknown rather than Declined so that the sale is queried and the card
            // is not charged a second time.
            case 206:
                // Kart ödemesi alındı ama belge kapanmadı: ödeme TEKRARLANMAZ, işlem sorgulanır.
                return new DeviceResult(DeviceResultKind.Unknown,
                    "Kart ödemesi alındı ama mali belge kapanmadı (kâğıt, kapak vb.). Cihazdaki sorunu giderip işlemi Mali İşlemler'den sorgulayın.", null, docId);
            // The document is cancelled; only when that cancel is not confirmed does the message
            // ask the user to cancel it on the device.
            case 417: // ödeme alınmadı
                var failed = await CancelAsync(request.TransactionId, docId, ct);
                return new DeviceResult(DeviceResultKind.Declined, "Ödeme başarısız: " + close.ErrorText +
                    (failed.Kind == DeviceResultKind.Cancelled ? "" : " Cihazdaki açık belgeyi iptal edin."), null, docId);
            default:
                // Same cancel step as for 417, but the result is ErrorCode instead of Declined,
                // keeping the device's error text.
                var cancelled = await CancelAsync(request.TransactionId, docId, ct);
                return new DeviceResult(DeviceResultKind.ErrorCode, close.ErrorText +
                    (cancelled.Kind == DeviceResultKind.Cancelled ? "" : " Cihazdaki açık belgeyi iptal edin."), null, docId);
        }
    }

    public async Task<DeviceResult> QueryAsync(Guid transactionId, string? deviceRef, decimal expectedTotal, CancellationToken ct)
    {
        // Without a stored document id the sale never opened a document, so no payment can have
        // been taken.
        if (string.IsNullOrEmpty(deviceRef))
            return new DeviceResult(DeviceResultKind.Cancelled, "Cihazda bu işlem için belge açılmamış; ödeme başlatılmadı.");
        var st = await SendAsync(HttpMethod.Get, "/v1/status", null, _o.ShortTimeout, ct);
        // The transport failure kind is passed through unchanged with the document id attached.
        if (st.TransportFailure is { } tf) return new DeviceResult(tf, st.Detail, null, deviceRef);
        if (st.Status != 200)
            return new DeviceResult(DeviceResultKind.Unknown, st.ErrorText, null, deviceRef);

        var d = st.Data?["activeDocument"];
        if (Str(d?["documentId"]) == deviceRef)
        {
            // The document counts as paid when its eftPayments array holds at least one entry;
            // either way the result stays Unknown while the document is open.
            var paid = d?["eftPayments"] is JsonArray ea && ea.Count > 0;
            return new DeviceResult(DeviceResultKind.Unknown,
                paid ? "Belge cihazda açık ve kart ödemesi alınmış. Cihazda belgeyi tamamlayın, sonra yeniden sorgulayın."
                     : "Belge cihazda açık; ödeme alınmamış görünüyor. Cihazda tamamlayın veya iptal edin.", null, deviceRef);
        }
        // Only the first entry in lastDocuments whose id matches decides the result; statuses
        // other than COMPLETED and CANCELLED return Unknown with the raw status.
        if (st.Data?["lastDocuments"] is JsonArray last)
        {
            foreach (var doc in last)
            {
                if (Str(doc?["documentId"]) != deviceRef) continue;
                var docStatus = Str(doc?["documentStatus"]);
                if (docStatus == "COMPLETED")
                {
                    // Only the document time and amount are known here, so the receipt and Z
                    // numbers stay null.
                    DateTimeOffset? ts = DateTimeOffset.TryParse(Str(doc?["documentTime"]), Inv, DateTimeStyles.AssumeUniversal, out var x) ? x : null;
                    return new DeviceResult(DeviceResultKind.Confirmed, "Belge cihazda tamamlanmış.",
                        new FiscalReceiptInfo("Hugin", _o.Model, _o.SerialNo, deviceRef, null, null, null, ts,
                            ParseAmount(Str(doc?["amount"])), null), deviceRef);
                }
                return docStatus == "CANCELLED"
                    ? new DeviceResult(DeviceResultKind.Cancelled, "Belge cihazda iptal edilmiş.", null, deviceRef)
                    : new DeviceResult(DeviceResultKind.Unknown, $"Belge durumu: {docStatus}", null, deviceRef);
            }
        }
        // Reached when the id is neither the active document nor in lastDocuments, or when
        // lastDocuments is not an array.
        return new DeviceResult(DeviceResultKind.Unknown, "Belge cihazın son 3 belgesi arasında yok. Cihazın raporlarından kontrol edip elle sonuçlandırın.", null, deviceRef);
    }

    public async Task<DeviceResult> CancelAsync(Guid transactionId, string? deviceRef, CancellationToken ct)
    {
        // An empty reference counts as already cancelled, without a device call.
        if (string.IsNullOrEmpty(deviceRef)) return new DeviceResult(DeviceResultKind.Cancelled);
        var r = await SendAsync(HttpMethod.Post, "/v1/documents/" + Uri.EscapeDataString(deviceRef) + "/cancel", null, _o.ShortTimeout, ct);
        if (r.TransportFailure is { } tf) return new DeviceResult(tf, r.Detail, null, deviceRef);
        // Only HTTP 200 yields Cancelled, which is what SubmitSaleAsync checks to decide whether
        // to ask for a manual cancel.
        return r.Status == 200
            ? new DeviceResult(DeviceResultKind.Cancelled, null, null, deviceRef)
            : new DeviceResult(DeviceResultKind.ErrorCode, r.ErrorText, null, deviceRef);
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was built with, including an injected one.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
