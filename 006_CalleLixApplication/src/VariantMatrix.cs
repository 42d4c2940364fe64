namespace CalleLix.Application;

// Varyant yapısı + stok matrisi bu katmandaki bir özelliktir; ekran yalnız gösterir.

/// <summary>
/// Üretilecek varyant grubunun girdisi. <c>Brand</c>/<c>Model</c> isteğe bağlıdır.
/// </summary>
public sealed record VariantPlan(
    string BaseName,
    Guid? CategoryId,
    decimal SalePrice,
    decimal PurchasePrice,
    decimal VatRate,
    IReadOnlyList<string> Colors,
    IReadOnlyList<string> Sizes,
    string? Brand = null,
    string? Model = null,
    decimal CriticalStock = 0);

/// <summary>Matrisin bir hücresi = kendi SKU'lu kaydı (stok bu kayıtlarda yaşar).</summary>
public sealed record VariantCell(
    Guid ProductId,
    string Name,
    string Color,
    string Size,
    string Barcode,
    decimal Stock,
    decimal SalePrice,
    bool IsActive);

/// <summary>
/// Bir varyant grubunun renk×numara matrisi; hücreler grubun kayıtlarıdır.
/// </summary>
public sealed record VariantMatrix(
    Guid GroupId,
    string BaseName,
    string[] Colors,
    string[] Sizes,
    IReadOnlyList<VariantCell> Cells)
{
    /// <summary>
    /// An empty matrix totals 0, and inactive cells still count toward the total.
    /// </summary>
    public decimal TotalStock => Cells.Sum(c => c.Stock);

    /// <summary>
    /// Matching is exact and case-sensitive. If a colour/size pair appears twice, only the first
    /// cell is returned, and a missing pair gives null.
    /// </summary>
    public VariantCell? At(string color, string size) =>
        Cells.FirstOrDefault(c => c.Color == color && c.Size == size);
}
