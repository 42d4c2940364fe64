/*
 * Holds one serial's summary: its product, status, stock-in time, and optional sale and
 * warranty-end times.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public sealed record SerialListRow(
    Guid Id,
    string Product,
    string Serial,
    SerialStatus Status,
    DateTime StockInAt,
    DateTime? SoldAt,
    DateTime? WarrantyEnd);
