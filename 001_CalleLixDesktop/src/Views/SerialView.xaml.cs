/*
 * Code-behind for the serial stock view: picking a unit row runs the view model's ShowUnitCommand,
 * then clears the selection.
 */
using System.Windows.Controls;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

public partial class SerialView : UserControl
{
    public SerialView()
    {
        InitializeComponent();
        // Bu sekme her görünür olduğunda barkod alanı odakta — okuyucu sekmeyi seçtikten sonra da çalışır
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => Q.Focus());
        };
    }

    private void OnUnitPicked(object sender, SelectionChangedEventArgs e)
    {
        if (UnitList.SelectedItem is not SerialStockItem row || DataContext is not SerialViewModel vm) return;
        vm.ShowUnitCommand.Execute(row);
        // Clearing the selection lets the same row be picked again and fire the handler again.
        UnitList.SelectedItem = null;
    }
}
