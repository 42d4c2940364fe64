/*
 * Code-behind for the cash view that only loads its XAML layout.
 */
using System.Windows.Controls;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

public partial class CashView : UserControl
{
    public CashView() => InitializeComponent();
}
