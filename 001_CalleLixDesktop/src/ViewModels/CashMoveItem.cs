/*
 * Wraps a cash movement row as read-only display text for the view, signing the amount and
 * flagging negatives for styling.
 */
using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

public sealed class CashMoveItem
{
    public CashMoveItem(CashMoveRow r) { Row = r; }
    private readonly CashMoveRow Row;
    public DateTime At => Row.At;
    public string Type => Infrastructure.Services.ShiftManagementService.TypeText(Row.Type);
    public string Description => Row.Description;
    /// <summary>
    /// Zero gets no sign; negative amounts already carry their minus from ToString.
    /// </summary>
    public string Amount => (Row.Amount > 0 ? "+" : "") + Row.Amount.ToString("N2", Fmt.Tr);
    public bool Negative => Row.Amount < 0;
    public string User => Row.User ?? "";
}
