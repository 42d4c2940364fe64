using System;
using System.Collections.Generic;

using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// Used for both creating and editing a staff member. It carries no password or PIN.
/// CustomPermissions is nullable, and this record sets no rule for null.
/// </summary>
public sealed record StaffInput(
    string Username, string DisplayName, Role Role, bool IsActive,
    IReadOnlyCollection<Permission>? CustomPermissions);

/// <summary>A login-screen tile: user identity only — never a credential.</summary>
public sealed record LoginTile(Guid Id, string Username, string DisplayName, Role Role, bool HasPin);

/// <summary>One cashier shift, for the staff drilldown.</summary>
public sealed record StaffShiftRow(
    DateTime OpenedAt, DateTime? ClosedAt, decimal OpeningCash, decimal ExpectedCash,
    decimal? CountedCash, decimal? Difference, int SaleCount);

/// <summary>A staff member's activity: sales, cancellations, refunds, recent sales and shifts.</summary>
public sealed record StaffActivity(
    int SaleCount, decimal SalesTotal, decimal DiscountTotal, int CancelCount,
    int RefundCount, decimal RefundTotal,
    List<SaleRow> RecentSales,
    List<StaffShiftRow> Shifts);

/// <summary>
/// User is plain text rather than a staff Id, so an entry does not link to a staff record by key.
/// </summary>
public sealed record AuditRow(DateTime At, string User, string Action, string Detail);
