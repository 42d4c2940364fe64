namespace CalleLix.Domain;

/// <summary>Para hesabı yardımcıları: tüm tutarlar 2 ondalığa MidpointRounding.AwayFromZero ile yuvarlanır.</summary>
public static class Money
{
    /// <summary>
    /// Midpoints go away from zero: 2.345 → 2.35 and -2.345 → -2.35, not 2.34 as with banker's
    /// rounding.
    /// </summary>
    public static decimal Round(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Brüt tutardan KDV dahil olarak ayrılan vergi bileşeni.</summary>
    public static decimal VatIncluded(decimal gross, decimal ratePercent) =>
        Round(gross - gross / (1m + ratePercent / 100m));
}
