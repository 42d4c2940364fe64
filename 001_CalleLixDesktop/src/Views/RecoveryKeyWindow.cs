/*
 * Window that shows the backup recovery key and lets the user copy it, print it or save it to a
 * text file. It enables the confirm button only after the user retypes a matching key. Every
 * handler captures the key string read once at construction, and all of them share one status
 * line, so the latest action's message replaces the earlier one. Confirming records the save
 * through the backup center and then ends the dialog with a true result.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using CalleLix.Application;
using System.Linq;

namespace CalleLix.Desktop.Views;

/// <summary>Backup enrolment: show the Recovery Key once, then require the administrator to verify it
/// (paste it back) before confirming that it has been saved.</summary>
public sealed class RecoveryKeyWindow : Window
{
    public RecoveryKeyWindow(SessionUser user)
    {
        Ui.Base(this, "Kurtarma anahtarı", 720);
        var center = BackupUi.Center;
        // Read once here and captured by every handler below, so copy, print, save and
        // verification all use the same text.
        var key = center.GetOrCreateRecoveryKeyText();
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(Ui.Text("Kurtarma anahtarınız", 20, true));
        root.Children.Add(Ui.Text("Bu anahtar, yedek dosyalarınızı bilgisayarınız bozulsa bile yeni bilgisayarda açmanızı sağlar. Yazdırıp güvenli bir yerde saklayın; yedeğin bulunduğu USB'nin yanında DURMASIN.", 13, false, "InkSoft"));
        // Read-only, so the key can be selected and copied but not edited.
        var box = new TextBox { Text = key, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 15, TextWrapping = TextWrapping.Wrap, MinHeight = 90, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12) };
        AutomationProperties.SetName(box, "Kurtarma anahtarı");
        root.Children.Add(box);
        root.Children.Add(Ui.Text("Kurtarma anahtarını kaybederseniz yedekleriniz AÇILAMAZ ve Quadano de açamaz; verileriniz kurtarılamayabilir. Anahtarı bilgisayarınızdan ayrı, güvenli bir yerde saklayın.", 12.5, false, "Danger"));
        ((FrameworkElement)root.Children[^1]).Margin = new Thickness(0, 10, 0, 0);
        // Starts empty and is rewritten by the copy, save and verify handlers, with its colour set
        // per outcome.
        var status = Ui.Text("", 13.5, true);
        root.Children.Add(status);
        root.Children.Add(Ui.Text("Saklama önerileri: (1) Yazdırıp ofiste kilitli bir yerde saklayın. (2) Güvenli bir dosyaya kaydedip yedek USB'sinden FARKLI bir ortamda (ör. başka bir USB, şifre yöneticisi) tutun. Anahtarı YALNIZCA yedeğin bulunduğu USB belleğe koymayın: USB kaybolur ya da çalınırsa yedek ve anahtar birlikte başkasının eline geçer, yedeğiniz korumasız kalır. Anahtar loglara ve destek kayıtlarına yazılmaz; Quadano anahtarınızı bilmez ve ortak bir ana parola yoktur.", 12.5, false, "InkSoft"));
        ((FrameworkElement)root.Children[^1]).Margin = new Thickness(0, 10, 0, 0);

        // Re-entry verification: the key itself is required so the administrator proves they stored it.
        var verify = new TextBox { MinHeight = 40, Margin = new Thickness(0, 4, 0, 0), FontFamily = new FontFamily("Consolas") };
        AutomationProperties.SetName(verify, "Anahtarı doğrulamak için tekrar yazın");
        // Field sets the verify box's MinHeight to its 42 default, replacing the 40 given above.
        root.Children.Add(Pane.Field("Anahtarı sakladıktan sonra, sakladığınız yerden okuyup buraya yazın (sakladığınızı doğrular)", verify));

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var copy = Ui.Btn("Panoya kopyala", "GhostBtn"); copy.MinWidth = 150;
        // The status changes to the copied message, but its foreground keeps whatever colour the
        // last handler set.
        copy.Click += (_, _) => { Clipboard.SetText(key); status.Text = "Kopyalandı."; };
        var print = Ui.Btn("Yazdır", "GhostBtn");
        print.Click += (_, _) =>
        {
            var pd = new PrintDialog();
            if (pd.ShowDialog() == true)
            {
                var page = new TextBlock { Text = $"CalleLix kurtarma anahtarı\n\n{key}\n\nBu anahtarı güvenli bir yerde saklayın. Kaybolursa yedekler açılamaz.", FontSize = 16, Margin = new Thickness(60), TextWrapping = TextWrapping.Wrap, Width = 600 };
                // The TextBlock is never added to a visual tree, so it must be measured and
                // arranged here to get a size. Without this it would print at zero size, and the
                // fixed 600 width sets where the text wraps.
                page.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                page.Arrange(new Rect(page.DesiredSize));
                pd.PrintVisual(page, "CalleLix kurtarma anahtarı");
            }
        };
        var save = Ui.Btn("Dosyaya kaydet", "GhostBtn"); save.MinWidth = 150;
        save.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { FileName = "CalleLix-kurtarma-anahtari.txt", Filter = "Metin dosyası (*.txt)|*.txt", Title = "Kurtarma anahtarını kaydet (yedek USB'sinden farklı bir yere)" };
            // Cancelling returns without touching the status line.
            if (dlg.ShowDialog() != true) return;
            try
            {
                // WriteAllText overwrites any existing file of that name. Only I/O and access
                // errors are caught and shown; any other exception propagates.
                System.IO.File.WriteAllText(dlg.FileName, $"CalleLix kurtarma anahtarı\r\n\r\n{key}\r\n\r\nBu dosyayı yedek dosyalarınızın bulunduğu USB'den AYRI, güvenli bir yerde saklayın. Kaybolursa yedekler açılamaz; Quadano açamaz.\r\n");
                status.Text = $"Dosyaya kaydedildi: {dlg.FileName}"; status.Foreground = Ui.Res<Brush>("CashGreen");
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            { status.Text = $"Kaydedilemedi: {ex.Message}"; status.Foreground = Ui.Res<Brush>("Danger"); }
        };
        // Stays disabled until the verify handler finds a match.
        var ok = Ui.Btn("Kaydettim", "Btn"); ok.IsEnabled = false;

        // Compare ignoring case/whitespace/dashes so a retyped "WZVM-DT37" matches "WZVMDT37".
        static string Norm(string t) => new string(t.Where(char.IsLetterOrDigit).ToArray()).Replace('ı', 'i').Replace('İ', 'I').ToUpperInvariant();
        verify.TextChanged += (_, _) =>
        {
            var good = Norm(verify.Text) == Norm(key);
            ok.IsEnabled = good;
            // Empty input clears the message. Otherwise it reports a match or a mismatch on every
            // keystroke, and the button is re-disabled as soon as the text stops matching.
            status.Text = verify.Text.Length == 0 ? "" : good ? "Anahtar doğrulandı: sakladığınız anahtar doğru." : "Yazdığınız anahtar eşleşmiyor.";
            status.Foreground = Ui.Res<Brush>(good ? "CashGreen" : "Amber");
        };
        // Finish runs only after the confirmation call completes, so the window closes with a true
        // result only once the save is recorded.
        ok.Click += async (_, _) => { await center.ConfirmRecoveryKeySavedAsync(); this.Finish(true); };

        // The buttons are added as copy, save, print, then confirm, which differs from the order
        // they were built in.
        actions.Children.Add(copy); actions.Children.Add(save); actions.Children.Add(print); actions.Children.Add(ok);
        root.Children.Add(actions);

        // Caps the content at 700px so the scroll bar appears when the text exceeds it.
        var scroller = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 700 };
        this.Content = scroller;
    }
}
