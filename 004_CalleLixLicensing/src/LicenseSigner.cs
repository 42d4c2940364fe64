/*
 * Serializes a license document after stamping it with the key id and environment, signs those
 * bytes with RSA-PSS over SHA-256, and returns both in an envelope.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace CalleLix.Licensing;

/// <summary>İmza tarafı. Özel anahtar istemcideki pakete girmez.</summary>
public static class LicenseSigner
{
    public static LicenseEnvelope Sign(LicenseDocument doc, RSA privateKey, string keyId, string environment)
    {
        if (string.IsNullOrWhiteSpace(keyId)) throw new ArgumentException("KeyId gerekli.");
        // The comparison is exact and case-sensitive, so "Prod" or " test" throw.
        if (environment != "prod" && environment != "test") throw new ArgumentException("Ortam prod veya test olmalı.");
        if (string.IsNullOrWhiteSpace(doc.DeviceId))
            throw new ArgumentException("Lisans bir cihaza bağlanmalı (DeviceId).");

        // Anahtar ve ortam imzalanan içeriğe yazılır; modüller tekil ve sıralı (imza baytları sabit).
        var payload = LicenseFormat.SerializePayload(doc with
        {
            KeyId = keyId,
            Environment = environment,
            Modules = doc.Modules.Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray()
        });

        // The signature covers these exact payload bytes, so the envelope carries them as Base64
        // instead of serializing again.
        var signature = privateKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        // The algorithm label matches the SHA-256 hash and PSS padding used on the previous line.
        return new LicenseEnvelope(Convert.ToBase64String(payload), keyId, "RSA-PSS-SHA256", Convert.ToBase64String(signature));
    }
}
