using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace CalleLix.Licensing;

/// <summary>Lisans imzalarını doğrulamada güvenilen genel anahtar.</summary>
public sealed record TrustedKey(string KeyId, string Environment, string PublicKeyPem);

public static class TrustedKeyStore
{
    public static IReadOnlyList<TrustedKey> LoadEmbedded()
    {
        // nameof yields "CalleLix", so renaming that namespace changes the resource name looked up
        // here.
        using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"{nameof(CalleLix)}.Licensing.TrustedKeys.json")
            ?? throw new InvalidOperationException("Gömülü güvenilir anahtar listesi bulunamadı.");
        // A JSON null gives an empty list, while a missing resource throws.
        return JsonSerializer.Deserialize<List<TrustedKey>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new List<TrustedKey>();
    }
}
