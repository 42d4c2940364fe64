namespace CalleLix.Application;

/// <summary>Dar arayüz — çekirdek komutlar tüm lisans servisini çekmeden
/// test edilebilsin diye.</summary>
public interface ILicenseGate
{
    LicenseInfo Current { get; }
    /// <summary>
    /// Takes the moment the cart started, which may be null, rather than only the current time.
    /// </summary>
    bool CanCompleteSale(DateTime? cartStartedUtc);
    /// <summary>
    /// Null when no reason is set.
    /// </summary>
    string? SaleBlockedReason { get; }
    bool HasModule(string module);
}
