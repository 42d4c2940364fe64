/*
 * Immutable record holding one product line with quantities and optional cost.
 */
namespace CalleLix.Application;

/// <summary>
/// ReceivedQuantity and UnitCost may be null when no value is known.
/// </summary>
public sealed record SyncTransferLine(
        Guid Id, string Barcode, string StockCode, string ProductName,
        decimal Quantity, decimal? ReceivedQuantity, decimal? UnitCost);
