/*
 * Code-behind for the devices screen. Text input is passed to DevicesViewModel.ScanKey. A summary
 * of label printer profiles is shown and refreshed on load and after the label printer window
 * closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

public partial class DevicesView : UserControl
{
    public DevicesView()
    {
        InitializeComponent();
        Loaded += (_, _) => RefreshLabelSummary();
    }

    /// <summary>
    /// The typed character itself is ignored. Nothing happens when the DataContext is not a
    /// DevicesViewModel.
    /// </summary>
    private void OnScanChar(object sender, TextCompositionEventArgs e)
    {
        (DataContext as DevicesViewModel)?.ScanKey();
    }

    private void RefreshLabelSummary()
    {
        var profs = LabelPrinting.Profiles();
        // The default profile gets a star and the others a bullet. The "son test" line is added
        // only when LastTest is not empty.
        LabelPrinterSummary.Text = profs.Count == 0 ? "Tanımlı etiket yazıcısı yok."
            : string.Join("\n", profs.Select(p => (p.IsDefault ? "★ " : "• ") + p.Name + " — " + p.Describe()
                + (string.IsNullOrEmpty(p.LastTest) ? "" : "\n   son test: " + p.LastTest)));
    }

    private void OpenLabelPrinters(object sender, RoutedEventArgs e)
    {
        // GetRequiredService throws if either service is not registered. ShowDialog blocks, so the
        // refresh below runs after the window closes.
        var win = new LabelPrintersWindow(App.Services.GetRequiredService<IPrinterTransport>(),
            App.Services.GetRequiredService<ILicenseGate>())
        { Owner = Window.GetWindow(this) };
        win.ShowDialog();
        RefreshLabelSummary();
    }
}
