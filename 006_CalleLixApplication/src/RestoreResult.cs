using System.IO.Compression;

namespace CalleLix.Application;

/// <summary>G#23 E ➜ F: restore a backup, чи safety-первый, чи roll back до the safety snapshot.</summary>
public sealed record RestoreResult(bool Ok, string Error, string SafetyBackup, bool RolledBack, bool RestartRequired);
