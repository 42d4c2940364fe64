/*
 * Code-behind for the main shell window. It binds to a ShellViewModel and keeps the navigation
 * radio buttons in step with the view model's Page and the manage panel's selected section. It
 * runs the collapsible side menu, whose width is animated through dependency properties and forced
 * narrow below 1000 px. It drives the help menu (online or file-based update, license import,
 * diagnostics export), shows update offers as a chip, toast or dialog, and refreshes an
 * announcement badge on a timer when online services are on. It hands window closing to the app
 * lifetime, and services are resolved from App.Services on each use rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalleLix.Application;
using CalleLix.Desktop.Controls;
using CalleLix.Desktop.Services;
using CalleLix.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CalleLix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Last offer shown; OpenUpdate reopens it from the update chip, and it stays null until
    /// ShowOffer has run.
    /// </summary>
    private Infrastructure.Licensing.UpdateOffer? _offer;

    /// <summary>
    /// Resolves a service from the app container on every call; GetRequiredService throws if the
    /// type is not registered.
    /// </summary>
    private static T S<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>
    /// Current session, or null when DataContext is not a ShellViewModel; it is passed to both
    /// installers.
    /// </summary>
    private Application.SessionUser? User => (DataContext as ShellViewModel)?.Session;

    /// <summary>
    /// Probe handed to the installers: true while the quick-sale cart holds any item or a sale is
    /// being processed.
    /// </summary>
    private static bool CartBusy()
    {
        var sale = S<QuickSaleViewModel>();
        return sale.Items.Count > 0 || sale.IsBusy;
    }

    public MainWindow(ShellViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // The coordinator is optional here; OfferFound may be raised off the UI thread, so the
        // offer is marshalled through the Dispatcher and shown as a toast.
        if (App.Services.GetService(typeof(UpdateCoordinator)) is UpdateCoordinator u)
            u.OfferFound += o => Dispatcher.BeginInvoke(() => ShowOffer(o, toast: true));
        // Code-side navigation changes Page, so the menu highlight is re-synced on every change.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Page)) SelectNav(vm.Page); };
        // Yönetim bölümü değişince de (ör. panelin kendi listesinden) vurgu izlesin.
        S<ManageViewModel>().PropertyChanged += (_, e) =>
        { if (e.PropertyName == nameof(ManageViewModel.Selected)) SelectNav(vm.Page); };
        // Ctrl+F: sayfa içi aramaya odaklan (PageSearch)
        PreviewKeyDown += (_, e) =>
        {
            // Handled is set only when PageSearch accepted focus, so Ctrl+F still reaches other
            // handlers when there is nothing to focus.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && PageSearch.Focus(this))
                e.Handled = true;
        };
        // Restores the saved menu preference at startup without animation; a load failure falls
        // back to the narrow menu.
        try { SetNav(TerminalConfig.Load(AppPaths.TerminalConfigPath).NavExpanded, animate: false); }
        catch { SetNav(false, animate: false); }   // bozuk ayar dosyası menüyü kilitlememeli
        // Re-applies the stored preference on every resize, so a wide preference comes back once
        // the window grows past the threshold.
        SizeChanged += (_, _) => SetNav(_navPreference, animate: false); // dar ekranda otomatik daralt
        // Duyuru rozeti + periyodik yenileme (TLS dondurmasın diye arka planda)
        if (!OnlineServices.Enabled)
        {
            // With online services off there is no badge or timer, and returning here also skips
            // the Loaded badge update.
            AnnBtn.Visibility = Visibility.Collapsed;
            return;
        }
        // The first refresh comes a minute after construction; each tick then sets the interval to
        // 30 minutes for later rounds.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        timer.Tick += async (_, _) =>
        {
            timer.Interval = TimeSpan.FromMinutes(30);
            try
            {
                if (App.Services.GetService(typeof(Infrastructure.Licensing.AnnouncementClient))
                    is not Infrastructure.Licensing.AnnouncementClient cl) return;
                // The network refresh runs on a thread-pool thread; after the await, the badge
                // update resumes on the UI thread.
                await Task.Run(() => cl.RefreshAsync(Application.AppVersion.Of(typeof(MainWindow).Assembly)));
                UpdateAnnBadge();
            }
            catch
            {
                // ağ hatası: bir sonraki turda yeniden denenir
            }
        };
        timer.Start();
        Loaded += (_, _) => UpdateAnnBadge();
    }

    private void UpdateAnnBadge()
    {
        try
        {
            // A missing client counts as zero unread; for example, 3 unread gives "Duyurular (3)",
            // while 0 gives plain "Duyurular".
            var n = (App.Services.GetService(typeof(Infrastructure.Licensing.AnnouncementClient))
                as Infrastructure.Licensing.AnnouncementClient)?.Unread() ?? 0;
            AnnText.Text = n > 0 ? $"Duyurular ({n})" : "Duyurular";
        }
        catch (Exception ex)
        { Serilog.Log.Debug(ex, "Duyuru rozeti (revize)"); }
    }

    private void OpenAnnouncements(object sender, RoutedEventArgs e)
    {
        // The dialog is modal, so the badge is recounted only after the window closes, picking up
        // anything read there.
        new Views.AnnouncementWindow { Owner = this }.ShowDialog();
        UpdateAnnBadge();
    }

    // ---- Yardım menüsü: güncelleme, lisans dosyası, tanılama paketi ----
    private void OpenHelp(object sender, RoutedEventArgs e)
    {
        // Local factory: each item awaits its action and shows any exception message in an info
        // dialog instead of letting it escape the async click handler.
        MenuItem I(string h, Func<System.Threading.Tasks.Task> act)
        {
            var m = new MenuItem { Header = h, MinHeight = 36 };
            m.Click += async (_, _) => { try { await act(); } catch (Exception ex) { S<IDialogs>().Info(ex.Message); } };
            return m;
        }
        // The menu is built fresh on each click and anchored below the help button; the update
        // entries are added only when online services are enabled.
        var menu = new ContextMenu { PlacementTarget = HelpBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        if (Application.OnlineServices.Enabled)
        {
            menu.Items.Add(I("Güncellemeleri denetle", CheckUpdatesAsync));
            menu.Items.Add(I("Dosyadan güncelle (USB)…", UpdateFromFileAsync));
            menu.Items.Add(new Separator());
        }
        menu.Items.Add(I("Lisans güncelleme dosyası yükle…", async () =>
        {
            // Navigates to the license page first so the import command runs with that page
            // active.
            await S<ShellViewModel>().GoAsync("license");
            await S<LicenseViewModel>().ImportFileCommand.ExecuteAsync(null);
        }));
        menu.Items.Add(I("Tanılama paketini USB'ye aktar…", ExportDiagnosticsAsync));
        menu.IsOpen = true;
    }

    private async System.Threading.Tasks.Task CheckUpdatesAsync()
    {
        // force: true checks on demand; an offer opens the full update window, and otherwise the
        // coordinator's message is shown.
        var r = await S<UpdateCoordinator>().CheckAsync(force: true);
        if (r.Offer is { } o) ShowOffer(o, toast: false);
        else S<IDialogs>().Info(r.Message);
    }

    private void OpenUpdate(object sender, RoutedEventArgs e)
    { if (_offer != null) ShowOffer(_offer, toast: false); }

    public void ShowOffer(Infrastructure.Licensing.UpdateOffer o, bool toast)
    {
        // The offer is stored and shown in the chip even when a snooze later suppresses the toast.
        _offer = o;
        UpdateChip.Visibility = Visibility.Visible;
        UpdateChipText.Text = "Güncelleme mevcut · " + o.Version;
        var upd = S<UpdateCoordinator>();
        if (toast)
        {
            // A snooze only silences the toast; the chip stays visible, and an explicit check
            // still opens the window.
            if (upd.IsSnoozed(o)) return;                   // daha önce "sonra"ya bırakıldı
            var t = new Views.UpdateToast(o);
            // The choice is read once the toast closes: "later" snoozes this offer, "notes" opens
            // the window in notes-only mode, "install" opens it fully, and any other value does
            // nothing.
            t.Closed += (_, _) =>
            {
                if (t.Choice == "later") upd.Snooze(o);
                else if (t.Choice is "notes" or "install")
                    OpenWindow(o, notesOnly: t.Choice == "notes");
            };
            t.Show();
        }
        else OpenWindow(o, notesOnly: false);
    }

    private void OpenWindow(Infrastructure.Licensing.UpdateOffer o, bool notesOnly)
    {
        var upd = S<UpdateCoordinator>();
        var dlg = S<IDialogs>();
        // Install callback for UpdateWindow; it forwards the session user, the cart-busy probe, a
        // confirm prompt and the window's progress reporter to the coordinator.
        async System.Threading.Tasks.Task<string> Install(IProgress<double>? p) =>
            // Satış ekranının meşgul olup olmadığı kurulum motoruna CartBusy ile bildirilir.
            await upd.InstallOnlineAsync(o, User, CartBusy,
                txt => dlg.Confirm("Güncelleme", txt), p);
        var win = new Views.UpdateWindow(o, Install, notesOnly) { Owner = this };
        win.ShowDialog();
        // The window reports a snooze after it closes, so the snooze is recorded here.
        if (win.Snoozed) upd.Snooze(o);
    }

    // USB/online erişemeyen işletme: kurulum exe'si + imzalı bildirge dosyasıyla güncelleme
    private async System.Threading.Tasks.Task UpdateFromFileAsync()
    {
        var dlg = S<IDialogs>();
        var exe = dlg.PickFile("CalleLix kurulum dosyası|CalleLix-Kurulum-*.exe|Kurulum dosyası (*.exe)|*.exe");
        if (exe is null) return;
        // bildirge: seçilen exe'nin yanındaki en yeni *.kposupd.json; yoksa elle seçtir
        string? json = null;
        var dir = System.IO.Path.GetDirectoryName(exe)!;
        // Takes the most recently written manifest beside the installer, so of two such files the
        // newer one wins; the picker is shown only when none is found.
        var near = System.IO.Directory.GetFiles(dir, "*.kposupd.json").OrderByDescending(System.IO.File.GetLastWriteTimeUtc).FirstOrDefault();
        json = near ?? dlg.PickFile("İmzalı güncelleme bildirgesi|*.kposupd.json");
        if (json is null)
        {
            dlg.Info("İmzalı güncelleme bildirgesi (.kposupd.json) seçilmedi. Müşteri panelindeki İndirilenler bölümünden kurulum dosyasıyla birlikte indirin.");
            return;
        }
        // The coordinator returns an error message, or null on success; only an error is shown.
        var err = await S<UpdateCoordinator>().InstallFromFileAsync(exe, json, User, CartBusy,
            txt => dlg.Confirm("Dosyadan güncelleme", txt));
        if (err != null) dlg.Info(err);
    }

    // Temizlenmiş tanılama paketini USB'ye kaydet (destek ekibi okuyacak)
    private async System.Threading.Tasks.Task ExportDiagnosticsAsync()
    {
        var dlg = S<IDialogs>();
        // Nothing is exported unless the user confirms and then picks a folder; cancelling either
        // step simply returns.
        if (!dlg.Confirm("Tanılama paketi", "Tanılama paketi; sürüm, Windows bilgisi, lisans durumu ve son günlük satırlarını içerir. " +
            "Şifre, lisans dosyası, aktivasyon kodu, kart/IBAN, e-posta ve telefon numaraları temizlenir.\n\nUSB belleğe kaydedilsin mi?")) return;
        var folder = dlg.PickFolder("Tanılama paketinin kaydedileceği klasör (USB bellek)");
        if (folder is null) return;
        var file = S<Infrastructure.Licensing.SupportClient>()
            .ExportDiagnostics(UpdateCoordinator.CurrentVersion, folder);
        dlg.Info("Tanılama paketi kaydedildi: " + file +
                 "\nBu dosyayı Quadano desteğine e-posta veya USB ile iletebilirsiniz.");
        // Awaits a completed task so the synchronous export still fits the Func<Task> signature
        // the help menu expects.
        await System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Effective menu state after the width rule, which can differ from the preference kept in
    /// _navPreference.
    /// </summary>
    public bool NavExpanded
    {
        get => (bool)GetValue(NavExpandedProperty);
        set => SetValue(NavExpandedProperty, value);
    }

    // Menü genişliği; doğrudan animasyonla sürülür
    public double NavWidth
    {
        get => (double)GetValue(NavWidthProperty);
        set => SetValue(NavWidthProperty, value);
    }

    // Menü aç/kapat düğmesinin simgesi
    public string NavToggleIcon
    {
        get => (string)GetValue(NavToggleIconProperty);
        set => SetValue(NavToggleIconProperty, value);
    }

    public HorizontalAlignment NavAlign
    {
        get => (HorizontalAlignment)GetValue(NavAlignProperty);
        set => SetValue(NavAlignProperty, value);
    }

    /// <summary>
    /// Menu widths in device-independent pixels; below MinWidthForWideNav the wide width is not
    /// applied.
    /// </summary>
    public const double NarrowWidth = 84, WideWidth = 236;
    /// <summary>
    /// What the user asked for, kept apart from NavExpanded so a temporary narrow mode does not
    /// overwrite it.
    /// </summary>
    private bool _navPreference;
    public const double MinWidthForWideNav = 1000;

    public void SetNav(bool expanded, bool animate = true)
    {
        _navPreference = expanded;
        // Kullanıcının tercihi geniş olsa bile, pencere 1000 px altındaysa geniş menüyü zorlamayız
        // (içerik alanı taşar): ekran daralsın diye geçici olarak dar moda geçilir, tercih bozulmaz.
        if (ActualWidth > 0 && ActualWidth < MinWidthForWideNav) expanded = false;
        // Returns early when both state and width already match, which keeps repeated SizeChanged
        // calls cheap.
        if (expanded == NavExpanded && NavWidth == (expanded ? WideWidth : NarrowWidth)) return;
        NavExpanded = expanded;
        NavToggleIcon = expanded ? "\uE76B" : "\uE700"; // kapat / menü
        NavAlign = expanded ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        var to = expanded ? WideWidth : NarrowWidth;
        if (!animate)
        {
            // Önceki animasyonu bırak — aksi halde değer eski hedefte kalır
            BeginAnimation(NavWidthProperty, null);
            NavWidth = to;
            return;
        }
        // Animates from the current width over 140 ms; FillBehavior.Stop drops the animated value
        // at the end so the base value takes over.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(NavWidth, to, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase(),
            FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop,
        };
        anim.Completed += (_, _) => NavWidth = to; // animasyon bitince taban değer hedefte kalır
        NavWidth = to; // taban değer şimdiden hedef
        BeginAnimation(NavWidthProperty, anim);
    }

    private void ToggleNav(object sender, RoutedEventArgs e)
    {
        // On a narrow window only the preference is recorded and a tooltip explains why nothing
        // changed; SizeChanged applies it once the window widens.
        if (!NavExpanded && ActualWidth < MinWidthForWideNav)
        {
            _navPreference = true;
            ToolTipService.SetToolTip(NavToggle,
                "Ekran bu genişlikte geniş menüye yetmiyor; pencere büyüyünce geniş menü açılır.");
        }
        else SetNav(!NavExpanded);
        try
        {
            var p = AppPaths.TerminalConfigPath;
            // Re-reads the config and replaces only NavExpanded through a record copy, so other
            // terminal settings are kept; a failed save is only logged.
            var cfg = TerminalConfig.Load(p) with { NavExpanded = _navPreference };
            cfg.Save(p);
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Menü tercihi kaydedilemedi"); }
    }

    // Personel değiştir: oturum kapatılabiliyorsa kapatır.
    private void SwitchStaff(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton r) r.IsChecked = false; // sekme gibi değil, eylem gibi davransın
        // Logout runs only when the command allows it; otherwise the click has no effect.
        if (DataContext is ShellViewModel vm && vm.LogoutCommand.CanExecute(null))
            vm.LogoutCommand.Execute(null);
    }

    // Page değiştiğinde (kod tarafı gezinme) menü vurgusunu senkron tut
    private void SelectNav(string page)
    {
        // Only radios in the "nav" group take part, and the logical tree is walked again on each
        // call.
        var rs = Radios(this).Where(r => r.GroupName == "nav").ToList();
        // On the manage page the radio of the open section ("manage:<key>") is the one to mark.
        if (page == "manage" && S<ManageViewModel>().Selected is { } section) page = "manage:" + section.Key;
        // Matches on CommandParameter; for example, Page "manage" with section key "categories"
        // checks the radio whose parameter is "manage:categories".
        var hit = rs.FirstOrDefault(r => r.CommandParameter as string == page);
        if (hit is not null) hit.IsChecked = true;
        else foreach (var r in rs) r.IsChecked = false; // eşleşme yoksa tümü kapalı
    }

    private void Nav(object s, RoutedEventArgs e)
    {
        // Ignores the event unless there is a ShellViewModel, a RadioButton sender and a string
        // parameter.
        if (DataContext is not ShellViewModel vm || s is not RadioButton r ||
            r.CommandParameter is not string p) return;
        // Yönetim girişi sayfayı doğrudan değiştirmez; yönetime giriş komutunu çalıştırır.
        if (p == "manage-entry")
        {
            r.IsChecked = false; // bu sekme sayfayı değiştirmiyor
            vm.EnterManageCommand.Execute(null);
            return;
        }
        // Yönetim bölümü ("manage:categories" gibi): panele geçip o bölümü açar.
        if (p.StartsWith("manage:"))
        {
            // Not awaited, so the click handler returns at once; the text after the prefix, such
            // as "categories", is the section key.
            _ = OpenSectionAsync(vm, p["manage:".Length..]);
            return;
        }
        // Zaten açık sayfanın sekmesi yeniden seçilirse tekrar gitme
        if (vm.Page != p) vm.GoCommand.Execute(p);
    }

    /// <summary>
    /// GoAsync refuses the manage page without permission; the section is opened only once the
    /// page is there.
    /// </summary>
    private static async Task OpenSectionAsync(ShellViewModel vm, string key)
    {
        // Checking the radio from SelectNav lands here too; the open section is not reloaded.
        if (vm.Page == "manage" && S<ManageViewModel>().Selected?.Key == key) return;
        // Navigation comes first so the manage panel is the current page before OpenAsync loads
        // the section.
        if (vm.Page != "manage") await vm.GoAsync("manage");
        if (vm.Page == "manage") await S<ManageViewModel>().OpenAsync(key);
    }

    /// <summary>
    /// Depth-first walk that yields every RadioButton, including radios nested inside another
    /// radio's content.
    /// </summary>
    private static IEnumerable<RadioButton> Radios(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is RadioButton rb) yield return rb;
            foreach (var c in Radios(child)) yield return c;
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        var life = App.Lifetime;   // kapanış uygulama yaşam döngüsü üzerinden yürür
        if (life is not null && !life.IsExiting)
        {
            // While the app is not exiting, the close is cancelled and the lifetime handles the
            // request; once IsExiting is set, or with no lifetime, the window closes normally.
            e.Cancel = true;
            _ = life.OnWindowCloseRequestedAsync();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Defaults to false, matching the NarrowWidth and toggle-icon defaults registered below.
    /// </summary>
    public static readonly DependencyProperty NavExpandedProperty =
        DependencyProperty.Register(nameof(NavExpanded), typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    public static readonly DependencyProperty NavWidthProperty =
        DependencyProperty.Register(nameof(NavWidth), typeof(double), typeof(MainWindow), new PropertyMetadata(NarrowWidth));

    public static readonly DependencyProperty NavToggleIconProperty =
        DependencyProperty.Register(nameof(NavToggleIcon), typeof(string), typeof(MainWindow), new PropertyMetadata("\uE700"));

    /// <summary>
    /// Centered by default for the narrow menu; SetNav switches it to Left when the menu expands.
    /// </summary>
    public static readonly DependencyProperty NavAlignProperty =
        DependencyProperty.Register(nameof(NavAlign), typeof(HorizontalAlignment), typeof(MainWindow), new PropertyMetadata(HorizontalAlignment.Center));
}
