/*
 * Code-behind that only loads the view's XAML markup.
 */
using System.Windows.Controls;

namespace CalleLix.Desktop.Views;

public partial class SalesView : UserControl
{
    public SalesView()
    {
        InitializeComponent();
    }
}
