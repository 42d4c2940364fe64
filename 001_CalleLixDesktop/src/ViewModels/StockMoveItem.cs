/*
 * Wraps one stock movement row for display, passing its fields through and adding signed quantity
 * text, a type label and in/out flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Ligne d'historique de mouvement de stock.</summary>
public sealed class StockMoveItem
{
    public StockMoveItem(StockMoveRow row) { Row = row; }
    public StockMoveRow Row { get; }
    public DateTime At => Row.At;
    public string Product => Row.Product;
    public decimal Quantity => Row.Quantity;
    /// <summary>
    /// Positive quantities get a "+" while negatives keep their own sign, so 3 gives "+3", -2 gives
    /// "-2" and 0 gives "0".
    /// </summary>
    public string QtyText => (Row.Quantity > 0 ? "+" : "") + Row.Quantity.ToString("0.###", Fmt.Tr);
    /// <summary>
    /// A zero quantity leaves both IsIn and IsOut false.
    /// </summary>
    public bool IsIn => Row.Quantity > 0;
    public bool IsOut => Row.Quantity < 0;
    public string TypeText => StockViewModel.TypeLabel(Row.Type);
    /// <summary>
    /// Null values show as empty text.
    /// </summary>
    public string Reason => Row.Reason ?? "";
    public string User => Row.User ?? "";
}
