/*
 * Restores business data from a backup file in two steps: the file is first opened and checked
 * through BackupUi.Center.InspectAsync with the recovery key or password, a summary is shown, and
 * only then is Restore enabled. The same window serves the signed-in admin path and the first-run
 * wizard, which differ in the permission checks and in whether the user is passed to the restore.
 * On load it lists valid backups found on removable or non-fixed drives, so one can be picked with
 * a click. The inspected path is remembered, so a restore is refused if the path changed after
 * inspection. When BackupUi.RestoreOverride is set, the restore goes through it instead of the
 * backup center, and success does not restart the program.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Orient = System.Windows.Controls.Orientation;
using Wpf = System.Windows;
using CalleLix.Application;

namespace CalleLix.Desktop.Views;

/// <summary>Yedekten geri yükleme: idari pencere (Yönetim) ve ilk kurulum sihirbazı ortak kullanır.</summary>
public sealed class RestoreWindow : Window
{
    /// <summary>
    /// Null in wizard mode. In admin mode, only a user whose Role is Owner passes the check in
    /// InspectAsync.
    /// </summary>
    private readonly SessionUser? _user;
    private readonly bool _wizard;
    private readonly TextBox _file = new(), _key = new();
    private readonly PasswordBox _pass = new();
    /// <summary>
    /// Shown only when inspection finds existing data from a different-looking business. Its
    /// checked state is passed to the restore as the consent flag for that case.
    /// </summary>
    private readonly CheckBox _other = new()
    {
        Content = "Bu yedek başka bir işletmeye ait olabilir; yine de geri yüklemek istiyorum",
        Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0),
    };
    private readonly StackPanel _found = new();
    private readonly TextBlock _summary = Ui.Text("", 13.5), _status = Ui.Text("", 13.5, brush: "Danger"),
        _step = Ui.Text("", 13, brush: "InkSoft");
    private readonly ProgressBar _bar = new()
        { Height = 14, Maximum = 100, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Button _inspect, _restore;
    /// <summary>
    /// Result of the last successful inspection. It is cleared at the start of each InspectAsync,
    /// so a failed inspection leaves nothing to restore.
    /// </summary>
    private BackupPreview? _pv;
    /// <summary>
    /// Captured when inspection starts. RestoreAsync compares it with the text box to catch a file
    /// that was swapped after validation.
    /// </summary>
    private string? _pvFile;
    /// <summary>
    /// True while an inspect or restore runs. The Close button ignores clicks while it is set.
    /// </summary>
    private bool _busy;

    public RestoreWindow(SessionUser? user, bool wizard)
    {
        _user = user; _wizard = wizard;
        Ui.Base(this, "Yedekten geri yükle", 800);
        AutomationProperties.SetName(_file, "Yedek dosyası");
        AutomationProperties.SetName(_key, "Kurtarma anahtarı");
        AutomationProperties.SetName(_pass, "Yedek parolası");
        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        body.Children.Add(Ui.Text(wizard
            ? "Mevcut CalleLix yedeğinden geri yükle"
            : "Yedeği geri yükle", 20, true));
        body.Children.Add(Ui.Text(wizard
            ? "Yeni bilgisayarda eski işletmenizi yedek dosyanızdan kurtarın. Eski bilgisayarın çalışması gerekmez. Lisans etkinleştirmesi ayrı bir adımdır."
            : "Geri yükleme, mevcut verilerinizin yerine yedekteki verileri koyar. Önce mevcut verinizin güvenlik yedeği alınır; hata olursa eski verileriniz geri konur.",
            13, brush: "InkSoft"));

        body.Children.Add(Ui.Text("1) Yedek dosyası", 15, true));
        ((FrameworkElement)body.Children[body.Children.Count - 1]).Margin = new Thickness(0, 12, 0, 4);
        var row = Pane.Cols(5, -1);
        _file.MinHeight = 42;
        // Any edit to the path disables Restore and forces a fresh inspection. The field is read
        // when the event fires, so assigning _restore later in the constructor is enough.
        _file.TextChanged += (_, _) => _restore.IsEnabled = false;
        Pane.At(row, 0, _file);
        var pick = Ui.Btn("Dosya seç…", "GhostBtn");
        pick.MinHeight = 42;
        pick.Click += (_, _) => Browse();
        Pane.At(row, 1, pick);
        body.Children.Add(row);
        body.Children.Add(_found);

        body.Children.Add(Pane.Field("2) Kurtarma anahtarı (yedek alırken size gösterilen anahtar)", _key, 42));
        body.Children.Add(Pane.Field("veya yedek parolası (parola belirlediyseniz)", _pass, 42));
        _inspect = Ui.Btn("Doğrula ve özeti göster", "Btn");
        _inspect.HorizontalAlignment = HorizontalAlignment.Left; _inspect.Margin = new Thickness(0, 12, 0, 0); _inspect.MinHeight = 44;
        _inspect.Click += async (_, _) => await InspectAsync();
        body.Children.Add(_inspect);
        body.Children.Add(_summary);
        _summary.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(_other);
        body.Children.Add(_bar);
        body.Children.Add(_step);
        body.Children.Add(_status);

        var buttons = new StackPanel
        {
            Orientation = Orient.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0),
        };
        var close = Ui.Btn("Kapat", "GhostBtn");
        close.Click += (_, _) => { if (!_busy) Pane.Finish(this, false); };
        _restore = Ui.Btn("Geri Yükle", "Btn");
        _restore.IsEnabled = false;
        _restore.Click += async (_, _) => await RestoreAsync();
        buttons.Children.Add(close);
        buttons.Children.Add(_restore);
        body.Children.Add(buttons);

        var sv = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 700 };
        Content = sv;
        // The drive scan runs on Loaded rather than inside the constructor.
        Loaded += (_, _) => Detect();
    }

    private void Detect()
    {
        _found.Children.Clear();
        var bc = BackupUi.Center;
        bool any = false;
        // Keeps drives that are removable or whose kind is not the fixed-disk label, so internal
        // fixed disks are skipped.
        foreach (var t in bc.Targets().Where(t => t.Removable || t.Kind != "Sabit disk"))
        {
            // Each drive is searched at its root and in the configured external subfolder. At most
            // five valid entries are taken per folder, so one drive can add up to ten buttons.
            foreach (var folder in new[] { t.Root, Path.Combine(t.Root, bc.Settings.ExternalSubDir) })
                foreach (var e in bc.ScanFolder(folder).Where(x => x.Ok).Take(5))
                {
                    any = true;
                    var b = Ui.Btn($"{t.Label}: {e.FileName}  ·  {BackupUi.Dt(e.AtUtc)}  ·  {BackupUi.Size(e.Size)}", "GhostBtn");
                    b.HorizontalContentAlignment = HorizontalAlignment.Left; b.MinHeight = 42; b.Margin = new Thickness(0, 6, 0, 0);
                    b.Padding = new Thickness(14, 0, 14, 0);
                    // Each click fills the path box with that entry's path. It does not inspect
                    // the file; the user still has to press the verify button.
                    b.Click += (_, _) => _file.Text = e.Path;
                    _found.Children.Add(b);
                }
        }
        // Shown only when no drive produced a valid entry. It points the user to manual selection.
        if (!any) _found.Children.Add(Ui.Text("USB/harici sürücülerde yedek bulunamadı; “Dosya seç…” ile elle seçin.", 12.5, brush: "InkSoft"));
    }

    private void Browse()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "CalleLix yedeği (*.kposbackup)|*.kposbackup",
            Title = "Yedek dosyasını seçin",
        };
        if (dlg.ShowDialog() == true) _file.Text = dlg.FileName;
    }

    /// <summary>
    /// Progress&lt;T&gt; created on the UI thread posts its callbacks back to that thread, so the
    /// bar and step text can be set directly. A new instance is made for each operation.
    /// </summary>
    private IProgress<BackupProgress> Prog() => new Progress<BackupProgress>(p =>
    {
        _bar.Visibility = Visibility.Visible; _bar.Value = p.Percent;
        _step.Text = $"%{p.Percent} · {p.Step}";
    });

    private void Say(string s, bool err)
    {
        _status.Text = s;
        // The same status line shows errors in the Danger brush and successes in CashGreen.
        _status.Foreground = Ui.Res<Wpf.Media.Brush>(err ? "Danger" : "CashGreen");
    }

    private async Task InspectAsync()
    {
        _pv = null; _restore.IsEnabled = false; _summary.Text = ""; _other.Visibility = Visibility.Collapsed;
        _status.Text = "";
        if (!File.Exists(_file.Text)) { Say("Yedek dosyasını seçin.", true); return; }
        _busy = true; _inspect.IsEnabled = false; _pvFile = _file.Text;
        try
        {
            // An empty password becomes null, so the center receives either a real password or
            // nothing. The key text is sent in both cases.
            var p = await BackupUi.Center.InspectAsync(_file.Text, _key.Text,
                string.IsNullOrEmpty(_pass.Password) ? null : _pass.Password, Prog(), default);
            _pv = p;
            _summary.Text = $"İşletme: {p.BusinessName}\nYedek tarihi: {BackupUi.Dt(p.CreatedUtc)}  ·  CalleLix {p.AppVersion}\n" +
                $"Geri yüklenecek: {p.Products} ürün, {p.Sales} satış, {p.Accounts} cari, {p.Users} personel, {p.Lots} lot, {p.Bundles} set bileşeni, {p.Images} görsel"
                + (p.IsDemo ? "\nBu bir DEMO verisi yedeğidir." : "")
                + (p.CompatNote == null ? "" : "\n" + p.CompatNote);
            _bar.Visibility = Visibility.Collapsed; _step.Text = "";
            // An unsupported schema stops here with Restore still disabled. The summary stays
            // visible so the user can see why.
            if (!p.SchemaSupported) { Say("Bu yedek bu CalleLix sürümünde geri yüklenemez.", true); return; }
            // The warning about existing data, and the cross-business checkbox, are shown before
            // the permission checks below. They therefore appear even when the restore will then
            // be refused.
            if (p.CurrentHasData)
            {
                _summary.Text += $"\n\nDİKKAT: Bu yedek {BackupUi.Dt(p.CreatedUtc)} tarihinde oluşturulmuştur. Geri yükleme sonrasında bu tarihten sonraki işlemler aktif veritabanında bulunmayabilir. Mevcut verinizin güvenlik yedeği önce alınır.";
                if (!p.SameBusinessAsCurrent)
                {
                    _other.Visibility = Visibility.Visible;
                    _summary.Text += "\nBu yedek, bu bilgisayardaki işletmeyle aynı görünmüyor.";
                }
            }
            // The property pattern also fails for a null user, so admin mode without a signed-in
            // Owner cannot restore.
            if (!_wizard && _user is not { Role: CalleLix.Domain.Role.Owner }) { Say("Geri yükleme yalnızca işletme sahibi/yönetici tarafından yapılabilir.", true); return; }
            // The wizard only restores onto an empty machine. Overwriting existing data has to go
            // through the admin path.
            if (_wizard && p.CurrentHasData) { Say("Bu bilgisayarda zaten işletme verisi var; geri yükleme için yönetici girişiyle Yedekleme Merkezi'ni kullanın.", true); return; }
            Say("Yedek doğrulandı. Özeti kontrol edip “Geri Yükle”ye basın.", false);
            _restore.IsEnabled = true;
        }
        catch (PosException ex) { Say(ex.Message, true); _bar.Visibility = Visibility.Collapsed; }
        finally
        {
            _busy = false; _inspect.IsEnabled = true;
        }
    }

    private async Task RestoreAsync()
    {
        // Restore is only enabled after a successful inspection, but this guard covers a null
        // preview anyway.
        if (_pv is null) return;
        if (_file.Text != _pvFile) { _restore.IsEnabled = false; Say("Seçilen dosya doğrulanmadı; önce “Doğrula ve özeti göster”e basın.", true); return; }
        // Confirmation is required when existing data will be replaced, or whenever the override
        // is active. BackupUi.RestoreNotice, if set, is awaited to add extra text to the prompt.
        if (_pv.CurrentHasData || BackupUi.RestoreOverride is not null)
        {
            var extra = BackupUi.RestoreNotice is { } rn ? "\n\n" + await rn() : "";
            if (new PromptWindow("Yönetici onayı",
                    $"Bu yedek {BackupUi.Dt(_pv.CreatedUtc)} tarihinde oluşturulmuştur. Geri yükleme işleminden sonra bu tarihten sonraki işlemler aktif veritabanında bulunmayabilir.{extra}\n\nDevam edilsin mi? (Mevcut verinizin güvenlik yedeği önce alınacak.)")
                { Owner = this }.ShowDialog() != true) return;
        }
        // Both action buttons are disabled for the length of the restore so a second run cannot
        // start.
        _busy = true; _restore.IsEnabled = false; _inspect.IsEnabled = false;
        var pass = string.IsNullOrEmpty(_pass.Password) ? null : _pass.Password;
        // The override receives neither a user nor a cancellation token. The center receives a
        // null user in wizard mode.
        var r = BackupUi.RestoreOverride is { } over
            ? await over(_file.Text, _key.Text, pass, _other.IsChecked == true, Prog())
            : await BackupUi.Center.RestoreAsync(_file.Text, _key.Text, pass,
                _wizard ? null : _user, _other.IsChecked == true, Prog(), default);
        _busy = false; _inspect.IsEnabled = true;
        // After an override success the window stays open and no restart happens. The message
        // tells the user the central service was restarted instead.
        if (r.Ok && BackupUi.RestoreOverride is not null)
        {
            Say("Geri yükleme tamamlandı ve doğrulandı. Merkez hizmeti yeniden başlatıldı; kasalar kısa süre içinde kendiliğinden yeniden bağlanır (gerekirse kasada yeniden giriş yapın).", false);
            _bar.Visibility = System.Windows.Visibility.Collapsed; _step.Text = "";
        }
        else if (r.Ok)
        {
            Say("Geri yükleme tamamlandı ve veritabanı bütünlüğü doğrulandı. Program yeniden başlatılacak. Bu bilgisayar için lisans etkinleştirmesi ayrı bir adımdır.", false);
            // The 2.5-second pause lets the success message be read before BackupUi.Restart is
            // called.
            await System.Threading.Tasks.Task.Delay(2500);
            BackupUi.Restart();
        }
        else
        {
            // Restore is re-enabled so the user can retry. RolledBack reports that the prior data
            // was put back after the failure.
            Say(r.Error ?? "Geri yükleme başarısız.", true);
            _restore.IsEnabled = true; _bar.Visibility = Visibility.Collapsed;
            if (r.RolledBack) _step.Text = "Mevcut verileriniz değişmeden geri konuldu.";
        }
    }
}
