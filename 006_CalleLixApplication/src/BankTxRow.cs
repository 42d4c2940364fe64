namespace CalleLix.Application;

using CalleLix.Domain;

/// <summary>Register row view-model.</summary>
public sealed record BankTxRow(Guid Id, DateTime Date, BankTxType Type, string Description,
    decimal In, decimal Out, decimal Balance, string Account);
