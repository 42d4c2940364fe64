/*
 * Code-behind that only loads the view's XAML markup.
 */
using System.Windows.Controls;

namespace CalleLix.Desktop.Views;

public partial class ServiceDeskView : UserControl
{
    public ServiceDeskView()
    {
        InitializeComponent();
    }
}
