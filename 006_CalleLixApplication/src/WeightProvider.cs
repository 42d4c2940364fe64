/*
 * Scale reads arrive as WeightReading values, and Evaluate turns one into a saleable quantity or a
 * Turkish error, checking unit, device error, age, capacity, sign and stability in that order;
 * Total rounds the line amount with Money.Round.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public sealed record WeightReading(
    decimal Kg,
    bool Stable,
    bool Overload,
    DateTime AtUtc,
    string? DeviceError = null)
{
    /// <summary>
    /// A failed reading carries zero kilograms and is neither stable nor overloaded, so Evaluate
    /// reports its device error first.
    /// </summary>
    public static WeightReading Failed(string error, DateTime nowUtc) =>
        new(0, false, false, nowUtc, error);
}

public static class WeightRules
{
    public const decimal MinKg = 0.005m;

    /// <summary>Older than this is not the current weight.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(2);

    public const decimal LbToKg = 0.45359237m;

    /// <summary>
    /// Turn a live reading into a saleable quantity.
    /// Refuses overload, negative (needs re-taring), empty, and unstable.
    /// </summary>
    public static (decimal? Quantity, string? Error) Evaluate(
        WeightReading r, UnitType unit, DateTime nowUtc, decimal capacityKg = 30m)
    {
        if (unit is not (UnitType.Kilogram or UnitType.Gram))
            return (null, "Bu ürün tartılı (kg/g) değil.");

        if (r.DeviceError is { Length: > 0 } e) return (null, $"Terazi hatası: {e}");
        // Age is checked both ways, so a timestamp more than two seconds ahead of now is also
        // rejected.
        if (nowUtc - r.AtUtc > MaxAge || r.AtUtc - nowUtc > MaxAge)
            return (null, "Teraziden güncel ağırlık alınamadı; yeniden deneyin.");
        if (r.Overload || r.Kg > capacityKg)
            return (null, $"Terazi kapasitesi aşıldı ({capacityKg:0.##} kg).");
        // Readings from -0.005 up to just below 0.005 kg count as empty, so -0.004 passes here but
        // fails the next check.
        if (r.Kg <= -0.005m)
            return (null, "Kefede ürün yok; terazi eksi ağırlık gösteriyor: kefeyi boşaltıp teraziyi sıfırlayın (dara).");
        if (r.Kg < 0.005m)
            return (null, "Kefede ürün yok veya terazi sıfırlanmamış (dara).");
        if (!r.Stable)
            return (null, "Ağırlık oturmadı; ürünü kefede sabit tutun ve tekrar deneyin.");

        var kg = Math.Round(r.Kg, 3, MidpointRounding.AwayFromZero);
        // Example: 1.2345 kg rounds to 1.235 kg, returned as 1235 for gram units.
        return (unit == UnitType.Gram ? Math.Round(kg * 1000m) : kg, null);
    }

    /// <summary>Total rounds on the line — never per-unit rounding.</summary>
    public static decimal Total(decimal quantity, decimal unitPrice) =>
        Money.Round(quantity * unitPrice);
}
