namespace CalleLix.Infrastructure.Licensing;

/// Cihaz kanıtı: donanım bilgileri, anahtar düzeyi, açık anahtar ve imzalama.
public interface IDeviceEvidence
{
    IReadOnlyDictionary<string, string> Hw { get; }
    string KeyLevel { get; }
    byte[] PublicKey { get; }
    /// <summary>
    /// Sign takes the exact payload bytes and returns the signature as bytes.
    /// </summary>
    byte[] Sign(byte[] payload);
}
