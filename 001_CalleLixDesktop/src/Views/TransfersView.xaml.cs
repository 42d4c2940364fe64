/*
 * Code-behind for the transfers view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace CalleLix.Desktop.Views;

public partial class TransfersView : UserControl
{
    public TransfersView() => InitializeComponent();
}
