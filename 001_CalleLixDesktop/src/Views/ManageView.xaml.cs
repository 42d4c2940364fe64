/*
 * Code-behind whose constructor only loads the manage screen's XAML layout.
 */
using System.Windows.Controls;

namespace CalleLix.Desktop.Views;

public partial class ManageView : UserControl
{
    public ManageView() => InitializeComponent();
}
