using System.Net;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using CalleLix.Application;

namespace CalleLix.Infrastructure.Sync;

/// <summary>
/// Şubede: genel merkeze HTTPS üzerinden bağlanan istemci (kayıt, gönderim, gelen kutusu).
/// Genel merkezin sertifikası kendinden imzalıdır; zincir yerine parmak izi (SHA-256) ile tanınır.
/// </summary>
public sealed class HqClient : IDisposable
{
    /// <summary>Şube anahtarının gönderildiği başlık (genel merkez HqHost ile aynı).</summary>
    public const string BranchKeyHeader = "X-Quadano-Branch";

    /// <summary>Adreste bağlantı noktası yoksa kullanılan genel merkez bağlantı noktası.</summary>
    public const int DefaultPort = 7470;

    private readonly HttpClient _http;
    private readonly string? _pinned;

    /// <param name="url">Genel merkez adresi, ör. https://merkez.ornek:7470 veya yalnız ana bilgisayar adı.</param>
    /// <param name="pinnedThumbprint">
    /// Kayıtta saklanan parmak izi. Verilirse başka sertifika reddedilir; verilmezse ilk görülen
    /// sertifika kabul edilir ve <see cref="SeenThumbprint"/>'e yazılır.
    /// </param>
    public HqClient(string url, string? pinnedThumbprint = null)
    {
        _pinned = string.IsNullOrEmpty(pinnedThumbprint) ? null : pinnedThumbprint;
        BaseUrl = Normalize(url);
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
        _http = new HttpClient(handler) { BaseAddress = new Uri(BaseUrl + "/") };
    }

    /// <summary>Düzeltilmiş adres: şema://ana-bilgisayar:bağlantı-noktası (sonda / yok).</summary>
    public string BaseUrl { get; }

    /// <summary>Kayıtta genel merkezin verdiği şube anahtarı (<see cref="BranchKeyHeader"/> başlığı).</summary>
    public string? BranchKey { get; init; }

    /// <summary>TLS bağlantısında görülen sunucu sertifikasının SHA-256 parmak izi (büyük harf hex).</summary>
    public string? SeenThumbprint { get; private set; }

    /// <summary>
    /// Şema yoksa https, bağlantı noktası yoksa <see cref="DefaultPort"/> kullanılır.
    /// </summary>
    public static string Normalize(string url)
    {
        var a = (url ?? "").Trim().TrimEnd('/');
        if (!a.Contains("://")) a = "https://" + a;
        if (!Uri.TryCreate(a, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            throw new PosException("Genel merkez adresi geçersiz: " + url);
        return uri.IsDefaultPort ? $"{uri.Scheme}://{uri.Host}:{DefaultPort}" : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    }

    public Task<HqEnrollResponse> EnrollAsync(HqEnrollRequest request)
        => SendAsync<HqEnrollResponse>(new HttpRequestMessage(HttpMethod.Post, "api/hq/enroll")
        { Content = JsonContent.Create(request, options: SyncJson.Options) });

    /// <summary>Bekleyen kayıtları gönderir; yanıt onaylanan sırayı ve reddedilenleri taşır.</summary>
    public Task<SyncPushResponse> PushAsync(SyncPushRequest request)
        => SendAsync<SyncPushResponse>(Keyed(new HttpRequestMessage(HttpMethod.Post, "api/hq/push")
        { Content = JsonContent.Create(request, options: SyncJson.Options) }));

    /// <summary>Diğer şubeler ve bu şubeyi ilgilendiren transferler.</summary>
    public Task<HqInbox> InboxAsync(Guid branchId)
        => SendAsync<HqInbox>(Keyed(new HttpRequestMessage(HttpMethod.Get, "api/hq/inbox?branch=" + branchId)));

    private HttpRequestMessage Keyed(HttpRequestMessage msg)
    {
        if (BranchKey is not null) msg.Headers.Add(BranchKeyHeader, BranchKey);
        return msg;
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
            throw new PosException("Genel merkezin sertifikası kayıtta saklananla aynı değil. " +
                                   "Genel merkez yeniden kurulduysa şubeyi yeniden kaydedin.");
        }
        catch (HttpRequestException ex)
        {
            throw new PosException("Genel merkeze ulaşılamadı (" + BaseUrl + "): " + ex.Message);
        }
        catch (TaskCanceledException)
        {
            throw new PosException("Genel merkez zamanında yanıt vermedi (" + BaseUrl + ").");
        }
        using (res)
        {
            if (res.StatusCode == HttpStatusCode.Unauthorized)
                throw new PosException("Genel merkez bu şubeyi tanımıyor (anahtar geçersiz veya şube pasif). Şubeyi yeniden kaydedin.");
            if (!res.IsSuccessStatusCode)
                throw new PosException($"Genel merkez isteği reddetti (HTTP {(int)res.StatusCode}).");
            return await res.Content.ReadFromJsonAsync<T>(SyncJson.Options).ConfigureAwait(false)
                   ?? throw new PosException("Genel merkezden boş yanıt geldi.");
        }
    }

    public void Dispose() => _http.Dispose();
}
