namespace CalleLix.Application;

/// <summary>Kayıtlı bir POS terminali: kimliği, cihazı, durumu, son görülme zamanı,
/// bu terminal olup olmadığı ve açık vardiyanın sahibi.</summary>
public sealed record TerminalInfo(Guid Id, string Name, string DeviceId, string? MachineName,
    bool IsActive, DateTime? LastSeenAt, bool IsThis, string? OpenShiftBy);
