/*
 * Declares creating, listing, verifying and restoring backups under BackupDir. Only RestoreAsync
 * requires a SessionUser, and RunAutoIfDueAsync returns a nullable BackupInfo.
 */
namespace CalleLix.Application;

public interface IBackupService
{
    string BackupDir { get; }
    Task<BackupInfo> CreateAsync(string reason, SessionUser? by = null);
    Task<List<BackupInfo>> ListAsync();
    Task<BackupInfo> VerifyAsync(string path);
    Task<BackupInfo> RestoreAsync(string path, SessionUser by);
    Task<BackupInfo?> RunAutoIfDueAsync();
}
