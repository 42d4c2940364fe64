namespace CalleLix.Hardware.Scale;

/// <summary>
/// COM/TCP arkasını soyutlar ki protokol ayrıştırıcısı donanım olmadan test edilebilsin.
/// Okuma sınırsız beklemez: her çağrı çağıranın kendi CancellationToken'ındadır.
/// </summary>
public interface IScaleTransport : IAsyncDisposable
{
    string Describe { get; }
    bool IsOpen { get; }
    Task OpenAsync(CancellationToken ct);
    Task WriteAsync(byte[] data, CancellationToken ct);
    /// <summary>Okunan bayt sayısı.</summary>
    Task<int> ReadAsync(byte[] buffer, CancellationToken ct);
    void DiscardInput();
    void Close();
}
