/*
 * Runs center management as a standalone, elevated process that opens the center database file
 * directly for backup and restore. RunAsync relaunches itself with administrator rights if needed
 * and checks that callelix.db exists under the data directory. It then builds the persistence,
 * settings, backup and backup-center services on that file and shows MerkezLoginWindow. Only a
 * user who logs in and holds the Backup permission reaches BackupCenterWindow, whose restores go
 * through the static BackupUi hooks set here. Each return path shuts the application down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CalleLix.Application;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;

namespace CalleLix.Desktop.Views;

// Merkez yönetimi penceresi (`--merkez-yonetimi`): merkez veritabanı dosyası doğrudan açılır.
// Girişte kimlik bu veritabanından doğrulanır; geri yüklemede Merkez Windows hizmeti durdurulup
// yeniden başlatılır.
internal static class MerkezYonetimi
{
    /// <summary>
    /// Windows service name handed to WindowsServiceControl for the restore path; it matches the
    /// name quoted in the restart warning text.
    /// </summary>
    public const string ServiceName = "CalleLix Merkez";

    /// <summary>
    /// The value after "--data" wins. If the flag is missing or is the last argument, the
    /// ProgramData\CalleLix\Merkez default is used. For example, ["--data", "D:\\M"] gives "D:\\M".
    /// </summary>
    public static string DataDir(string[] args) =>
        args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault()
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalleLix", "Merkez");

    /// <summary>Bu bilgisayar merkez bilgisayar mı? (varsayılan veri dizininde merkez veritabanı
    /// dosyası varsa).</summary>
    public static bool IsMerkezComputer() =>
        File.Exists(Path.Combine(DataDir(Array.Empty<string>()), "callelix.db"));

    /// <summary>
    /// Under UAC, a non-elevated process of an administrator account is reported as not in the
    /// Administrators role, so this checks actual elevation.
    /// </summary>
    private static bool IsAdmin()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Yeni süreçte merkez yönetimi penceresini açar (UAC onayıyla).</summary>
    public static void Launch()
    {
        try
        {
            // The runas verb with UseShellExecute asks UAC for elevation; a declined prompt raises
            // Win32Exception, which is ignored so the caller just returns.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--merkez-yonetimi")
            { UseShellExecute = true, Verb = "runas" });
        }
        catch (Win32Exception) { /* iptal */ }
    }

    public static async Task RunAsync(string[] args)
    {
        var app = System.Windows.Application.Current;

        if (!IsAdmin())
        {
            // Geri yükleme Windows hizmetini durdurup başlatıyor; yönetici izni yoksa süreç
            // yönetici izniyle yeniden başlatılır.
            try
            {
                // Relaunches with the same arguments, quoting any that contain a space, so
                // ["--data", "D:\\My Data"] becomes --data "D:\\My Data" and the path stays one
                // argument.
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!,
                    string.Join(' ', args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)))
                { UseShellExecute = true, Verb = "runas" });
            }
            catch (Win32Exception)
            {
                MessageBox.Show("Merkez yönetimi için Windows yönetici izni gerekir.",
                    "CalleLix Merkez Yönetimi", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // This non-elevated process exits whether or not the elevated copy started.
            app.Shutdown(0);
            return;
        }

        var dir = DataDir(args);
        var db = Path.Combine(dir, "callelix.db");
        if (!File.Exists(db))
        {
            MessageBox.Show($"Bu bilgisayarda CalleLix Merkez verisi bulunamadı:\n{dir}",
                "CalleLix Merkez Yönetimi", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Exit code 1 marks the missing-database case; the other exits use 0.
            app.Shutdown(1);
            return;
        }

        // All services below share this one factory over the center database file, so login,
        // settings and backup work on the same data.
        var factory = new PosDbContextFactory(PosDbContextFactory.Options(db));
        var settings = new SettingsService(factory, license: null);
        var backup = new BackupService(factory, settings, db, Path.Combine(dir, "backups"));
        var center = new BackupCenterService(factory, settings, backup, db, dir, Path.Combine(dir, "images"))
        { PreserveDeviceRecords = true };   // geri yükleme mevcut merkezin cihaz kayıtlarını sıfırlamasın
        var svc = new WindowsServiceControl(ServiceName);

        // Giriş bu bilgisayardaki merkez veritabanıyla doğrulanır.
        var login = new MerkezLoginWindow(new AuthService(factory));
        login.ShowDialog();
        var user = login.User;
        // A null user means the login was cancelled, closed or hit the five-failure limit, so no
        // backup window opens.
        if (user is null) { app.Shutdown(0); return; }

        // Yedekleme arayüzü bu pencere için merkez servisini ve hizmeti durduran geri yüklemeyi kullanır.
        BackupUi.CenterOverride = center;
        // These hooks are static and stay set for the rest of this process, which ends once the
        // backup window closes.
        BackupUi.RestoreNotice = async () =>
        {
            var n = await MerkezMaintenance.ActiveTerminalsAsync(factory);
            // With n = 3 the text begins with a sentence naming 3 connected tills; with n = 0 only
            // the service-stop warning remains.
            return $"{(n > 0 ? $"Şu anda merkeze bağlı görünen {n} kasa var. " : "")}" +
                   $"Geri yükleme sırasında Merkez hizmeti durdurulur; bağlı kasalar bağlantıyı kaybeder ve işlem bitince kendiliğinden yeniden bağlanır. Kasalarda yarım satış bırakmamak için önce kasalarda işlemleri tamamlayın.";
        };
        BackupUi.RestoreOverride = async (file, key, pass, other, prog) =>
        {
            var o = await MerkezMaintenance.RestoreAsync(center, svc, file, key, pass, user, other, prog, CancellationToken.None);
            // A restore is reported as failed if the service was running beforehand but did not
            // come back, even when the data restore itself succeeded. The copied result keeps the
            // original error text and appends a manual-start warning.
            return o.ServiceWasRunning && !o.ServiceRestarted
                ? o.Result with { Ok = false, Error = o.Result.Error
                    + " UYARI: Merkez hizmeti yeniden başlatılamadı; Windows Hizmetler'den \"CalleLix Merkez\"i başlatın." }
                : o.Result;
        };

        var win = new BackupCenterWindow(user)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true,
            Title = "CalleLix Merkez Yönetimi — Yedekleme ve Geri Yükleme"
        };
        // Blocks until the backup center window is closed, after which the process exits with code
        // 0.
        win.ShowDialog();
        app.Shutdown(0);
        // The only await in the method body; the dialogs above run synchronously.
        await Task.CompletedTask;
    }
}

