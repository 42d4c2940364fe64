/*
 * Implements central management for single-register mode by rejecting every call with the same
 * explanatory PosException.
 */
using CalleLix.Application;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Tek kasa modunda merkez yönetimi yoktur: her çağrı açıklayıcı bir hatayla reddedilir.
/// </summary>
public sealed class LocalMerkezAdmin : IMerkezAdminService
{
    private static PosException No() => new PosException(
        "Bu bilgisayar tek kasa olarak çalışıyor; merkez yönetimi yalnızca merkeze bağlı kasada kullanılır. Kasa lisansı için Lisans ekranını kullanın.");

    /// <summary>
    /// These non-async bodies throw at call time instead of returning a faulted task, so callers
    /// get the exception before any await.
    /// </summary>
    public Task<MerkezStatus> GetStatusAsync(SessionUser by) => throw No();
    public Task<string> CreateActivationRequestAsync(SessionUser by) => throw No();
    public Task<MerkezStatus> InstallLicenseAsync(string licenseText, SessionUser by) => throw No();
    public Task<string> RenewPairingCodeAsync(SessionUser by) => throw No();
}
