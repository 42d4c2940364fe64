namespace CalleLix.Domain;

/// <summary>
/// Terazi etiketinden çözülen sonuç. Hangi alanların dolu olduğu
/// etiketin türünü belirler: ağırlık mı, adet mi, yoksa tutar mı.
/// </summary>
public sealed record ScaleBarcodeResult(
    ScaleBarcodeProfile Profile,
    int ItemCode,
    decimal? Weight,    // kg cinsinden (örn. 1.234)
    decimal? Price,     // etiket tutarı (örn. 30.50)
    decimal? Quantity)  // adet
{
    /// <summary>
    /// Weight wins over Quantity, and Price is the fallback. A label with both W and P reports
    /// Weight.
    /// </summary>
    public ScaleValueKind Kind => Weight is not null ? ScaleValueKind.Weight
        : Quantity is not null ? ScaleValueKind.Quantity
        : ScaleValueKind.Price;
}
