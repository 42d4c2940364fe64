/*
 * Code-behind that passes mouse-wheel scrolling over a ListView to the outer ScrollViewer, so the
 * page scrolls instead of the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

public partial class DayEndView : UserControl
{
    public DayEndView()
    {
        InitializeComponent();
        // Bir listenin üzerindeki tekerlek hareketi dıştaki kaydırma alanına iletilir.
        PreviewMouseWheel += (s, e) =>
        {
            if (e.Handled || e.OriginalSource is not DependencyObject src) return;
            var list = FindParent<ListView>(src);
            if (list == null) return;
            // Marking the event handled stops the list's own scrolling. The same delta is then
            // raised on the nearest ScrollViewer above the list.
            e.Handled = true;
            var host = FindParent<ScrollViewer>(list);
            host?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            { RoutedEvent = UIElement.MouseWheelEvent, Source = list });
        };
    }

    /// <summary>
    /// Starts above d, because d itself is skipped even if it is a T. It uses the visual parent for
    /// Visual or Visual3D nodes and the logical parent for other elements such as text runs.
    /// </summary>
    private static T? FindParent<T>(DependencyObject d) where T : DependencyObject
    {
        var p = d;
        while (p != null && (p is not T || p == d))
            p = p is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(p) : LogicalTreeHelper.GetParent(p);
        return p as T;
    }
}
