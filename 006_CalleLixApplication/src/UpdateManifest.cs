using System.Text;
using System.Text.Json;

namespace CalleLix.Application;

/// <summary>
/// Ayrı imzalı güncelleme bildirgesi. Format sabit olmalı; satırlar imzalanmaktadır (Payload).
/// Format: KPOSUPD1 / ürün / sürüm / kanal / sha256 / boyut / sürüm-kimliği.
/// </summary>
public sealed record UpdateManifest(
    string Product,
    string Version,
    string Channel,
    string Sha256,
    long Size,
    string ReleaseId,
    string Signature,
    /// <summary>Bu pakete yalnız bu sürümden ve sonrasından geçilebilir.</summary>
    string? MinUpgradeFrom = null,
    /// <summary>Paketin (kurulum dosyasının) dosya adı.</summary>
    string? FileName = null)
{
    /// <summary>İmzalanan tam metin.</summary>
    public string Payload =>
        $"KPOSUPD1\n{Product}\n{Version}\n{Channel}\n{Sha256.ToUpperInvariant()}\n{Size}\n{ReleaseId}";

    /// <summary>Geçersiz metinde null döner.</summary>
    public static UpdateManifest? FromJson(string json)
    {
        try
        {
            // A missing format or size throws KeyNotFoundException. A non-object root, a
            // non-string format or a non-numeric size throws InvalidOperationException. Both end
            // in null.
            var r = JsonDocument.Parse(json).RootElement;
            if (r.GetProperty("format").GetString() != "KPOSUPD1") return null;
            string? S(string k) => r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            // Missing text fields become empty strings, which Verify rejects through the product
            // and 64-character hash checks. A missing signature stays null and Verify refuses it
            // as unsigned.
            return new UpdateManifest(S("product") ?? "", S("version") ?? "", S("channel") ?? "", S("sha256") ?? "",
                r.GetProperty("size").GetInt64(), S("releaseId") ?? "", S("signature")!, S("minUpgradeFrom"), S("fileName"));
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
