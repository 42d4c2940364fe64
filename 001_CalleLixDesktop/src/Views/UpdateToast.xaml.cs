/*
 * Shows a small borderless, topmost notice in the bottom-right corner announcing an update offer.
 * Each of its three buttons stores a fixed string in `Choice` and closes the window, so the caller
 * reads `Choice` after closing. If the window closes some other way, `Choice` stays empty.
 * `ShowActivated` is false, so the toast appears without taking focus from the current work.
 */
using System.Windows;
using System.Windows.Controls;
using CalleLix.Infrastructure.Licensing;

namespace CalleLix.Desktop.Views;

/// Sağ-alt küçük pencere: güncelleme duyurusu + seçenek düğmeleri. Karar
/// `Choice`'a yazılır: "notes" | "install" | "later".
public sealed class UpdateToast : Window
{
    /// <summary>
    /// Empty until a button is pressed; otherwise one of "notes", "install" or "later".
    /// </summary>
    public string Choice { get; private set; } = "";

    public UpdateToast(UpdateOffer o)
    {
        Title = "Güncelleme"; Width = 400; SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; ShowActivated = false; Topmost = true;
        Background = Ui.Res<System.Windows.Media.Brush>("Paper");
        BorderBrush = Ui.Res<System.Windows.Media.Brush>("Line"); BorderThickness = new Thickness(1);
        FontFamily = Ui.Res<System.Windows.Media.FontFamily>("UiFont");

        var panel = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };
        panel.Children.Add(Ui.Text("CalleLix için yeni bir güncelleme mevcut.", 15, true));
        // Only the channel value "kararli" gets no suffix; any other channel adds " (test)" after
        // the version.
        var info = Ui.Text("Sürüm " + o.Version + (o.Channel == "kararli" ? "" : " (test)"),
            13, brush: "InkSoft");
        info.Margin = new Thickness(0, 4, 0, 10);
        panel.Children.Add(info);

        var buttons = new WrapPanel();
        // Builds a button that records code `c` in `Choice` and closes the toast.
        Button B(string t, string c, string style)
        {
            var b = Ui.Btn(t, style); b.Margin = new Thickness(0, 0, 8, 0); b.MinWidth = 0;
            b.Padding = new Thickness(12, 0, 12, 0);
            b.Click += (_, _) => { Choice = c; Close(); };
            return b;
        }
        buttons.Children.Add(B("Yenilikleri Gör", "notes", "GhostBtn"));
        buttons.Children.Add(B("İndir ve Yükle", "install", "Btn"));
        buttons.Children.Add(B("Daha Sonra", "later", "GhostBtn"));
        panel.Children.Add(buttons);
        Content = panel;

        // Sağ-alt köşe.
        Loaded += (_, _) =>
        {
            // `WorkArea` leaves out the taskbar; with a right edge of 1920 and a width of 400 the
            // toast sits at Left 1504, 16 pixels from the edge.
            var wa = System.Windows.SystemParameters.WorkArea;
            Left = wa.Right - ActualWidth - 16;
            Top = wa.Bottom - ActualHeight - 16;
        };
    }
}
