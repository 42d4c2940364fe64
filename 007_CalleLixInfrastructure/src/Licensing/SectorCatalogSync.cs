/*
 * Fetches the sector catalog from the configured server and makes it the live
 * BusinessProfiles.Overlay. LoadCached applies the cached copy at startup. RefreshAsync downloads
 * the catalog, parses it with SectorCatalogRules, and passes it to SectorCatalogStore.Accept
 * together with the current overlay, or the cached one if there is none. It returns null on
 * success, otherwise a short status message.
 */
using System.Net.Http;
using CalleLix.Application;

namespace CalleLix.Infrastructure.Licensing;

/// <summary>
/// Sektör kataloğunu sunucudan çeker (en iyi çaba). Sunucu kapalıyken son önbellek
/// + yerleşik taban geçerlidir.
/// </summary>
public sealed class SectorCatalogSync
{
    private readonly ISettingsService _settings;
    private readonly string _cachePath;
    private readonly HttpClient _http;

    public SectorCatalogSync(ISettingsService settings, string cachePath, HttpClient? http = null)
    {
        _settings = settings;
        _cachePath = cachePath;
        // A timeout on the default client surfaces as TaskCanceledException, so it is reported as
        // a network failure.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>Açılışta önbellekteki katalogu uygular (yoksa taban kalır).</summary>
    public void LoadCached() =>
        BusinessProfiles.Overlay = SectorCatalogStore.Load(_cachePath);

    public async Task<string?> RefreshAsync(string? baseUrlOverride = null, CancellationToken ct = default)
    {
        try
        {
            // Only the settings URL is trimmed and stripped of trailing slashes; an override is
            // used exactly as given.
            var baseUrl = baseUrlOverride ?? (await _settings.GetAsync()).LicenseServerUrl
                .Trim().TrimEnd('/');
            if (baseUrl.Length == 0) baseUrl = "https://api.license-server.example";
            // The https check applies only to the settings URL, so an override may use plain http.
            if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                baseUrlOverride == null)
                return "güvenli bağlantı gerekli";

            using var res = await _http.GetAsync(
                baseUrl + "/api/v1/sector-catalog",
                HttpCompletionOption.ResponseHeadersRead, ct);
            if (!res.IsSuccessStatusCode) return $"sunucu {(int)res.StatusCode}";
            // The size cap is enforced only when Content-Length is present.
            if (res.Content.Headers.ContentLength is > 200_000) return "yanıt çok büyük";

            var parsed = SectorCatalogRules.Parse(await res.Content.ReadAsStringAsync(ct));
            if (parsed is null) return "yanıt okunamadı";

            var store = SectorCatalogStore.Accept(_cachePath, parsed,
                BusinessProfiles.Overlay ?? SectorCatalogStore.Load(_cachePath));
            if (store is null) BusinessProfiles.Overlay = parsed;
            // Only a null result from Accept makes the parsed catalog live. The not-newer message
            // is mapped to null, so an equal or older server version counts as success.
            return store == "sürüm eskiden küçük veya eşit" ? null : store;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return "ağa ulaşılamadı";
        }
    }
}
