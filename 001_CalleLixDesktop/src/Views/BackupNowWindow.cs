/*
 * A WPF dialog lets the user pick a backup destination, optionally add a password, and run an
 * encrypted backup through BackupUi.Center.CreateAsync with live progress. The constructor builds
 * the layout and defers drive listing to Loaded. Load fills _targets with one button per drive
 * plus a local-folder button, and each button calls Choose, which records the folder in _dir.
 * RunAsync requires _dir, shows progress, and reports success, failure or cancellation in _status.
 * While a run is active _cts is non-null, and that is how the cancel button tells a cancel request
 * from a close request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using CalleLix.Application;
using Microsoft.Win32;

namespace CalleLix.Desktop.Views;

/// <summary>
/// "Şimdi Yedek Al": hedef seçimi (bağlı USB/disk sürücüleri + klasör),
/// şifreli yedek, gerçek ilerleme ve sonuç.
/// </summary>
public sealed class BackupNowWindow : Window
{
    /// <summary>
    /// Passed unchanged into CreateAsync so each backup is made on behalf of the session user.
    /// </summary>
    private readonly SessionUser _user;
    private readonly StackPanel _targets = new();
    private readonly PasswordBox _pass = new();
    private readonly ProgressBar _bar = new() { Minimum = 0, Maximum = 100, Height = 14, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _step = Ui.Text(string.Empty, 13, false, "InkSoft"), _status = Ui.Text(string.Empty, 13.5, true, null), _chosen = Ui.Text("Hedef seçilmedi", 14, true, null);
    /// <summary>
    /// Destination folder. It stays null until Choose runs, and RunAsync will not start while it is
    /// null.
    /// </summary>
    private string? _dir;
    /// <summary>
    /// Set only for the duration of RunAsync and cleared in its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly Button _go, _cancel;

    public BackupNowWindow(SessionUser user)
    {
        _user = user;
        Ui.Base(this, "Şimdi Yedek Al", 760);

        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        panel.Children.Add(Ui.Text("Şimdi Yedek Al", 20, true, null));
        panel.Children.Add(Ui.Text("Yedek, tek bir şifreli dosya (.kposbackup) olarak seçtiğiniz yere kaydedilir. USB bellek, harici disk veya klasör seçebilirsiniz.", 13, false, "InkSoft"));

        panel.Children.Add(Ui.Text("Hedef", 15, true, null));
        (panel.Children[^1]! as FrameworkElement)!.Margin = new Thickness(0, 12, 0, 4);
        panel.Children.Add(_targets);
        var other = Ui.Btn("Başka klasör seç…", "GhostBtn");
        other.HorizontalAlignment = HorizontalAlignment.Left;
        other.Margin = new Thickness(0, 8, 0, 0);
        other.MinHeight = 42;
        // A browsed folder has no drive label, so its full path serves as both the stored folder
        // and the displayed text.
        other.Click += (_, _) => { var d = new OpenFolderDialog { Title = "Yedek klasörünü seçin" }; if (d.ShowDialog().GetValueOrDefault()) { Choose(d.FolderName, d.FolderName); } };
        panel.Children.Add(other);
        panel.Children.Add(_chosen);
        _chosen.Margin = new Thickness(0, 8, 0, 0);

        // Ekran okuyucu satırı da etiketlesin diye AutomationProperties.Name verilir.
        AutomationProperties.SetName(_pass, "Yedek parolası (isteğe bağlı)");
        panel.Children.Add(Pane.Field("Ek parola (isteğe bağlı: kurtarma anahtarı yerine parolayla da açılabilir)", _pass, 42));
        panel.Children.Add(Ui.Text("Kurtarma anahtarını kaybederseniz yedekleriniz AÇILAMAZ ve Quadano de açamaz; verileriniz kurtarılamayabilir. Anahtarı bilgisayarınızdan ayrı, güvenli bir yerde saklayın.", 12.5, false, "Danger"));
        (panel.Children[^1]! as FrameworkElement)!.Margin = new Thickness(0, 10, 0, 0);

        panel.Children.Add(_bar);
        panel.Children.Add(_step);
        panel.Children.Add(_status);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        _cancel = Ui.Btn("Kapat", "GhostBtn");
        // During a run this requests cancellation and leaves the window open; with no run active
        // it closes the window.
        _cancel.Click += (_, _) => { if (_cts is not null) { _cts.Cancel(); } else { Pane.Finish(this, false); } };
        _go = Ui.Btn("Yedeği Başlat", "Btn");
        _go.Click += async (_, _) => await RunAsync();
        row.Children.Add(_cancel);
        row.Children.Add(_go);
        panel.Children.Add(row);

        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 700 };
        Content = scroll;
        // Drives are enumerated once the window has loaded rather than in the constructor.
        Loaded += (_, _) => Load();
    }

    private void Choose(string dir, string label)
    {
        _dir = dir;
        _chosen.Text = "Seçilen hedef: " + label;
    }

    /// <summary>Bağlı sürücüler: USB/harici önce, ardından sabit diskler.</summary>
    private void Load()
    {
        // Clearing first means a repeated Load replaces the buttons instead of appending
        // duplicates.
        _targets.Children.Clear();
        var center = BackupUi.Center;
        var targets = center.Targets();
        // The second filter is the exact negation of the first, so every drive appears once.
        // Removable or non-fixed drives come first. For example, a USB stick and a fixed C: drive
        // are listed as USB, then C:.
        var drives = targets.Where(t => t.Removable || t.Kind != "Sabit disk")
            .Concat(targets.Where(t => !t.Removable && t.Kind == "Sabit disk")).ToList();
        if (drives.Count == 0)
        {
            _targets.Children.Add(Ui.Text("Bağlı sürücü bulunamadı. USB belleği takıp bu pencereyi yeniden açın veya aşağıdan klasör seçin.", 13, false, "InkSoft"));
        }

        foreach (var t in drives)
        {
            // The backup goes into the configured subfolder under the drive root, not into the
            // root itself. The path is fixed when the button is built, so settings changed later
            // are not picked up until Load runs again.
            var sub = System.IO.Path.Combine(t.Root, center.Settings.ExternalSubDir);
            var kind = t.Removable ? "USB / harici" : t.Kind;
            var b = Ui.Btn($"{t.Label}  ·  {kind}  ·  boş {BackupUi.Size(t.FreeBytes)} / {BackupUi.Size(t.TotalBytes)}", "GhostBtn");
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.Margin = new Thickness(0, 6, 0, 0);
            b.MinHeight = 46;
            b.Padding = new Thickness(14, 0, 14, 0);
            System.Windows.Automation.AutomationProperties.SetName(b, "Hedef " + t.Label);
            // The lambda captures the per-iteration t and sub, so each button selects its own
            // drive.
            b.Click += (_, _) => Choose(sub, t.Label + " → " + center.Settings.ExternalSubDir);
            _targets.Children.Add(b);
        }

        // A blank or whitespace-only setting falls back to the default local folder.
        var local = string.IsNullOrWhiteSpace(center.Settings.LocalDir) ? center.DefaultLocalDir : center.Settings.LocalDir;
        var bt = Ui.Btn("Bu bilgisayar (yerel klasör — disk arızasına karşı yeterli değildir)", "GhostBtn");
        bt.HorizontalContentAlignment = HorizontalAlignment.Left;
        bt.Margin = new Thickness(0, 6, 0, 0);
        bt.MinHeight = 46;
        bt.Padding = new Thickness(14, 0, 14, 0);
        bt.Click += (_, _) => Choose(local, "Bu bilgisayar");
        _targets.Children.Add(bt);
    }

    private async System.Threading.Tasks.Task RunAsync()
    {
        if (_dir is null)
        {
            _status.Text = "Önce bir hedef seçin.";
            _status.Foreground = Ui.Res<System.Windows.Media.Brush>("Danger");
            return;
        }

        // Disabling the start button prevents a second concurrent run. The finally block
        // re-enables it.
        _go.IsEnabled = false;
        _cancel.Content = "İptal";
        _bar.Visibility = Visibility.Visible;
        _bar.Value = 0;
        _status.Text = string.Empty;
        _cts = new CancellationTokenSource();
        // Progress<T> is created on the UI thread, so its callback updates the bar and step text
        // on that thread.
        var progress = new Progress<BackupProgress>(p =>
        {
            _bar.Value = p.Percent;
            _step.Text = $"%{p.Percent} · {p.Step}";
        });
        try
        {
            // An empty password box is passed as null, which means no extra password.
            var entry = await BackupUi.Center.CreateAsync(_dir, "elle", string.IsNullOrEmpty(_pass.Password) ? null : _pass.Password, progress, _cts.Token, _user);
            _status.Text = $"Yedek tamamlandı ve doğrulandı: {entry.FileName} ({BackupUi.Size(entry.Size)}).";
            _status.Foreground = Ui.Res<System.Windows.Media.Brush>("CashGreen");
            _step.Text = string.Empty;
            // A successful backup still carries a reminder while the recovery key has not been
            // confirmed.
            if (!BackupUi.Center.Settings.RecoveryKeyConfirmed)
            {
                _status.Text += " Kurtarma anahtarınızı henüz kaydetmediniz: Merkezden “Kurtarma Anahtarı”nı açıp kaydedin.";
            }
        }
        catch (PosException ex)
        {
            _status.Text = "Yedek alınamadı: " + ex.Message + " Mevcut yedekleriniz etkilenmedi.";
            _status.Foreground = Ui.Res<System.Windows.Media.Brush>("Danger");
            // The bar is hidden on failure and on cancel. After success it stays visible at its
            // last reported value.
            _bar.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Yedekleme iptal edildi; yarım dosya silindi.";
            _status.Foreground = Ui.Res<System.Windows.Media.Brush>("Danger");
            _bar.Visibility = Visibility.Collapsed;
        }
        finally
        {
            // Clearing _cts turns the cancel button back into a close button for the next click.
            _cts = null;
            _go.IsEnabled = true;
            _cancel.Content = "Kapat";
        }
    }
}
