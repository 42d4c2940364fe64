/*
 * Pairs an account with its opening balance, statement rows and closing balance.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public sealed record AccountStatement(Account Account, decimal OpeningBalance, List<StatementRow> Rows, decimal ClosingBalance);
