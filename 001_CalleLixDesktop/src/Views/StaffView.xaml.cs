/*
 * Copies PasswordBox contents into StaffViewModel on every change, because PasswordBox.Password
 * cannot be data-bound. When the model raises SecretsCleared, both boxes are emptied.
 */
using System.Windows.Controls;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

public partial class StaffView : UserControl
{
    private StaffViewModel? _vm;

    public StaffView()
    {
        InitializeComponent();
        // DataContext is set after construction, so track secret clearing through
        // explicit attach/detach rather than a constructor-time single subscribe.
        DataContextChanged += (_, _) =>
        {
            // Detach from the previous model first, so a replaced model no longer clears these
            // boxes.
            if (_vm is not null) _vm.SecretsCleared -= Clear;
            _vm = DataContext as StaffViewModel;
            if (_vm is not null) _vm.SecretsCleared += Clear;
        };
    }

    private void Clear()
    {
        Pw.Clear();
        Pin.Clear();
    }

    private void OnPw(object s, System.Windows.RoutedEventArgs e)
    {
        if (_vm is not null) _vm.NewPassword = Pw.Password;
    }

    private void OnPin(object s, System.Windows.RoutedEventArgs e)
    {
        if (_vm is not null) _vm.NewPin = Pin.Password;
    }
}
