namespace CalleLix.Application;

/// <summary>Una entrada del registro local de respaldos (Fase 6.1b).</summary>
public sealed record BackupEntry(
    Guid Id, DateTime AtUtc, string Kind, string Path, string TargetLabel, bool External, long Size,
    bool Ok, bool Verified, string? Error, string? BusinessName, int Products, int Sales)
{
    /// <summary>Nombre del archivo del respaldo.</summary>
    public string FileName => System.IO.Path.GetFileName(Path);
}
