/*
 * Code-behind for the accounts user control; its constructor only loads the XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using CalleLix.Desktop.Services;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

public partial class AccountsView : UserControl
{
    public AccountsView() => InitializeComponent();
}
