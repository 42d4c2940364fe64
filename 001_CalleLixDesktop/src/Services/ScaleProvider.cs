using System.Linq;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Hardware.Scale;
using Serilog;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Terazi ayarına göre gerçek terazi veya benzetici sürücüsü. Ayar değişince
/// <see cref="Apply"/> ile değiştirilir; tartım, kararlılık korumasıyla birlikte
/// <see cref="CalleLix.Application.WeighingSession"/> üzerinden yapılır.
/// </summary>
public sealed class ScaleProvider
{
    public SimulatedScale Simulator { get; } = new();
    public ScaleGuard Guard { get; } = new();
    public IWeighingScale? Current { get; private set; }
    public ScaleSetup? Setup { get; private set; }

    /// <summary>Seçili terazinin ayarı geçersizse nedeni.</summary>
    public string? SetupError { get; private set; }

    /// <summary>Kullanıcıya gösterilen terazi durumu.</summary>
    public string Status { get; private set; } = "Terazi tanımlı değil.";

    /// <summary>Son bağlantı denemesinin sonucu; denenmediyse null.</summary>
    public bool? LastOk { get; private set; }

    public string Mode => Setup?.ModelId ?? "";

    public void Apply(TerminalConfig c)
    {
        // Eski canlı sürücüyü bırak (bağlantı/port).
        if (Current is IAsyncDisposable d && !ReferenceEquals(Current, Simulator)) d.DisposeAsync().AsTask();
        Current = null;
        SetupError = null;
        LastOk = null;
        // Guard state is cleared on every Apply, even when no scale ends up selected.
        Guard.Reset();

        // Enabled scales that are not live only change the status text and leave Current null.
        Setup = c.EffectiveScales.FirstOrDefault(s => s.Enabled && s.IsLive); // tartım yapabilen ilk terazi
        if (Setup is null)
        {
            Status = c.EffectiveScales.Any(s => s.Enabled)
                ? "Canlı tartım terazisi yok (etiket barkodu kullanılıyor)."
                : "Terazi tanımlı değil.";
            return;
        }
        // Create can return a null scale with an error; Current then stays null and ProbeAsync
        // returns null.
        var (scale, error) = ScaleFactory.Create(Setup, Simulator);
        Current = scale;
        SetupError = error;
        Status = scale is null ? $"Terazi ayarı geçersiz: {error}" : "Bağlantı denenmedi.";
    }

    /// <summary>Ayarlardaki "Bağlantıyı sına": canlı sürücüyle bir okuma dener, sonucu durumda gösterir.</summary>
    public async Task<WeightReading?> ProbeAsync(CancellationToken ct = default)
    {
        if (Current is not { } scale) return null;
        var r = await scale.ReadAsync(ct);
        LastOk = r.DeviceError is null;
        Status = r.DeviceError is null
            ? $"Bağlı · {scale.Name} · son okuma {r.Kg:0.000} kg{(r.Stable ? " (kararlı)" : " (kararsız)")}"
            : $"Bağlanılamadı: {r.DeviceError}";
        Log.Information("Terazi bağlantı denemesi: {Status}", Status);
        return r;
    }

    /// <summary>Bir ürün için yeni bir tartım oturumu + koruma; kapasite ayara göre.</summary>
    public WeighingSession Session(Product p) =>
        new(Current, p, Guard, Setup?.CapacityKg ?? 30m);
}
