/*
 * Turns license envelopes and activation requests into text that can be copied and pasted. Each
 * object is serialized to camelCase JSON, encoded as base64url and given a fixed prefix, and
 * decoding reverses these steps. Encoding, decoding and the license payload helpers share one set
 * of serializer options, so property names match in both directions. Decoding failures come back
 * as a Turkish error message and a false result rather than as exceptions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalleLix.Licensing;

public sealed record LicenseEnvelope(string Payload, string KeyId, string Alg, string Signature);

public sealed record ActivationRequest
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Each new request gets a fresh identifier unless the caller sets one.
    /// </summary>
    public Guid RequestId { get; init; } = Guid.NewGuid();
    public string ProductId { get; init; } = LicenseFormat.ProductId;
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string LicenseNo { get; init; } = "";
    public string AppVersion { get; init; } = "";
    /// <summary>
    /// There is no default here, so this stays at default(DateTimeOffset) unless it is set.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
    public Dictionary<string, string> Hw { get; init; } = new();
    public string KeyPublic { get; init; } = "";
    public string KeyLevel { get; init; } = "";
    public string Proof { get; init; } = "";
}

public enum HwChange { Same, Changed, Unknown }

public static class LicenseFormat
{
    public const string ProductId = "CalleLix";
    public const string LicensePrefix = "KPOSLIC1:";
    public const string RequestPrefix = "KPOSREQ1:";
    public const string Alg = "RSA-PSS-SHA256";

    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string EncodeLicense(LicenseEnvelope e)
        => LicensePrefix + B64Url(JsonSerializer.SerializeToUtf8Bytes(e, Json));

    public static string EncodeRequest(ActivationRequest r)
        => RequestPrefix + B64Url(JsonSerializer.SerializeToUtf8Bytes(r, Json));

    public static bool TryDecodeLicense(string? text, out LicenseEnvelope? env, out string error)
        => TryDecode(text, LicensePrefix, "lisans", out env, out error);

    public static bool TryDecodeRequest(string? text, out ActivationRequest? req, out string error)
        => TryDecode(text, RequestPrefix, "aktivasyon isteği", out req, out error);

    static bool TryDecode<T>(string? text, string prefix, string what, out T? value, out string error)
    {
        value = default;
        error = "";
        // Whitespace is removed from anywhere in the text, so a string that was wrapped or padded
        // when pasted still decodes.
        var t = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!t.StartsWith(prefix, StringComparison.Ordinal))
        {
            error = $"Geçerli bir {what} metni değil (\"{prefix}\" ile başlamalı).";
            return false;
        }
        try
        {
            // The text after the prefix is decoded from base64url and then deserialized. Any
            // base64 or JSON failure falls into the catch below and is reported as corrupt or
            // incompletely copied text.
            value = JsonSerializer.Deserialize<T>(FromB64Url(t[prefix.Length..]), Json);
            if (value is null) { error = what + " boş."; return false; }
            return true;
        }
        catch (Exception) { error = $"{char.ToUpper(what[0])}{what[1..]} bozuk veya eksik kopyalanmış."; return false; }
    }

    public static string B64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // This restores the padding the encoder removed. A 6-character string gets (4 - 2) % 4 = 2
        // '=' characters, and an 8-character string gets (4 - 0) % 4 = 0.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    internal static byte[] SerializePayload(LicenseDocument d) => JsonSerializer.SerializeToUtf8Bytes(d, Json);
    internal static LicenseDocument? DeserializePayload(byte[] b) => JsonSerializer.Deserialize<LicenseDocument>(b, Json);
}
