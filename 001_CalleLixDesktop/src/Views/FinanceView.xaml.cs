/*
 * Code-behind for the finance view; its constructor only loads the XAML-defined layout.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

public partial class FinanceView : UserControl
{
    public FinanceView() => InitializeComponent();
}
