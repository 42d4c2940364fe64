/*
 * Shows the backup center: a reminder, a local-disk warning, six job buttons in a three-column
 * grid, a status line with a progress bar, and a table of recent backups. Each job either opens
 * another modal window and then calls Refresh, or works in place and reports through Say. All data
 * comes from the shared BackupUi.Center. Refresh rereads it on Loaded and after each job window
 * closes, so changes made by child windows appear at once. Jobs that need a signed-in user stop
 * early through NeedUser.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CalleLix.Application;
using Microsoft.Win32;

namespace CalleLix.Desktop.Views;

/// <summary>
/// Yedekleme ve Geri Yükleme Merkezi: son yedeklerin geçmişi, hatırlatma ve altı iş
/// (yedek al, geri yükle, otomatik yedek ayarları, bütünlük denetimi, klasörü aç, kurtarma anahtarı).
/// </summary>
public sealed class BackupCenterWindow : Window
{
    /// <summary>
    /// This may be null. Dialogs that need a user get it with a null-forgiving operator, but only
    /// after NeedUser has passed.
    /// </summary>
    private readonly SessionUser? _user;
    private readonly StackPanel _history = new();
    private readonly TextBlock _reminder = Ui.Text("", 13, false, "Amber"),
        _local = Ui.Text(BackupUi.LocalWarning, 12.5, false, "Amber"),
        _status = Ui.Text("", 13.5, true);
    private readonly ProgressBar _bar = new() { Minimum = 0, Maximum = 100, Height = 10, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
    /// <summary>
    /// Kept so the button can be disabled while a check runs, which blocks a second check from
    /// starting.
    /// </summary>
    private readonly Button _verify;

    /// <summary>
    /// A null user can still look at the history; the jobs that record who did them say so instead.
    /// </summary>
    public BackupCenterWindow(SessionUser? user)
    {
        _user = user;
        Ui.Base(this, "Yedekleme ve Geri Yükleme Merkezi", 820);

        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(Ui.Text("Yedekleme ve Geri Yükleme Merkezi", 20, true));
        root.Children.Add(Ui.Text("Yedekler şifreli tek dosya (.kposbackup) olarak alınır; kurtarma anahtarı veya yedek parolası olmadan açılamaz.", 13, false, "InkSoft"));
        _reminder.Margin = new Thickness(0, 10, 0, 0);
        root.Children.Add(_reminder);
        _local.Margin = new Thickness(0, 6, 0, 0);
        root.Children.Add(_local);

        var jobs = new UniformGrid { Columns = 3, Margin = new Thickness(0, 14, 0, 0) };
        Job(jobs, "Şimdi Yedek Al", "Btn", () =>
        {
            if (NeedUser()) return;
            new BackupNowWindow(_user!) { Owner = this }.ShowDialog();
            Refresh();
        });
        Job(jobs, "Yedeği Geri Yükle", "GhostBtn", () =>
        {
            // Restore is the only window opened without the user check, and it receives the user
            // even when that is null.
            new RestoreWindow(_user, false) { Owner = this }.ShowDialog();
            Refresh();
        });
        Job(jobs, "Otomatik Yedekleme Ayarları", "GhostBtn", () =>
        {
            if (NeedUser()) return;
            new BackupSettingsWindow(_user!) { Owner = this }.ShowDialog();
            Refresh();
        });
        // The async lambda is passed as an Action, so the click handler returns at the first await
        // while the check continues.
        _verify = Job(jobs, "Yedek Bütünlüğünü Kontrol Et", "GhostBtn", async () => await VerifyAsync());
        Job(jobs, "Yedek Klasörünü Aç", "GhostBtn", OpenFolder);
        Job(jobs, "Kurtarma Anahtarı", "GhostBtn", () =>
        {
            if (NeedUser()) return;
            new RecoveryKeyWindow(_user!) { Owner = this }.ShowDialog();
            Refresh();
        });
        root.Children.Add(jobs);
        root.Children.Add(_bar);
        _status.Margin = new Thickness(0, 8, 0, 0);
        root.Children.Add(_status);

        root.Children.Add(Ui.Text("Son yedekler", 15, true));
        ((FrameworkElement)root.Children[^1]).Margin = new Thickness(0, 14, 0, 4);
        root.Children.Add(new ScrollViewer { Content = _history, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 280 });

        var close = Ui.Btn("Kapat", "GhostBtn");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 14, 0, 0);
        close.Click += (_, _) => Close();
        root.Children.Add(close);

        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 720 };
        // The center is first read on Loaded rather than in the constructor.
        Loaded += (_, _) => Refresh();
    }

    /// <summary>
    /// Returns the button so a caller can keep a reference to it, as the verify job does.
    /// </summary>
    private Button Job(Panel host, string text, string style, Action run)
    {
        var b = Ui.Btn(text, style);
        b.Margin = new Thickness(0, 0, 8, 8);
        b.MinHeight = 48;
        AutomationProperties.SetName(b, text);
        b.Click += (_, _) => run();
        host.Children.Add(b);
        return b;
    }

    /// <summary>
    /// Returns true and puts an error in the status line when no user is present; callers stop on
    /// true.
    /// </summary>
    private bool NeedUser()
    {
        if (_user is not null) return false;
        Say("Bu işlem için oturum açmış bir kullanıcı gerekir.", true);
        return true;
    }

    private void Say(string s, bool err)
    {
        _status.Text = s;
        _status.Foreground = Ui.Res<Brush>(err ? "Danger" : "CashGreen");
    }

    /// <summary>Geçmiş, hatırlatma ve yerel yedek uyarısını merkezden yeniden okur.</summary>
    private void Refresh()
    {
        var center = BackupUi.Center;
        var reminder = center.Reminder();
        _reminder.Text = reminder.Show ? reminder.Text ?? "" : "";
        _reminder.Visibility = reminder.Show ? Visibility.Visible : Visibility.Collapsed;

        var history = center.History();
        // The local-disk warning stays until the newest good backup is on an external drive.
        var lastOk = history.FirstOrDefault(h => h.Ok);
        // Only the first successful entry is checked. With none, lastOk is null and the warning
        // shows; a local first success keeps it visible even if a later-listed entry went
        // external.
        _local.Visibility = lastOk is { External: true } ? Visibility.Collapsed : Visibility.Visible;

        _history.Children.Clear();
        // An empty history shows a hint instead of the table and returns before the header is
        // built.
        if (history.Count == 0)
        {
            _history.Children.Add(Ui.Text("Henüz yedek alınmadı. “Şimdi Yedek Al” ile ilk yedeği alın.", 13.5, false, "InkSoft"));
            return;
        }
        var head = Pane.Cols(1.4, 1, 2, 0.8, 1.6);
        Pane.At(head, 0, Pane.Cell("Tarih", 12.5, true, "InkSoft"));
        Pane.At(head, 1, Pane.Cell("Tür", 12.5, true, "InkSoft"));
        Pane.At(head, 2, Pane.Cell("Hedef", 12.5, true, "InkSoft"));
        Pane.At(head, 3, Pane.Cell("Boyut", 12.5, true, "InkSoft"));
        Pane.At(head, 4, Pane.Cell("Durum", 12.5, true, "InkSoft"));
        _history.Children.Add(Pane.RowBorder(head, true, "SurfaceAlt"));
        // Only the first 30 entries are drawn; the rest stay in the history but are not shown.
        foreach (var h in history.Take(30))
        {
            var row = Pane.Cols(1.4, 1, 2, 0.8, 1.6);
            Pane.At(row, 0, Pane.Cell(BackupUi.Dt(h.AtUtc), 13));
            Pane.At(row, 1, Pane.Cell(h.Kind, 13));
            // Uses TargetLabel, or the file name when the label is empty, with a prefix for
            // external drives; the full path goes in the tooltip.
            var target = Pane.Cell((h.External ? "USB / harici · " : "") + (h.TargetLabel.Length > 0 ? h.TargetLabel : h.FileName), 13);
            target.ToolTip = h.Path;
            Pane.At(row, 2, target);
            Pane.At(row, 3, Pane.Cell(BackupUi.Size(h.Size), 13));
            // Failure takes priority: a failed entry shows its error, and a good one is green when
            // verified and amber when not.
            var state = !h.Ok ? Pane.Cell("Başarısız: " + h.Error, 13, false, "Danger")
                : h.Verified ? Pane.Cell("Doğrulandı", 13, false, "CashGreen")
                : Pane.Cell("Alındı (doğrulanmadı)", 13, false, "Amber");
            state.ToolTip = h.Error;
            Pane.At(row, 4, state);
            _history.Children.Add(Pane.RowBorder(row));
        }
    }

    /// <summary>
    /// Checks the newest backup file that still exists; without one, the user picks a file.
    /// </summary>
    private async Task VerifyAsync()
    {
        // Picks the first successful entry whose file is still on disk. With none, the user picks
        // a file, and cancelling ends here with no change to the status line.
        var file = BackupUi.Center.History().FirstOrDefault(h => h.Ok && File.Exists(h.Path))?.Path;
        if (file is null)
        {
            var d = new OpenFileDialog { Title = "Denetlenecek yedek dosyası", Filter = "CalleLix yedeği (*.kposbackup)|*.kposbackup|Tüm dosyalar (*.*)|*.*" };
            if (d.ShowDialog(this) != true) return;
            file = d.FileName;
        }
        // The button, bar and status are set before the await; finally hides the bar and
        // re-enables the button whether the check succeeds, fails or throws.
        _verify.IsEnabled = false;
        _bar.Value = 0;
        _bar.Visibility = Visibility.Visible;
        _status.Text = "Denetleniyor: " + Path.GetFileName(file);
        _status.Foreground = Ui.Res<Brush>("InkSoft");
        // Progress created on the UI thread posts its reports back to that thread, so the callback
        // can set the bar directly.
        var progress = new Progress<BackupProgress>(p => _bar.Value = p.Percent);
        try
        {
            // With no key or passphrase, the service opens the file with this computer's own key.
            var r = await BackupUi.Center.VerifyAsync(file, null, null, progress, CancellationToken.None);
            if (r.Ok)
                Say($"Yedek sağlam: {Path.GetFileName(file)} açıldı ve doğrulandı ({r.BusinessName} · {BackupUi.Dt(r.AtUtc)} · {r.Products} ürün, {r.Sales} satış).", false);
            else
                Say($"Yedek doğrulanamadı: {r.Error}", true);
        }
        finally
        {
            _bar.Visibility = Visibility.Collapsed;
            _verify.IsEnabled = true;
        }
    }

    private void OpenFolder()
    {
        var center = BackupUi.Center;
        // A blank configured folder falls back to the default directory.
        var dir = string.IsNullOrWhiteSpace(center.Settings.LocalDir) ? center.DefaultLocalDir : center.Settings.LocalDir;
        try
        {
            // The folder is created first so Explorer can open it even before any backup exists;
            // the path is quoted in case it has spaces.
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Only IO, access and process-start failures are caught and shown; other exceptions
            // propagate.
            Say("Klasör açılamadı: " + ex.Message, true);
        }
    }
}
