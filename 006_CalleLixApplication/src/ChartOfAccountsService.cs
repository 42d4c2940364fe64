namespace CalleLix.Application;

using CalleLix.Domain;

/// <summary>A statement row: when, what, debit, credit, running balance.</summary>
public sealed record LedgerRow(DateTime At, string Type, string DocumentNo, string Description,
    DateTime? DueDate, decimal Debit, decimal Credit, decimal Balance, bool Overdue, bool Reversed);

/// <summary>Statement of one account with its opening and closing balance.</summary>
public sealed record Ledger(Account Account, decimal Opening, List<LedgerRow> Rows,
    decimal Closing, decimal OverdueTotal);
