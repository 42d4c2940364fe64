using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CalleLix.Application;

namespace CalleLix.Remote;

/// <summary>
/// Kasada: merkeze HTTPS üzerinden bağlanan istemci (ping, eşleştirme, RPC çağrıları).
/// Merkezin sertifikası kendinden imzalıdır; zincir yerine parmak izi (SHA-256) ile tanınır.
/// </summary>
public sealed class RemoteClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string? _pinned;
    /// <summary>The last login's token: calls that name no staff member go under it.</summary>
    private volatile string? _session;
    /// <summary>Each signed-in staff member's own token, so a login that only verifies someone takes no session away.</summary>
    private readonly ConcurrentDictionary<Guid, string> _sessions = new();

    /// <param name="url">Merkez adresi, ör. https://192.168.1.10:7461</param>
    /// <param name="pinnedThumbprint">
    /// Eşleştirmede kaydedilen parmak izi. Verilirse başka sertifika reddedilir; verilmezse ilk
    /// görülen sertifika kabul edilir ve <see cref="SeenThumbprint"/>'e yazılır.
    /// </param>
    public RemoteClient(string url, string? pinnedThumbprint = null, TimeSpan? timeout = null)
    {
        _pinned = pinnedThumbprint;
        var handler = new SocketsHttpHandler();
        handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, _) =>
        {
            if (cert is null) return false;
            string seen = Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
            if (_pinned is not null && !string.Equals(seen, _pinned, StringComparison.OrdinalIgnoreCase))
                return false;
            SeenThumbprint = seen;
            return true;
        };
        _http = new HttpClient(handler) { BaseAddress = new Uri(url.TrimEnd('/') + "/") };
        if (timeout is { } t) _http.Timeout = t;
    }

    /// <summary>Eşleştirmede verilen terminal anahtarı (RpcHeaders.TerminalKey başlığı).</summary>
    public string? TerminalKey { get; init; }

    /// <summary>TLS bağlantısında görülen sunucu sertifikasının SHA-256 parmak izi (büyük harf hex).</summary>
    public string? SeenThumbprint { get; private set; }

    /// <summary>
    /// Null for Task and void; T for Task&lt;T&gt;; the type itself for a synchronous member
    /// (e.g. a property getter).
    /// </summary>
    public static Type? ResultType(Type returnType)
    {
        if (returnType == typeof(void) || returnType == typeof(Task)) return null;
        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            return returnType.GetGenericArguments()[0];
        return returnType;
    }

    public Task<PingResponse> PingAsync()
        => SendAsync<PingResponse>(new HttpRequestMessage(HttpMethod.Get, "api/ping"));

    public Task<PairResponse> PairAsync(PairRequest request)
        => SendAsync<PairResponse>(new HttpRequestMessage(HttpMethod.Post, "api/pair")
        { Content = JsonContent.Create(request, options: RpcJson.Options) });

    /// <summary>
    /// POSTs the request to /api/rpc and returns the result as <paramref name="resultType"/>
    /// (null when that is null). A refusal from the server is thrown as the exception type it
    /// names. The call goes under the session of the staff member <paramref name="userId"/> names,
    /// otherwise the last login's; a login's token is kept for the member it signs in.
    /// </summary>
    public async Task<object?> CallAsync(RpcRequest request, Type? resultType, Guid? userId = null)
    {
        var msg = new HttpRequestMessage(HttpMethod.Post, "api/rpc")
        { Content = JsonContent.Create(request, options: RpcJson.Options) };
        if (TerminalKey is not null) msg.Headers.Add(RpcHeaders.TerminalKey, TerminalKey);
        string? token = userId is { } id && _sessions.TryGetValue(id, out string? own) ? own : _session;
        if (token is not null) msg.Headers.Add(RpcHeaders.Session, token);

        RpcResponse resp = await SendAsync<RpcResponse>(msg).ConfigureAwait(false);
        if (!resp.Ok) throw ToException(resp.ErrorType, resp.Error ?? "Merkez işlemi reddetti.");
        object? result = resultType is null || resp.Result is not { } el ? null : el.Deserialize(resultType, RpcJson.Options);
        if (resp.Token is not null && result is SessionUser user) _session = _sessions[user.Id] = resp.Token;
        // The server has dropped the token it was sent; only that member's session goes.
        if (request.Service + "." + request.Method == "IStaffService.LogoutAsync" && token is not null)
        {
            foreach (var kv in _sessions.Where(kv => kv.Value == token)) _sessions.TryRemove(kv);
            if (_session == token) _session = null;
        }
        return result;
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage msg)
    {
        HttpResponseMessage res;
        try
        {
            res = await _http.SendAsync(msg).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (_pinned is not null && ex.InnerException is AuthenticationException)
        {
            throw new PosException("Merkezin sertifikası eşleştirmede kaydedilenle aynı değil. " +
                                   "Merkez yeniden kurulduysa bu kasayı yeniden eşleştirin.");
        }
        catch (HttpRequestException ex)
        {
            throw new PosException("Merkeze ulaşılamadı (" + BaseUrl + "): " + ex.Message);
        }
        catch (TaskCanceledException)
        {
            throw new PosException("Merkez zamanında yanıt vermedi (" + BaseUrl + ").");
        }
        using (res)
        {
            if (res.StatusCode == HttpStatusCode.Unauthorized)
                throw new PosException("Merkez bu kasayı tanımıyor. Ayarlar → Merkez bağlantısı'ndan yeniden eşleştirin.");
            if (!res.IsSuccessStatusCode)
                throw new PosException($"Merkez isteği reddetti (HTTP {(int)res.StatusCode}).");
            return await res.Content.ReadFromJsonAsync<T>(RpcJson.Options).ConfigureAwait(false)
                   ?? throw new PosException("Merkezden boş yanıt geldi.");
        }
    }

    private string BaseUrl => _http.BaseAddress!.ToString().TrimEnd('/');

    /// <summary>Sunucunun bildirdiği istisna türünü (RpcDispatcher.FromException) yeniden kurar.</summary>
    private static PosException ToException(string? type, string message) => type switch
    {
        nameof(OpenShiftsException) => new OpenShiftsException(message),
        // The constructor adds its own prefix to the barcode, so the prefix is taken off first.
        nameof(DuplicateBarcodeException) => new DuplicateBarcodeException(
            message.StartsWith(DuplicatePrefix, StringComparison.Ordinal) ? message[DuplicatePrefix.Length..] : message),
        // PosException, and the server's general error message (no type), which is meant for the user.
        _ => new PosException(message),
    };

    private static readonly string DuplicatePrefix = new DuplicateBarcodeException("").Message;

    public void Dispose() => _http.Dispose();
}
