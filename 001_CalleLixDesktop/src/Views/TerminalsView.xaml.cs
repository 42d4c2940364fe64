/*
 * Code-behind whose constructor only loads the terminals screen's XAML layout.
 */
using System.Windows.Controls;

namespace CalleLix.Desktop.Views;

public partial class TerminalsView : UserControl
{
    public TerminalsView() => InitializeComponent();
}
