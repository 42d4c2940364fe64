/*
 * Defines two record types: one stock movement row, and a page of such rows carrying Total,
 * InTotal and OutTotal figures.
 */
namespace CalleLix.Application;

using CalleLix.Domain;

public sealed record StockMoveRow(Guid Id, DateTime At, string Product, string? Barcode,
    decimal Quantity, StockMovementType Type, string? Reason, string User);

public sealed record StockMovePage(List<StockMoveRow> Rows, int Total, decimal InTotal, decimal OutTotal);