/// <summary>Merkez yönetimi için giriş penceresi: bu bilgisayardaki merkez veritabanından
/// doğrular ve yedekleme yetkisi ister.</summary>
internal sealed class MerkezLoginWindow : Window
{
    /// <summary>
    /// Counts failed attempts in this window; the limit is enforced in Fail.
    /// </summary>
    private int _tries;

    /// <summary>
    /// Set only after a successful login by a user with the Backup permission; stays null
    /// otherwise.
    /// </summary>
    public SessionUser? User { get; private set; }

    private readonly System.Windows.Controls.TextBox _u = new();
    private readonly System.Windows.Controls.PasswordBox _p = new();
    /// <summary>
    /// The error line starts empty and shows the latest failure message.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock _err = Ui.Text("", 13, true, "Danger");

    public MerkezLoginWindow(IAuthService auth)
    {
        Ui.Base(this, "Merkez Yönetimi girişi", 440);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;

        AutomationProperties.SetName(_u, "Kullanıcı adı");
        AutomationProperties.SetName(_p, "Şifre");

        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(Ui.Text("Merkez Yönetimi", 20, true));
        root.Children.Add(Ui.Text("Merkez veritabanının yedeğini almak ve geri yüklemek için merkezdeki yetkili kullanıcıyla giriş yapın. Kasiyer hesapları bu işlemi yapamaz.", 13, false, "InkSoft"));
        _u.MinHeight = 42; _p.MinHeight = 42;
        root.Children.Add(Pane.Field("Kullanıcı adı", _u, 42));
        root.Children.Add(Pane.Field("Şifre", _p, 42));
        root.Children.Add(_err);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0) };
        var cancel = Ui.Btn("Vazgeç", "GhostBtn");
        cancel.Click += (_, _) => DialogResult = false;
        var ok = Ui.Btn("Giriş", "Btn");
        ok.IsDefault = true;
        // The button stays disabled while the login call runs, so a second click or Enter cannot
        // start a parallel attempt; finally re-enables it on every outcome.
        ok.Click += async (_, _) =>
        {
            ok.IsEnabled = false;
            try
            {
                // The user name is trimmed but the password is passed exactly as typed.
                var u = await auth.LoginAsync(_u.Text.Trim(), _p.Password);
                if (u is null) { Fail("Kullanıcı adı veya şifre hatalı."); return; }
                // A valid account without the Backup permission is rejected and still counts
                // toward the attempt limit.
                if (!u.Can(Permission.Backup)) { Fail("Bu kullanıcının yedekleme yetkisi yok."); return; }
                User = u;
                // Setting DialogResult closes the modal window and lets ShowDialog in RunAsync
                // return.
                DialogResult = true;
            }
            catch (PosException ex) { Fail(ex.Message); }
            finally { ok.IsEnabled = true; }
        };
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        root.Children.Add(actions);
        Content = root;
        Loaded += (_, _) => _u.Focus();
    }

    private void Fail(string m)
    {
        _err.Text = m;
        // The password is cleared on every failure while the user name is kept.
        _p.Clear();
        // The counter increments before the check, so after four wrong attempts the fifth failure
        // closes the dialog with no user.
        if (++_tries >= 5) DialogResult = false;
    }
}
