using System;
using CalleLix.Domain;

namespace CalleLix.Application;

// ---------- Finans modülü modelleri ----------

/// <summary>Alacak/Borç (cari açık) satırı.</summary>
public sealed record OpenDocRow(
    Guid Id, string No, TradeDocKind Kind, DateTime DocDate, DateTime? DueDate,
    decimal Total, decimal Paid, decimal Open, bool Overdue);

/// <summary>Tahsilat/Ödeme/Kasa fişi satırı.</summary>
public sealed record FinanceRow(
    Guid Id, string No, FinanceKind Kind, DateTime Date, string Account,
    FinanceChannel Channel, string? Bank, decimal Amount, decimal Allocated,
    string? Description, bool Reversed);

/// <summary>Banka hesabı özeti.</summary>
public sealed record BankAccountRow(
    Guid Id, string Name, string? BankName, string? Iban, string? Currency,
    decimal Balance, bool IsActive);

/// <summary>Tahsilat/ödeme dağıtımı: hangi belgeye ne kadar.</summary>
public sealed record AllocationInput(Guid DocumentId, decimal Amount);
