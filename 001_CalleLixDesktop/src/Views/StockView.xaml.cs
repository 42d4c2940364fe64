/*
 * Code-behind for the stock screen that hands a product picked from `MatchList` to the view
 * model's `PickCommand`.
 */
using System.Windows.Controls;

namespace CalleLix.Desktop.Views;

public partial class StockView : UserControl
{
    public StockView() => InitializeComponent();

    /// <summary>
    /// Clearing the selection afterwards lets the same row be picked again; that clearing raises
    /// this event once more and returns early on the null item.
    /// </summary>
    private void OnPick(object sender, SelectionChangedEventArgs e)
    {
        if (MatchList.SelectedItem is not Application.ProductRow p
            || DataContext is not ViewModels.StockViewModel vm) return;
        vm.PickCommand.Execute(p);
        MatchList.SelectedItem = null;
    }
}
