namespace CalleLix.Application;

/// <summary>Resumen de los datos contenidos en un archivo de respaldo (para mostrar antes de restaurar).</summary>
public sealed record BackupPreview(string BusinessId, string BusinessName, DateTime CreatedUtc, string AppVersion,
    string Schema, bool IsDemo, int Products, int Sales, int Accounts, int Users, int Lots, int Bundles, int Images,
    bool SchemaSupported, string CompatNote, bool SameBusinessAsCurrent, bool CurrentHasData);

/// <summary>Paso de progreso para las copias de seguridad largas (modo «Completo», Fase 8.1).</summary>
public sealed record BackupProgress(int Percent, string Step);
