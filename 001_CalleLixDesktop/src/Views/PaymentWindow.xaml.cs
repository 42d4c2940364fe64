/*
 * Hosts the payment dialog for a PaymentViewModel. The view model's CloseRequested event sets
 * DialogResult and closes the window, and OnKey maps keys to the view model's commands.
 */
using System.Windows;
using System.Windows.Input;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

public partial class PaymentWindow : Window
{
    private readonly PaymentViewModel _vm;

    public PaymentWindow(PaymentViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        // The ok flag becomes the value ShowDialog returns to the caller.
        vm.CloseRequested += ok => DialogResult = ok;
        Loaded += (_, _) => AmountBox.Focus();
    }

    // F1 = Nakit, F2 = Kart; Enter girilen tutarı ekler ya da kalan sıfırsa ödemeyi tamamlar.
    private void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: _vm.CancelCommand.Execute(null); e.Handled = true; break;
            case Key.F1: _vm.SetCashCommand.Execute(null); AmountBox.Focus(); e.Handled = true; break;
            case Key.F2: _vm.SetCardCommand.Execute(null); AmountBox.Focus(); e.Handled = true; break;
            case Key.Enter:
                // For example, with 50 still due, Enter adds the typed amount; once Remaining is 0
                // or below, Enter completes the payment.
                if (_vm.Remaining > 0)
                    _vm.AddCommand.Execute(null);   // Enter: girilen tutarı ekle
                else
                    _vm.CompleteCommand.Execute(null);   // kalan bakiye sıfırsa tamamla
                e.Handled = true;
                break;
        }
    }

}
