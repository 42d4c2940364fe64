/*
 * Verifies a license text or a decoded envelope against trusted public keys. It checks the
 * algorithm name, looks up the key by id, and rejects test-environment keys unless they are
 * allowed. It then verifies the RSA-PSS SHA-256 signature over the raw payload bytes. Only after
 * that does it parse the payload into a LicenseDocument and cross-check the schema, product, key
 * id and environment. Each failure returns a status with a user-facing message, and the document
 * is attached only once it has been parsed.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CalleLix.Licensing;

public sealed class LicenseVerifier
{
    private bool _allowTestKeys;
    private readonly Dictionary<string, TrustedKey> _keys;

    public LicenseVerifier(IEnumerable<TrustedKey> trustedKeys, bool allowTestKeys)
    {
        _allowTestKeys = allowTestKeys;
        // ToDictionary throws if two trusted keys share a KeyId; lookups compare ordinally and
        // case-sensitively.
        _keys = trustedKeys.ToDictionary(k => k.KeyId, StringComparer.Ordinal);
    }

    public bool AllowTestKeys => _allowTestKeys;

    public VerifyResult Verify(string text)
    {
        if (!LicenseFormat.TryDecodeLicense(text, out var env, out var error))
            return new VerifyResult(VerifyStatus.Malformed, null, error);
        return Verify(env!);
    }

    public VerifyResult Verify(LicenseEnvelope env)
    {
        if (env.Alg != "RSA-PSS-SHA256")
            return new VerifyResult(VerifyStatus.Malformed, null, "Desteklenmeyen imza algoritması.");
        if (!_keys.TryGetValue(env.KeyId, out var key))
            return new VerifyResult(VerifyStatus.UnknownKey, null, "Lisans, bu sürümün tanımadığı bir anahtarla imzalanmış.");
        if (key.Environment == "test" && !_allowTestKeys)
            return new VerifyResult(VerifyStatus.TestKeyRejected, null, "Test anahtarıyla üretilmiş lisans bu sürümde geçersiz.");

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            payloadBytes = Convert.FromBase64String(env.Payload);
            signature = Convert.FromBase64String(env.Signature);
        }
        catch (FormatException)
        {
            return new VerifyResult(VerifyStatus.Malformed, null, "Lisans dosyası bozuk.");
        }

        // The signature is checked on the decoded payload bytes before any deserialization, so
        // payload JSON is parsed only after the signature verifies.
        using var rsa = RSA.Create();
        rsa.ImportFromPem(key.PublicKeyPem);
        bool good = rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        if (!good)
            return new VerifyResult(VerifyStatus.BadSignature, null, "Lisans imzası doğrulanamadı; dosya değiştirilmiş olabilir.");

        LicenseDocument? doc;
        try
        {
            doc = LicenseFormat.DeserializePayload(payloadBytes);
        }
        catch (JsonException)
        {
            return new VerifyResult(VerifyStatus.Malformed, null, "Lisans içeriği okunamadı.");
        }
        if (doc is null) return new VerifyResult(VerifyStatus.Malformed, null, "Lisans içeriği boş.");

        if (doc.SchemaVersion != 1)
            return new VerifyResult(VerifyStatus.UnsupportedSchema, doc, "Lisans biçimi bu sürümle uyumsuz.");
        if (doc.ProductId != "CalleLix")
            return new VerifyResult(VerifyStatus.WrongProduct, doc, "Bu lisans CalleLix için değil.");
        // Ties the signed document to the key that verified it: a payload that names a different
        // key id, or an environment other than the key's, is reported as BadSignature.
        if (doc.KeyId != env.KeyId || doc.Environment != key.Environment)
            return new VerifyResult(VerifyStatus.BadSignature, doc, "Lisans anahtar bilgisi tutarsız.");

        return new VerifyResult(VerifyStatus.Ok, doc, "İmza geçerli.");
    }
}
