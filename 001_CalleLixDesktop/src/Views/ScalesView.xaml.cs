using System.Windows.Controls;

namespace CalleLix.Desktop.Views;

/// <summary>Sekme kapanınca (Unloaded) canlı okuma döngüsünü durdurur.</summary>
public partial class ScalesView : UserControl
{
    public ScalesView()
    {
        InitializeComponent();
        // If DataContext is not a ScalesViewModel, nothing is stopped.
        Unloaded += (_, _) => (DataContext as ViewModels.ScalesViewModel)?.StopLive();
    }
}
