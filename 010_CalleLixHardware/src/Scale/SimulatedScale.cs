using CalleLix.Application;

namespace CalleLix.Hardware.Scale;

/// <summary>Simüle tartı için test senaryoları.</summary>
public enum SimScaleScenario
{
    Repeat,         // son değer, yeni veri gelmeden
    Empty,          // kefe boş, 0 kg
    Kg0250,         // kefeye biraz dokundurulmuş
    Kg1250,         // normal tartım
    Kg5,
    Unstable,       // hareket var
    Disconnected,   // cihaz yanıtsız
    Corrupt,        // bozuk veri
    Negative,       // sıfır noktası kayması
}

/// <summary>Lokal modda fiziksel tartı olmayan birisi için simüle tartı. <b>Gerçek hat üzerinden çalışıyor</b>: okuma
/// <see cref="CasSw2Scale"/> ve <see cref="LoopbackTransport"/> üzerinden emülatöre gider, yani uygulamanın gördüğü hat
/// üretim tartısınınkiyle aynı. Yazılım kendiliğinden değer uydurmuyor: bir değer yalnızca simülatör bilerek söylüyorsa vardır.</summary>
public sealed class SimulatedScale : IWeighingScale
{
    private readonly LoopbackTransport _link;
    private readonly CasSw2Scale _scale;
    private readonly CasSw2Emulator _emu = new();

    public SimScaleScenario Scenario { get; private set; } = SimScaleScenario.Kg1250;

    public SimulatedScale()
    {
        // Reads go through the loopback link to the emulator's Respond, so the same CasSw2Scale
        // parsing, timeout and watchdog path as a real scale is exercised.
        _link = new LoopbackTransport(_emu.Respond);
        _scale = new CasSw2Scale(_link, "Tartım simülatörü", ScaleReadMode.Request, WatchdogSeconds: 3,
            ResponseTimeoutMs: 400, StreamTransport: null, DedupeOnRead: true);
    }

    public string Name => "Tartım simülatörü (deneme)";
    public bool IsSimulator => true;

    // Senaryolar bu değerleri doldurur; özel değer girmek isteyen biri bunları doğrudan da değiştirebilir.
    public decimal Kg { get => _emu.Kg; set => _emu.Kg = value; }
    public bool Stable { get => _emu.Stable; set => _emu.Stable = value; }
    public bool Overload { get; set; }
    public string? Error { get; set; }
    public double AgeSeconds { get; set; }   // ölçüm ne kadar eski

    /// <summary>Sessizlik bayrağını emülatörle aynı tutar (<see cref="Apply(SimScaleScenario)"/> da bunu kullanır).</summary>
    public bool Disconnected { get => _emu.Silent; set => _emu.Silent = value; }
    public bool Corrupt { get => _emu.Corrupt; set => _emu.Corrupt = value; }

    /// <summary>Senaryoyu uygular. Özel değerler (<c>Kg</c>, <c>Stable</c>…) bu çağrıyla senaryonun değerleriyle ezilir —
    /// önce senaryoyu seçin, isterseniz sonra özelleştirin. <see cref="SimScaleScenario.Repeat"/> hiçbir şeyi değiştirmez.</summary>
    public void Apply(SimScaleScenario s)
    {
        Scenario = s;
        // Repeat returns before the reset below, so any custom Kg, Stable or flags set by hand
        // stay in effect.
        if (s == SimScaleScenario.Repeat) return;

        // Clear every flag first so one scenario cannot leak into the next, for example Corrupt
        // staying on after switching to Kg5.
        Error = null; Overload = false; Disconnected = false; Corrupt = false; Stable = true;
        switch (s)
        {
            case SimScaleScenario.Empty: Kg = 0m; break;
            case SimScaleScenario.Kg0250: Kg = 0.250m; break;
            case SimScaleScenario.Kg1250: Kg = 1.250m; break;
            case SimScaleScenario.Kg5: Kg = 5m; break;
            case SimScaleScenario.Unstable: Kg = 1.180m; Stable = false; break;
            // Kg is left at its previous value; only the emulator's silence changes.
            case SimScaleScenario.Disconnected: Disconnected = true; break;
            case SimScaleScenario.Corrupt: Kg = 1.250m; Corrupt = true; break;
            case SimScaleScenario.Negative: Kg = -0.120m; break;
        }
    }

    public static string Label(SimScaleScenario s) => s switch
    {
        SimScaleScenario.Empty => "0 kg",
        SimScaleScenario.Kg0250 => "0,250 kg",
        SimScaleScenario.Kg1250 => "1,250 kg",
        SimScaleScenario.Kg5 => "5 kg",
        SimScaleScenario.Unstable => "Kararsız",
        SimScaleScenario.Disconnected => "Bağlantı kopsun",
        SimScaleScenario.Corrupt => "Bozuk veri",
        SimScaleScenario.Negative => "Eksi ağırlık",
        _ => "Aynı ölçümü tekrarla",
    };

    public async Task<WeightReading> ReadAsync(CancellationToken ct)
    {
        // A non-empty Error returns a failed reading without touching the line at all.
        if (Error is { Length: > 0 } e) return WeightReading.Failed(e, DateTime.UtcNow);
        var r = await _scale.ReadAsync(ct);
        // Overload is added only when the device reported no error, so a line error is never
        // hidden behind an overload.
        if (r.DeviceError == null && Overload) r = r with { Overload = true };
        // Backdates the timestamp: with AgeSeconds 5 the reading looks 5 s old. The negated test
        // also leaves the reading unchanged for zero, negative and NaN.
        return !(AgeSeconds > 0) ? r : r with { AtUtc = r.AtUtc.AddSeconds(-AgeSeconds) };
    }
}
