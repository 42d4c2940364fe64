using System;
using System.Collections.Generic;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// List row for a transfer between branches; Outgoing tells the direction
/// as seen from this branch.
/// </summary>
public sealed record TransferRow(
    Guid Id,
    long TransferNo,
    bool Outgoing,
    string OtherBranch,
    TransferStatus Status,
    DateTime CreatedAt,
    string CreatedBy,
    DateTime? ReceivedAt,
    string ReceivedBy,
    int LineCount,
    decimal TotalQuantity,
    string? Note,
    bool CanReceive,
    List<TransferLineRow> Lines);

/// <summary>
/// One line of a listed transfer. Quantity and ReceivedQuantity are separate fields, so the sent
/// and received amounts of a line can differ. ReceivedQuantity may be null, and readers of this row
/// must handle that case.
/// </summary>
public sealed record TransferLineRow(
    Guid LineId,
    string ProductName,
    string? Barcode,
    decimal Quantity,
    decimal? ReceivedQuantity,
    bool Matched);

/// <summary>One component of a bundle: the product and its quantity.</summary>
public sealed record BundleLine(Guid ComponentProductId, decimal Quantity);

/// <summary>A bundle's recipe entry, with the component's current stock.</summary>
public sealed record BundleComponentInfo(
    Guid ProductId, string Name, decimal Quantity, decimal Stock, bool StockTracked);

/// <summary>One received quantity for an existing transfer line.</summary>
public sealed record ReceiveLine(Guid LineId, decimal ReceivedQuantity);
