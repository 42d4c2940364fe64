using CalleLix.Licensing;

namespace CalleLix.Application;

/// <summary>
/// Merkez sunucu durumu — saf veri (UI için): lisans, kapasite, eşli terminaller.
/// </summary>
public sealed record MerkezStatus(
    LicenseInfo License,
    string ServerVersion,
    string MachineName,
    int PairedCount,
    List<MerkezTerminalRow> Terminals,
    string PairingCode)
{
    public int MaxDevices => License.MaxDevices;
    /// <summary>
    /// A MaxDevices of zero or below never reports full, however many registers are paired.
    /// </summary>
    public bool SeatsFull => License.MaxDevices > 0 && PairedCount >= License.MaxDevices;
}

/// <param name="OpenShiftBy">O terminalde hangi kasiyer vardiya açık (boşsa vardiya yok).</param>
public sealed record MerkezTerminalRow(
    Guid Id,
    string Name,
    string MachineName,
    bool IsActive,
    bool Paired,
    DateTime? LastSeenAt,
    string OpenShiftBy,
    bool IsThis);
