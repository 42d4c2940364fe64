/*
 * Immutable records carrying dashboard rows: weekly bars, open shifts, low-stock items and recent
 * sales, with every value except flags and Height held as text.
 */
namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Height is the only numeric field; IsToday flags the current day's bar.
/// </summary>
public sealed record WeekBar(
    string Day, string Value, double Height, bool IsToday, string Tip);
public sealed record OpenShiftLine(
    string Cashier, string Since, string Expected, string Sales);
public sealed record LowStockLine(
    string Product, string Stock, string Critical);
public sealed record RecentSaleLine(
    string No, string Time, string Cashier, string Payment,
    string Total, bool Cancelled);
