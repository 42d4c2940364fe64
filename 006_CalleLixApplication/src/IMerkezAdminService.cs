/*
 * Declares central licence and pairing administration: status, activation request, licence install
 * and pairing-code renewal, each taking the acting user.
 */
namespace CalleLix.Application;

/// <summary>Merkez lisans/eşleme yönetimi.</summary>
public interface IMerkezAdminService
{
    Task<MerkezStatus> GetStatusAsync(SessionUser by);
    Task<string> CreateActivationRequestAsync(SessionUser by);
    Task<MerkezStatus> InstallLicenseAsync(string licenseText, SessionUser by);
    /// <summary>Eşleme kodunu yeniler.</summary>
    Task<string> RenewPairingCodeAsync(SessionUser by);
}
