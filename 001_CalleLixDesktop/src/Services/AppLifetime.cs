/*
 * Runs the desktop app's background life: a tray icon and menu, two dispatcher timers for backups
 * and trial notices, and the close and exit paths. Closing the main window either hides it to the
 * tray or goes through TryExitAsync, depending on the CloseBehavior setting. TryExitAsync refuses
 * to exit while ExitPolicy reports a block. Otherwise it takes a time-limited exit backup and
 * print flush, then Release tears down the timers, tray, other windows, the service provider,
 * SQLite pools and the single-instance guard before Shutdown. The shared _exiting flag stops timer
 * work and makes repeated exit calls return at once.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using CalleLix.Application;
using CalleLix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using WinForms = System.Windows.Forms;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Ürünün yaşam döngüsü — sistem tepsisi, pencere X davranışı, çalışan ödeme/satış kuralları ve
/// çıkışta otomatik yedek. Satış kuralı burada değil, <see cref="ExitPolicy"/>'de.
/// </summary>
public sealed class AppLifetime
{
    private readonly IServiceProvider _sp;
    private readonly SingleInstance _single;

    public AppLifetime(IServiceProvider sp, SingleInstance single) { _sp = sp; _single = single; }

    private System.Windows.Forms.NotifyIcon? _tray;
    private System.Windows.Forms.ToolStripMenuItem? _startupItem;
    private bool _exiting;
    private System.Windows.Threading.DispatcherTimer? _backupTimer;
    private System.Windows.Threading.DispatcherTimer? _centerTimer;
    private bool _reminded;

    public bool IsExiting => _exiting;
    /// <summary>
    /// Resolved from the container on every access rather than cached in a field.
    /// </summary>
    private MainWindow Win => _sp.GetRequiredService<MainWindow>();

    public void StartTray()
    {
        // The icon stream is read from the application's embedded resources and passed to the
        // NotifyIcon below.
        var iconStream = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/quadano.ico")).Stream;
        var menu = new WinForms.ContextMenuStrip();
        var brand = new WinForms.ToolStripMenuItem("CalleLix") { Enabled = false };
        menu.Items.Add(brand);
        // Each menu action goes through Dispatch, so it is queued onto the WPF dispatcher instead
        // of running inside the WinForms click handler.
        menu.Items.Add("CalleLix'u Aç", null, (_, _) => Dispatch(() => ShowMain()));
        menu.Items.Add("Hızlı Satış Ekranı", null, (_, _) => Dispatch(() => Navigate("sale")));
        menu.Items.Add("Ayarlar", null, (_, _) => Dispatch(() => Navigate("settings")));
        menu.Items.Add("Lisans Bilgileri", null, (_, _) => Dispatch(() =>
        {
            ShowMain();
            _sp.GetRequiredService<ViewModels.ShellViewModel>().ShowLicenseAsync();
        }));
        // The check mark reflects the registry state once, when the tray is built.
        _startupItem = new WinForms.ToolStripMenuItem("Başlangıçta Windows ile Aç")
        {
            CheckOnClick = true,
            Checked = WindowsStartup.IsEnabled,
        };
        // With CheckOnClick the item has already flipped before Click fires, so Checked is the
        // state being requested; if the registry write throws, the mark is reset to what the
        // registry actually holds.
        _startupItem.Click += (_, _) =>
        {
            try
            {
                WindowsStartup.Set(_startupItem.Checked);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Başlangıç kaydı değiştirilemedi");
                _startupItem.Checked = WindowsStartup.IsEnabled;
            }
        };
        menu.Items.Add(_startupItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        // The exit task is discarded; a blocked exit reports itself with its own message box.
        menu.Items.Add("Tamamen Kapat", null, (_, _) => Dispatch(() => _ = TryExitAsync(fromTray: true)));

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = new Icon(iconStream),
            Text = "CalleLix",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => Dispatch(() => ShowMain());
    }

    /// <summary>
    /// BeginInvoke queues the action without waiting; if Application.Current is null, the action is
    /// silently dropped.
    /// </summary>
    private static void Dispatch(Action a) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(a);

    /// <summary>Açılışta ~45 sn sonra ve ardından saatte bir otomatik yedek (arka planda, sessizce).</summary>
    public void StartAutoBackup()
    {
        // The first tick comes 45 s after start; the handler then switches the interval to one
        // hour, so every later tick is hourly.
        _backupTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        _backupTimer.Tick += async (_, _) =>
        {
            _backupTimer.Interval = TimeSpan.FromHours(1);
            await RunAutoBackupAsync();
        };
        _backupTimer.Start();
        // Yedekleme Merkezi — 90 sn sonra, ardından 5 dakikada bir: hatırlatma, deneme bildirimi ve zamanlı yedek.
        _centerTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(90) };
        // Same pattern as the backup timer: the first tick after 90 s, then every 5 minutes.
        _centerTimer.Tick += async (_, _) =>
        {
            _centerTimer.Interval = TimeSpan.FromMinutes(5);
            if (_exiting) return;
            // A till has no backup centre: its backups run on the central computer.
            var center = _sp.GetService<IBackupCenter>();
            // The reminder runs at most once per process; _reminded is set before the call, so a
            // throwing Reminder is not retried.
            if (!_reminded && center is not null)
            {
                _reminded = true;
                try
                {
                    var st = center.Reminder();
                    if (st.Show) _tray?.ShowBalloonTip(10000, "CalleLix yedekleme", st.Text ?? "", System.Windows.Forms.ToolTipIcon.Info);
                }
                catch (Exception ex) { Serilog.Log.Debug(ex, "Yedek hatırlatması gösterilemedi"); }
            }
            // Trial notices are checked on every tick, even when no backup centre is registered.
            CheckTrialNotice();
            if (center is null) return;
            try
            {
                // The due-check and backup run on the thread pool; each returned entry is logged
                // by file name and target.
                var auto = await Task.Run(() => center.RunAutoIfDueAsync("zamanlı", CancellationToken.None));
                foreach (var e in auto)
                    Serilog.Log.Information("Yedekleme Merkezi otomatik yedek: {File} ({Target})", e.FileName, e.TargetLabel);
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Yedekleme Merkezi otomatik yedek denemesi başarısız"); }
        };
        _centerTimer.Start();
    }

    /// <summary>Deneme süresi adımları için lisans başına bir kez gösterilen tepsi uyarısı.</summary>
    private void CheckTrialNotice()
    {
        try
        {
            var lic = _sp.GetService<ILicenseGate>()?.Current;
            if (lic is null || string.IsNullOrEmpty(lic.LicenseNo)) return;
            // The marker file maps each license number to the last notice threshold already shown
            // for it.
            var markerPath = Path.Combine(AppPaths.DataDir, "deneme-bildirimi.json");
            Dictionary<string, int> sent;
            try
            {
                // A corrupt or unreadable marker file counts as empty, so notices may repeat
                // rather than fail.
                sent = File.Exists(markerPath)
                    ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(markerPath)) ?? new()
                    : new();
            }
            catch { sent = new(); }
            sent.TryGetValue(lic.LicenseNo, out var last);
            // A missing entry is passed as null, meaning nothing has been sent yet. A stored
            // value, including a stored 0, is passed as that number, so the two cases stay
            // distinct.
            var notice = TrialNotice.Next(lic, DateTimeOffset.UtcNow, last == 0 && !sent.ContainsKey(lic.LicenseNo) ? null : last);
            if (notice is null) return;
            _tray?.ShowBalloonTip(12000, notice.Value.Title, notice.Value.Message, System.Windows.Forms.ToolTipIcon.Info);
            // The threshold is recorded only after the balloon is shown. The whole dictionary is
            // written back, so other licenses' entries are kept.
            sent[lic.LicenseNo] = notice.Value.Threshold;
            File.WriteAllText(markerPath, System.Text.Json.JsonSerializer.Serialize(sent));
        }
        catch (Exception ex) { Serilog.Log.Debug(ex, "Deneme süresi bildirimi"); }
    }

    /// <summary>Pencereyi ön plana getirir; gizliyse önce gösterir.</summary>
    public void ShowMain()
    {
        var win = Win;
        if (!win.IsVisible)
            win.Show();
        if (win.WindowState == System.Windows.WindowState.Minimized)
            win.WindowState = System.Windows.WindowState.Normal;
        win.Activate();
        // Setting Topmost to true and straight back to false lifts the window above other
        // applications without leaving it always on top.
        win.Topmost = true;
        win.Topmost = false;
        win.Focus();
    }

    private void Navigate(string page)
    {
        ShowMain();
        var shell = _sp.GetRequiredService<ViewModels.ShellViewModel>();
        // Without a session the window is only shown; navigation happens only once a session
        // exists.
        if (shell.Session is not null) shell.GoAsync(page);
    }

    public async Task OnWindowCloseRequestedAsync()
    {
        var cfg = await _sp.GetRequiredService<ISettingsService>().GetAsync();
        // Only the exact value "Exit" closes the program; any other value hides the window to the
        // tray.
        if (cfg.CloseBehavior == "Exit")
        {
            await TryExitAsync(false);
            return;
        }
        HideToTray(cfg);
    }

    private void HideToTray(PosSettings cfg)
    {
        // The cart count is read before hiding so the tray tooltip can show that a sale is still
        // open, e.g. "(3 kalem)" for three items.
        var cart = _sp.GetRequiredService<ViewModels.QuickSaleViewModel>().Items.Count;
        Win.Hide();
        if (_tray is null) return;
        _tray.Text = cart > 0 ? $"CalleLix — açık satış var ({cart} kalem)" : "CalleLix";
        // The hint balloon appears once; the save is not awaited and stores a copy of the settings
        // with TrayHintShown set.
        if (!cfg.TrayHintShown)
        {
            _tray.ShowBalloonTip(5000, "CalleLix", "CalleLix arka planda çalışmaya devam ediyor. Tamamen kapatmak için sistem tepsisindeki simgeyi kullanabilirsiniz.", ToolTipIcon.Info);
            _ = _sp.GetRequiredService<ISettingsService>().SaveAsync(cfg with { TrayHintShown = true }, null);
        }
    }

    public async Task<bool> TryExitAsync(bool fromTray)
    {
        // Once exit has started, further calls return true without re-running the checks.
        if (_exiting) return true;
        var cart = _sp.GetRequiredService<ViewModels.QuickSaleViewModel>().Items.Count;
        var openTx = await _sp.GetRequiredService<ISettingsService>().CountOpenFiscalTransactionsAsync();
        var paying = System.Windows.Application.Current.Windows.OfType<PaymentWindow>().Any();
        // ExitPolicy weighs cart items, open fiscal transactions and any open PaymentWindow. On a
        // block the window is brought forward with a message and false is returned, leaving
        // _exiting unset so exit can be retried.
        var block = ExitPolicy.Evaluate(cart, openTx, paying);
        if (block != ExitBlock.None)
        {
            ShowMain();
            System.Windows.MessageBox.Show(Win, ExitPolicy.Message(block, cart, openTx),
                "CalleLix kapatılamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Set before any await, so timer ticks stop their work and concurrent exit calls return
        // early.
        _exiting = true;
        try
        {
            // Stopping the centre timer keeps a scheduled backup from starting alongside the exit
            // backup.
            _centerTimer?.Stop();
            // Uzak istemci değilse (yerel veritabanı) çıkış yedeği alınır; en fazla 15 sn beklenir.
            if (_sp.GetService<global::CalleLix.Remote.RemoteClient>() is null)
                await Task.WhenAny(Task.Run(() => _sp.GetRequiredService<IBackupCenter>().RunAutoIfDueAsync("çıkış", CancellationToken.None)), Task.Delay(TimeSpan.FromSeconds(15)));
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Çıkışta yedek alınamadı"); }

        // The print queue gets at most 4 s; WhenAny does not cancel the slower task, it just stops
        // waiting for it.
        try { await Task.WhenAny(_sp.GetRequiredService<IPrintService>().ProcessPendingAsync(), Task.Delay(TimeSpan.FromSeconds(4))); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Çıkışta yazdırma kuyruğu işlenemedi"); }

        // Release must run before Shutdown so the tray icon, database files and single-instance
        // guard are let go.
        Release();
        System.Windows.Application.Current.Shutdown();
        return true;
    }

    private void Release()
    {
        _backupTimer?.Stop();
        _centerTimer?.Stop();
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.ContextMenuStrip?.Dispose();
            _tray.Dispose();
            _tray = null;
        }
        // ToList copies the window list because closing windows changes Application.Windows; the
        // main window is left to Shutdown.
        foreach (var w in System.Windows.Application.Current.Windows.OfType<Window>().ToList())
            if (w is not MainWindow) w.Close();
        // Errors while disposing the container are logged so that the pool clearing and guard
        // release still run.
        try { (_sp as IDisposable)?.Dispose(); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Servisler kapatılırken hata"); }
        // Dosyayı bırakmak için bağlantı havuzunu boşalt.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _single.Dispose();
    }

    /// <summary>Yalnız QA: kapanabilirlik denetimi yapmadan servisleri bırakıp çıkar.</summary>
    public void ForceShutdownForQa()
    {
        // Skips ExitPolicy, the exit backup and the print flush.
        _exiting = true;
        Release();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>Güncelleme paketi çalıştırılmadan önce: program kapanabilirlik denetimi YAPMADAN kapatılır.</summary>
    public void ExitForUpdate()
    {
        Serilog.Log.Information("Güncelleme için program kapanıyor");
        // Queued onto the dispatcher so it can be called from any thread; like the QA path, it
        // performs no exit checks.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            _exiting = true;
            Release();
            System.Windows.Application.Current.Shutdown();
        });
    }

    public bool HasOpenSale => _sp.GetRequiredService<ViewModels.QuickSaleViewModel>().Items.Count > 0;

    private async Task RunAutoBackupAsync()
    {
        // Ticks that fire after exit has begun do nothing.
        if (_exiting) return;
        try
        {
            var info = await Task.Run(() => _sp.GetRequiredService<IBackupService>().RunAutoIfDueAsync());
            if (info is not null) Serilog.Log.Information("Otomatik yedek alındı: {File} ({Sales} satış, {Products} ürün)", info.FileName, info.Sales, info.Products);
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Otomatik yedek alınamadı"); }
    }
}
