using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Services;

namespace CalleLix.Desktop.ViewModels;

/// <summary>An account row in the master list, with its card face flags.</summary>
public sealed class AccountListItem
{
    /// <param name="r">The domain row.</param>
    public AccountListItem(AccountRow r) => Row = r;

    /// <summary>The domain row.</summary>
    public AccountRow Row { get; }

    /// <summary>The account name.</summary>
    public string Name => Row.Name;

    /// <summary>"code · phone · supplier".</summary>
    public string Sub => Row.Code
        + (Row.Phone is null ? "" : " · " + Row.Phone)
        + (Row.Type == AccountType.Supplier ? " · tedarikçi" : "");

    /// <summary>The balance, unsigned.</summary>
    public string BalanceText => Row.Balance == 0 ? "—" : Fmt.M(Math.Abs(Row.Balance));

    /// <summary>"borçlu" / "alacaklı" / "" — the word next to a colour.</summary>
    public string BalanceKind => Row.Balance > 0 ? "borçlu" : Row.Balance < 0 ? "alacaklı" : "";

    /// <summary>The customer owes.</summary>
    public bool Debtor => Row.Balance > 0;

    /// <summary>Deactivated — the card fades and says so.</summary>
    public bool Inactive => !Row.IsActive;

    /// <summary>Something is overdue — worth a dot.</summary>
    public bool HasOverdue => Row.Overdue > 0;
}

/// <summary>A statement row with its running balance and reverse control.</summary>
public sealed class StatementItem
{
    /// <param name="r">The domain row.</param>
    public StatementItem(StatementRow r) => Row = r;

    /// <summary>The domain row.</summary>
    public StatementRow Row { get; }

    /// <summary>The occurrence time.</summary>
    public DateTime At => Row.At;

    /// <summary>The entry kind in Turkish.</summary>
    public string Type => AccountService.TypeText(Row.Type);

    /// <summary>The description, with a note when the entry is reversed.</summary>
    public string Description => Row.Description + (Row.Reversed ? "  (iptal edildi)" : "");

    /// <summary>The debit cell, "" when zero.</summary>
    public string Debit => Row.Debit == 0 ? "" : Row.Debit.ToString("N2", Fmt.Tr);

    /// <summary>The credit cell, "" when zero.</summary>
    public string Credit => Row.Credit == 0 ? "" : Row.Credit.ToString("N2", Fmt.Tr);

    /// <summary>The running balance.</summary>
    public string Balance => Row.Balance.ToString("N2", Fmt.Tr);

    /// <summary>Who recorded it.</summary>
    public string User => Row.User ?? "";

    /// <summary>A manager can reverse this entry.</summary>
    public bool CanReverse => Row.CanReverse;

    /// <summary>The entry was reversed.</summary>
    public bool Reversed => Row.Reversed;
}
