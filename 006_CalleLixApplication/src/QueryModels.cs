namespace CalleLix.Application;

// Query-side / read-model records in the Application layer. These are
// presentation-shaped records; they carry no business behavior and no
// orchestration logic.
//
// OverviewSale references CalleLix.Domain.SaleStatus, confirming this
// project's dependency direction: Application references Domain.

using System;
using CalleLix.Domain;

// --- reporting query-side DTOs --------------------------------------------
// No behavior; plain presentation-shaped records used by the overview
// dashboard and its recent sales list.
public sealed record OverviewSale(
    long ReceiptSeq, DateTime At, decimal Total,
    string Cashier, string Payment, SaleStatus Status);

/// <summary>
/// Record equality compares all three values, so two summaries for the same day with different
/// totals are not equal.
/// </summary>
public sealed record OverviewDay(DateTime Day, decimal NetSales, int SaleCount);

/// <summary>
/// Severity is only this true/false flag; there are no further levels.
/// </summary>
public sealed record OverviewAlert(string Text, bool Critical);
