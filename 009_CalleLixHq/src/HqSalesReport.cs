/*
 * Immutable records that carry branch sync status and per-branch sales figures into a report.
 */
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Hq;

/// <summary>
/// The nullable sync fields can hold a branch that has no recorded sync.
/// </summary>
public sealed record BranchView(
    Guid Id,
    string Code,
    string Name,
    DateTime? LastSyncAt,
    int? MinutesSinceSync,
    bool Stale,
    int Pending,
    int Rejected,
    bool Complete,
    string Status,
    string? AppVersion,
    string? MachineName,
    DateTime? LastSaleAt);

/// <summary>
/// GrossProfit is nullable, so a branch's figures can omit it.
/// </summary>
public sealed record BranchSales(
    Guid BranchId,
    string? Code,
    string Name,
    int SaleCount,
    int CancelledCount,
    decimal Gross,
    decimal Refunds,
    decimal Net,
    decimal Cash,
    decimal Card,
    decimal Account,
    decimal? GrossProfit,
    bool Complete,
    string DataNote,
    DateTime? LastSyncAt);

/// <summary>
/// Total uses the BranchSales shape, so it has its own Complete flag and DataNote.
/// </summary>
public sealed record SalesReport(
    DateTime From,
    DateTime To,
    List<BranchSales> Branches,
    BranchSales Total,
    bool Complete,
    List<string> Warnings,
    DateTime GeneratedAt);
