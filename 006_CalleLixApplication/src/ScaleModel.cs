/*
 * Immutable description of one scale device, where the driver state decides availability, the
 * Turkish support label and the unsupported flag.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>What one physical device claims.</summary>
public sealed record ScaleModel(
    string Id,
    string Brand,
    string Name,
    ScaleKind Kind,
    ScaleLinks Links,
    DriverState Driver,
    string Status,
    string Source,
    bool VerifiedOnRealDevice = false)
{
    /// <summary>
    /// Label-only devices count as unavailable here, although their support label says label
    /// barcodes work.
    /// </summary>
    public bool DriverAvailable => Driver is DriverState.DocumentedDriver or DriverState.Simulator;
    public string Title => $"{Brand} {Name}";

    /// <summary>
    /// The verified flag only changes the documented-driver text, and any unmatched driver state
    /// falls to the unsupported label.
    /// </summary>
    public string SupportLabel => Driver switch
    {
        DriverState.DocumentedDriver when VerifiedOnRealDevice => "Destekleniyor",
        DriverState.DocumentedDriver => "Belgeye göre yazıldı · gerçek cihazda denenmedi",
        DriverState.LabelOnly => "Etiket barkodu destekleniyor",
        DriverState.Simulator => "Simülatör · gerçek ağırlık değil",
        _ => "Desteklenmiyor",
    };

    public bool Unsupported => Driver == DriverState.NotSupported;
}
