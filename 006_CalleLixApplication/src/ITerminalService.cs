/*
 * Declares till terminal registration by device id and machine name, plus listing, renaming,
 * activation and revocation, each change attributed to a user.
 */
namespace CalleLix.Application;

/// <summary>Kasa terminalleri — kayıt, adlandırma, etkinleştirme ve iptal.</summary>
public interface ITerminalService
{
    Task<TerminalInfo> EnsureAsync(string deviceId, string machineName);
    Task<List<TerminalInfo>> ListAsync();
    Task RenameAsync(Guid id, string name, SessionUser by);
    Task SetActiveAsync(Guid id, bool active, SessionUser by);
    Task RevokeAsync(Guid id, SessionUser by);
}
