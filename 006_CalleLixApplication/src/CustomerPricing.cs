namespace CalleLix.Application;

/// <summary>Müşteri fiyat listesinin bir satırı: liste fiyatı, müşteriye tanımlı özel fiyat/indirim,
/// bunlardan çıkan geçerli satış fiyatı ve geçerlilik aralığı.</summary>
public sealed record CustomerPriceRow(
    Guid ProductId,
    string ProductName,
    decimal ListPrice,
    decimal? UnitPrice,
    decimal? DiscountPercent,
    decimal EffectivePrice,
    DateTime? ValidFrom,
    DateTime? ValidTo);

/// <summary>Müşteriye özel satış fiyatı çözümü (saf, POS ekranından bağımsız).
/// Müşteriye tanımlı fiyat: önce **özel fiyat** (ProductSalePrice.UnitPrice),
/// sonra **liste fiyatı üzerinden indirim**; kayıt/indirim yoksa **liste fiyatı**. Özel fiyat ve
/// indirimli fiyat ikinci ondalık basamağa yuvarlanır. Etiket, satış kaleminin nasıl oluştuğunu anlatır.</summary>
public static class CustomerPricing
{
    public static ResolvedPrice Resolve(decimal listPrice, decimal? unitPrice, decimal? discountPercent)
    {
        // A special price takes precedence even when a discount is also set. The discount is then
        // ignored.
        if (unitPrice is { } u) return new ResolvedPrice(CalleLix.Domain.Money.Round(u), "özel fiyat");
        // Only a positive discount applies. Zero or negative leaves the list price. For example,
        // list 80 with 12.5 gives 80 × 87.5 / 100 = 70.00.
        if (discountPercent is { } d && d > 0)
            return new ResolvedPrice(CalleLix.Domain.Money.Round(listPrice * (100m - d) / 100m), "özel indirim");
        // The list price is returned as stored, without rounding.
        return new ResolvedPrice(listPrice, "liste");
    }
}
