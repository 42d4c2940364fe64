/*
 * Code-behind for the trade view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace CalleLix.Desktop.Views;

public partial class TradeView : UserControl
{
    public TradeView() => InitializeComponent();
}
