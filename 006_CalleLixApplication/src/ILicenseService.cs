namespace CalleLix.Application;

/// <summary>Lisans yenileme, içe aktarma ve çevrim içi etkinleştirme/eşitleme.</summary>
public interface ILicenseService : ILicenseGate
{
    string DeviceId { get; }
    Task<LicenseInfo> RefreshAsync();
    Task<LicenseInfo> ImportAsync(string licenseText);
    /// <summary>
    /// Synchronous and offline: it only produces request text, and ImportAsync takes the answer.
    /// </summary>
    string CreateActivationRequest(string? licenseNo, string appVersion);
    Task<LicenseInfo> ActivateOnlineAsync(string licenseNo, string appVersion, CancellationToken ct = default);
    /// <summary>
    /// The tuple order (Info, Updated, Note) is part of the contract.
    /// </summary>
    Task<(LicenseInfo Info, bool Updated, string? Note)> SyncOnlineAsync(CancellationToken ct = default);
}
