using System.Security.Cryptography;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Listelemde gösterilen hesap özeti.</summary>
public sealed record AccountRow(
    Guid Id, string Code, string Name, string? Phone, AccountType Type,
    decimal Balance, bool HasCreditLimit, decimal CreditLimit,
    bool IsActive, decimal Overdue, DateTime? LastMovementAt)
{
    /// <summary>Kullanılabilir limit (limit eksi bakiye). Limitsizse <c>null</c>.</summary>
    public decimal? AvailableCredit => HasCreditLimit ? CreditLimit - Balance : null;
}

/// <summary>Hesap oluştur/düzenle girdisi.</summary>
public sealed record AccountInput(
    string Code, string Name, AccountType Type,
    string? Phone, string? Email, string? Address, string? TaxOffice, string? TaxNo,
    bool HasCreditLimit, decimal CreditLimit, int DueDays, bool IsActive, string? Notes);

/// <summary>Ekstre satırı.</summary>
public sealed record StatementRow(
    Guid Id, DateTime At, AccountTxType Type, string? Description,
    decimal Debit, decimal Credit, decimal Balance, string? User,
    bool Reversed, bool CanReverse);
