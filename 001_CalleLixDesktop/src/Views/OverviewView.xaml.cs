/*
 * Refreshes the overview's view model once a minute while the control is loaded and visible. The
 * timer starts on Loaded and stops on Unloaded, so a removed view issues no refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

public partial class OverviewView : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };

    public OverviewView()
    {
        InitializeComponent();
        _timer.Tick += (_, _) =>       // ana sayfa açıkken otomatik tazele (ağır sorgular yalnız burada)
        {
            if (IsVisible && DataContext is OverviewViewModel vm) vm.RefreshCommand.Execute(null);
        };
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }
}
