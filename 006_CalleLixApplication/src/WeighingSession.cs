using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Anlık tartım durumu (salt okunur, test edilebilir).</summary>
public sealed record WeighState(
    bool Connected,
    decimal? Kg,
    bool Stable,
    decimal? Quantity,
    decimal? Total,
    bool CanAdd,
    string Message,
    bool Error)
{
    public static WeighState Initial { get; } = new(false, null, false, null, null, false, "Terazi okunuyor…", false);
}

/// <summary>Bir tartım oturumu: terazi + ürün + kefe-kapısı + kararlılık.</summary>
public sealed class WeighingSession(IWeighingScale scale, Product? product, ScaleGuard guard,
    decimal capacityKg = 30m, Func<DateTime>? clock = null)
{
    /// <summary>
    /// The clock can be injected so tests control timestamps; by default it uses UTC now.
    /// </summary>
    private readonly Func<DateTime> _now = clock ?? (() => DateTime.UtcNow);
    private WeightReading? _prev;

    public WeighState State { get; private set; } = WeighState.Initial;
    public Product? Product => product;
    public IWeighingScale Scale => scale;
    public bool Cancelled { get; private set; }

    public async Task<WeighState> PollAsync(CancellationToken ct = default)
    {
        // After Cancel no reading is taken and the state does not change.
        if (Cancelled) return State;
        if (product == null)
        {
            return State = WeighState.Initial with { Message = "Önce ürün seçin.", Error = true };
        }
        WeightReading r;
        // Cancellation still propagates. Any other exception becomes WeightReading.Failed with the
        // exception message, so it goes through the same device-error path instead of escaping.
        try { r = await scale.ReadAsync(ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { r = WeightReading.Failed(ex.Message, _now()); }

        var now = _now();
        if (!string.IsNullOrEmpty(r.DeviceError))
        {
            _prev = null; // Bağlantı kesildi: eski kararlılığa güvenme.
            return State = new WeighState(false, null, false, null, null, false,
                $"Terazi bağlantısı yok: {r.DeviceError} Tartım yapılmış sayılmaz.", true);
        }

        // 0,005 kg altı artık kefede bir şey olmadığı sayılır.
        if (Math.Abs(r.Kg) < 0.005m) guard.SawEmpty();

        var (qty, err) = WeightRules.Evaluate(r, product.Unit, now, capacityKg);
        // Only the previous reading's Stable flag and the difference count here. E.g. previous
        // stable 1.250 and now 1.251 gives true; now 1.252 gives false.
        var stable = _prev is { Stable: true } && Math.Abs(_prev.Kg - r.Kg) <= 0.001m;
        _prev = r;

        if (qty == null)
        {
            // A rejected reading is flagged as an error only when it is stable or below 0.005 kg,
            // so a still-moving reading shows the message without the error flag.
            return State = new WeighState(true, r.Kg, r.Stable, null, null, false, err,
                r.Stable || r.Kg < 0.005m);
        }
        if (!guard.Armed)
        {
            return State = new WeighState(true, r.Kg, r.Stable, qty, null, false,
                "Önceki tartım hâlâ kefede. Ürünü alın; kefe boşalınca yenisini koyun.", true);
        }
        if (product.SalePrice <= 0)
        {
            // Stable is reported true here whatever the reading says, while CanAdd stays false.
            return State = new WeighState(true, r.Kg, true, qty, null, false, "Ürünün satış fiyatı tanımlı değil.", true);
        }
        var total = WeightRules.Total(qty.Value, product.SalePrice);
        return State = new WeighState(true, r.Kg, true, qty, total, stable,
            stable ? "Ağırlık kararlı. Sepete ekleyebilirsiniz." : "Ağırlık oturuyor…", false);
    }

    /// <summary>Sepete eklenecek sonuç. Kefe "aldı" diye işaretlenir.</summary>
    public WeighResult? Commit()
    {
        if (Cancelled || product == null) return null;
        // Only a state from the last PollAsync branch with stable true has all of these, so a
        // second Commit returns null once CanAdd is cleared.
        if (State is not { CanAdd: true, Quantity: { } q, Kg: { } kg, Total: { } total }) return null;
        // The committed kg is passed to the guard before the state changes.
        guard.Committed(kg);
        State = State with { CanAdd = false, Message = "Sepete eklendi." };
        // Kg is rounded to 3 places, half away from zero, e.g. 1.2345 becomes 1.235. Quantity and
        // total are kept as computed.
        return new WeighResult(product, q, Math.Round(kg, 3, MidpointRounding.AwayFromZero),
            total, _now(), scale.Name, scale.IsSimulator);
    }

    public void Cancel()
    {
        Cancelled = true;
        State = State with { CanAdd = false, Message = "Tartım iptal edildi." };
    }
}
