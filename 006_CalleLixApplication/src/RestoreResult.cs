using System.IO.Compression;

namespace CalleLix.Application;

/// <summary>Result of restoring a backup: whether a safety backup was taken first and whether the restore was rolled back to that safety snapshot.</summary>
public sealed record RestoreResult(bool Ok, string Error, string SafetyBackup, bool RolledBack, bool RestartRequired);
