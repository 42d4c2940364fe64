/*
 * Immutable record describing one backup, with FileName taken from the stored path.
 */
namespace CalleLix.Application;

public sealed record BackupInfo(string Path, DateTime CreatedAt, long Size, bool Verified,
    string Sha256, int Sales, int Products, bool IsDemo, string Reason, string? Error = null)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}
