using System;
using System.Collections.Generic;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Eingabe von Zahlungseingang/-ausgang (Kasse ODER Bank).</summary>
public sealed record FinanceInput(
    FinanceKind Kind,
    Guid AccountId,
    FinanceChannel Channel,
    decimal Amount,
    DateTime? Date,
    string? Description,
    IReadOnlyList<AllocationInput> Allocations,
    Guid? BankAccountId,
    Guid ClientRequestId);
