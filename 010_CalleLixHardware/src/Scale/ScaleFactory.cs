/*
 * Turns a validated scale setup into a driver. The simulator model returns the shared simulator;
 * the CAS SW-II model gets a serial or serial-over-TCP transport wrapped in CasSw2Scale; every
 * other case returns null with a message for the user.
 */
using CalleLix.Application;

namespace CalleLix.Hardware.Scale;

/// <summary>Bir <see cref="ScaleSetup"/>'tan çalışan terazi sürücüsü kurar.</summary>
public static class ScaleFactory
{
    /// <summary>Simülatör modeli paylaşılan <paramref name="simulator"/>'ı verir; geçersiz ayarda terazi null, hata dolu.</summary>
    public static (IWeighingScale? Scale, string? Error) Create(ScaleSetup setup, SimulatedScale simulator)
    {
        if (setup.Validate() is { } err) return (null, err);
        var model = setup.Model!;
        if (model.Kind == ScaleKind.Simulator) return (simulator, null);
        if (model.Id != ScaleCatalog.CasSw2) return (null, $"{model.Title} için canlı tartım sürücüsü yok.");
        // The host is trimmed before use; any other link type maps to null and an error.
        IScaleTransport? link = setup.Link switch
        {
            ScaleLinkType.Serial => new SerialScaleTransport(setup.Port, setup.Baud),
            ScaleLinkType.SerialOverTcp => new TcpScaleTransport(setup.Host.Trim(), setup.TcpPort),
            _ => null,
        };
        if (link is null) return (null, $"{model.Title} bu bağlantı türünü desteklemiyor.");
        // No separate stream transport is passed, so stream mode reads frames over this same link.
        return (new CasSw2Scale(link, setup.Name, setup.ReadMode, WatchdogSeconds: 3,
            ResponseTimeoutMs: setup.TimeoutMs, StreamTransport: null, DedupeOnRead: true), null);
    }
}
