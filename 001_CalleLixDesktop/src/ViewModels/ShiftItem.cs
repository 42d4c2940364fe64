/*
 * Adapts a shift summary into display properties: times become local date text, money becomes
 * two-decimal text, and missing close, count or difference values become "AÇIK" or empty strings.
 */
using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

public sealed record CashLine(string Label, string Value, bool Strong = false, bool Negative = false, bool Separator = false);

public sealed class ShiftItem
{
    public ShiftItem(ShiftSummary s) { Summary = s; }
    public ShiftSummary Summary { get; }
    public string Cashier => Summary.Cashier;
    public string Opened => FmtTr(Summary.OpenedAt);
    public string Closed => Summary.ClosedAt is { } c ? FmtTr(c) : "AÇIK";
    public bool IsOpen => Summary.IsOpen;
    public string Expected => Summary.ExpectedCash.ToString("N2", Fmt.Tr);
    public string Counted => Summary.CountedCash is { } c ? c.ToString("N2", Fmt.Tr) : "";
    public string Difference => Summary.Difference is { } d ? d.ToString("N2", Fmt.Tr) : "";
    /// <summary>
    /// A null difference (not yet counted) and an exact zero both count as no difference.
    /// </summary>
    public bool HasDifference => Summary.Difference is { } d && d != 0;
    public string Sales => Summary.TotalSales.ToString("N2", Fmt.Tr);

    /// <summary>
    /// The stored time is marked UTC whatever its Kind, so ToLocalTime always shifts it to the
    /// machine's zone.
    /// </summary>
    private static string FmtTr(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm", Fmt.Tr);
}
