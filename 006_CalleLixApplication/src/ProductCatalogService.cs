/*
 * Immutable records carry product-list filters, grid rows, a paged result and stock-movement query
 * parameters; the query records default to skipping none and taking 200, and the product query
 * defaults to active products sorted by name.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Ürün listesi filtresi.</summary>
public sealed record ProductQuery(
    string? Text = null,
    Guid? CategoryId = null,
    ProductStockFilter Stock = ProductStockFilter.All,
    ProductStateFilter State = ProductStateFilter.Active,
    ProductSort Sort = ProductSort.Name,
    bool Descending = false,
    int Skip = 0,
    int Take = 200);

/// <summary>Grid satırı.</summary>
public sealed record ProductRow(
    Guid Id, string Name, string? Barcode, string? StockCode, string? Category,
    decimal SalePrice, decimal PurchasePrice, decimal VatRate, UnitType Unit,
    decimal Stock, decimal CriticalStock, bool IsActive, bool TrackSerial, bool IsFavorite,
    bool NoStockTracking = false)
{
    /// <summary>
    /// True only for stock-tracked rows with a positive critical level: Stock 5 and CriticalStock 5
    /// give true, while CriticalStock 0 always gives false.
    /// </summary>
    public bool Low => !NoStockTracking && CriticalStock > 0 && Stock <= CriticalStock;
}

/// <summary>
/// Both counts are set by whoever builds the page; the record derives neither from Rows.
/// </summary>
public sealed record ProductPage(List<ProductRow> Rows, int Total, int LowCount);

/// <summary>Stok hareketi sorgusu.</summary>
public sealed record StockMoveQuery(
    DateTime? FromUtc = null, DateTime? ToUtc = null, string? Text = null,
    Guid? ProductId = null, StockMovementType? Type = null, int Skip = 0, int Take = 200);
