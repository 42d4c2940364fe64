using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CalleLix.Application;

namespace CalleLix.Infrastructure.Licensing;

/// <summary>Quadano duyurusu. Kind: "yeni-ozellik", "guncelleme", "bakim", "guvenlik", "uyari" veya genel.</summary>
public sealed record Announcement(
    string Id,
    string Title,
    string Body,
    string Kind,
    bool Important,
    DateTimeOffset PublishedAt,
    DateTimeOffset? EndsAt = null);

/// <summary>
/// Destek sunucusundan duyuruları çeker (en iyi çaba). Son alınan liste ve okunanlar diskte
/// saklanır; internet yokken son alınanlar gösterilir.
/// </summary>
public sealed class AnnouncementClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ILicenseService _lic;
    private readonly Func<string> _serverUrl;
    private readonly HttpClient _http;
    private readonly string _cachePath, _readPath;
    private readonly object _gate = new();
    private List<Announcement> _items;
    private HashSet<string> _read;

    public AnnouncementClient(ILicenseService lic, string dataDir, Func<string> serverUrl, HttpClient? http = null)
    {
        _lic = lic; _serverUrl = serverUrl;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var dir = Path.Combine(dataDir, "duyurular");
        _cachePath = Path.Combine(dir, "duyurular.json");
        _readPath = Path.Combine(dir, "okunanlar.json");
        _items = Load<List<Announcement>>(_cachePath) ?? [];
        _read = Load<HashSet<string>>(_readPath) ?? [];
    }

    /// <summary>
    /// Null means the list was refreshed; otherwise a short reason, and the stored list stays.
    /// Only network, timeout, IO and unreadable answers are caught.
    /// </summary>
    public async Task<string?> RefreshAsync(string version, CancellationToken ct = default)
    {
        // Same server and rules as SupportClient: an empty setting falls back to the built-in
        // server, and plain HTTP is accepted only for loopback hosts.
        var u = (_serverUrl() ?? "").Trim().TrimEnd('/');
        if (u.Length == 0) u = "https://api.quadano.example";
        if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && !uri.IsLoopback))
            return "güvenli bağlantı gerekli";
        try
        {
            using var r = await _http.GetAsync(u + "/api/v1/announcements?version=" + Uri.EscapeDataString(version)
                + "&licenseNo=" + Uri.EscapeDataString(_lic.Current.LicenseNo ?? ""), ct);
            if (!r.IsSuccessStatusCode) return $"sunucu {(int)r.StatusCode}";
            var j = await r.Content.ReadFromJsonAsync<JsonElement>(ct);
            var list = j.TryGetProperty("announcements", out var a) ? a.Deserialize<List<Announcement>>(Json) : null;
            if (list is null) return "yanıt okunamadı";
            lock (_gate) _items = list;
            Save(_cachePath, list);
            return null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            return "ağa ulaşılamadı";
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return "yanıt okunamadı";
        }
    }

    /// <summary>Published and not yet ended ones; important first, then newest first.</summary>
    public IReadOnlyList<Announcement> Visible()
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
            return _items.Where(a => a.PublishedAt <= now && (a.EndsAt is null || a.EndsAt > now))
                .OrderByDescending(a => a.Important).ThenByDescending(a => a.PublishedAt).ToList();
    }

    public int Unread() => Visible().Count(a => !IsRead(a.Id));

    public bool IsRead(string id)
    {
        lock (_gate) return _read.Contains(id);
    }

    public void MarkRead(params string[] ids)
    {
        HashSet<string> copy;
        lock (_gate)
        {
            _read.UnionWith(ids);
            copy = [.. _read];
        }
        Save(_readPath, copy);
    }

    private static T? Load<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Yazılamazsa yalnız bellekteki liste kalır; duyurular satışı etkilemez.</summary>
    private static void Save<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(value, Json), Encoding.UTF8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
