using System.Windows;
using CalleLix.Application;
using CalleLix.Application.Fiscal;
using CalleLix.Desktop.Services;
using CalleLix.Desktop.ViewModels;
using CalleLix.Desktop.Views;
using CalleLix.Hardware.Fiscal;
using CalleLix.Hardware.Printing;
using CalleLix.Infrastructure.Licensing;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Reporting;
using CalleLix.Infrastructure.Services;
using CalleLix.Licensing;
using CalleLix.Remote;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalleLix.Desktop;

/// <summary>
/// Açılış: komut satırı, tek örnek, günlük, açılış penceresi; terminal yapılandırmasına göre
/// yerel veritabanı (tek kasa) ya da merkez bağlantısı (kasa); lisans, ana pencere, tepsi ve
/// güncelleme sonucu.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>Uygulamanın servisleri; açılışta bir kez kurulur, hepsi tek örnektir.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>Tepsi, kapanış ve otomatik yedek; ana pencereyle birlikte kurulur.</summary>
    public static AppLifetime? Lifetime { get; private set; }

    /// <summary>QA ekran görüntüsü senaryolarını başlatan anahtarlar (yalnız QA derlemesinde).</summary>
    private static readonly string[] QaSwitches =
        ["--shots", "--yedek", "--moduller", "--etiket", "--kabul-061", "--on-muhasebe", "--satis-ekrani", "--ui-revizyon"];

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, x) =>
        {
            // A screen command's error is shown and the app keeps running; a PosException's text is
            // meant for the user as it is.
            Log.Error(x.Exception, "Beklenmeyen hata");
            MessageBox.Show(x.Exception is PosException ? x.Exception.Message : "Beklenmeyen hata: " + x.Exception.Message,
                "CalleLix", MessageBoxButton.OK, x.Exception is PosException ? MessageBoxImage.Warning : MessageBoxImage.Error);
            x.Handled = true;
        };
        try
        {
            await StartAsync(e.Args);
        }
        catch (Exception ex)
        {
            // A failed start (e.g. the database update, or an unreachable Merkez) ends the process
            // with its message; nothing half-started stays behind.
            Log.Fatal(ex, "Açılış başarısız");
            MessageBox.Show("CalleLix açılamadı: " + ex.Message, "CalleLix", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        OnScreenKeyboard.Instance.Shutdown();
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    private async Task StartAsync(string[] args)
    {
        // Merkez yönetimi kendi penceresiyle merkez veritabanını açar: kasa servisleri ve tek örnek
        // denetimi gerekmez; her yolda kendisi kapatır.
        if (args.Contains("--merkez-yonetimi"))
        {
            await MerkezYonetimi.RunAsync(args);
            return;
        }
        if (args.Contains("--lisans-qa"))
        {
            Shutdown(await LicenseQaAsync(args));
            return;
        }

        var single = new SingleInstance();
        if (!single.IsFirst)
        {
            // Çalışan örneğin penceresi öne gelir; bu süreç çıkar.
            SingleInstance.SignalShow();
            single.Dispose();
            Shutdown();
            return;
        }

        // SupportClient reads the newest callelix-*.log for the diagnostics package.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppPaths.LogsDir, "callelix-.log"), rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30)
            .CreateLogger();
        Log.Information("CalleLix {Version} açılıyor · veri {Data}", UpdateCoordinator.CurrentVersion, AppPaths.DataDir);

        var splash = new SplashWindow();
        splash.Show();

        var cfg = TerminalConfig.Load(AppPaths.TerminalConfigPath);
        var qaDir = QaShotsDir(args);
        var services = new ServiceCollection();
        LicenseService license;
        if (cfg.IsClient)
        {
            splash.SetStatus("Merkez bağlantısı kuruluyor…");
            license = AddTill(services, cfg);
        }
        else
        {
            splash.SetStatus("Veritabanı hazırlanıyor…");
            await Task.Run(() => PosDbContextFactory.Initialize(AppPaths.DbPath));
            license = AddStandalone(services);
        }
        AddCommon(services, license, scripted: qaDir is not null);
        var provider = services.BuildServiceProvider();
        Services = provider;

        splash.SetStatus("Lisans denetleniyor…");
        await license.RefreshAsync();

        SoundService.Instance.Apply(cfg);
        OnScreenKeyboard.Instance.Apply(cfg);
        OnScreenKeyboard.Register();
        provider.GetRequiredService<ScaleProvider>().Apply(cfg);

        // QA: the demo owner must exist before the start decides between setup and login.
        if (qaDir is not null) await DemoSeed.RunAsync(provider);

        splash.SetStatus("Açılıyor…");
        var shell = provider.GetRequiredService<ShellViewModel>();
        await shell.EnsureTerminalAsync();
        var win = provider.GetRequiredService<MainWindow>();
        MainWindow = win;
        await shell.StartAsync();

        // The lifetime exists before the window shows, so its close button always goes through it.
        Lifetime = new AppLifetime(provider, single);
        Lifetime.StartTray();
        Lifetime.StartAutoBackup();
        // --minimized (Windows başlangıcı): pencere gizli, tepside başlar.
        if (!args.Contains("--minimized")) win.Show();
        splash.Close();

        // Signals arrive on a background thread.
        var life = Lifetime;
        single.Listen(() => Dispatcher.BeginInvoke(life.ShowMain),
            () => Dispatcher.BeginInvoke(() => _ = life.TryExitAsync(fromTray: true)));

        // The result is logged either way; it is shown only when the window is (a dialog needs a
        // shown owner, and --minimized keeps it hidden).
        var updates = provider.GetRequiredService<UpdateCoordinator>();
        if (await updates.AfterStartupAsync() is { } result && win.IsVisible)
            provider.GetRequiredService<IDialogs>().Info(result.Message);
        if (OnlineServices.Enabled) _ = CheckUpdatesAsync(updates);

        if (qaDir is not null) await RunShotsAsync(provider, win, qaDir);
    }

    /// <summary>Arka planda güncelleme denetimi; bulunan teklifi ana pencere gösterir.</summary>
    private static async Task CheckUpdatesAsync(UpdateCoordinator updates)
    {
        try { await updates.CheckAsync(force: false); }
        catch (Exception ex) { Log.Warning(ex, "Güncelleme denetimi yapılamadı"); }
    }

    // ---------------- servisler ----------------

    /// <summary>
    /// Gerçek lisans istemcisi: gömülü güvenilir anahtarlar (test anahtarı kabul edilmez), bu
    /// cihazın kimliği ve Windows cihaz kanıtı.
    /// </summary>
    private static LicenseService NewLicense(IDbContextFactory<PosDbContext>? db, ISettingsService settings) =>
        new(new LicenseVerifier(TrustedKeyStore.LoadEmbedded(), allowTestKeys: false),
            AppPaths.LicenseDir, DeviceIdentity.Compute(), db, settings: settings,
            evidence: new WindowsDeviceEvidence(appTag: "CalleLix-Cihaz-v2"));

    /// <summary>
    /// Lisans/destek sunucusunun adresi ayarlardan, her çağrıda okunur (Ayarlar'da değişebilir).
    /// Task.Run keeps the blocking read off any UI synchronization context.
    /// </summary>
    private static Func<string> ServerUrl(ISettingsService settings) =>
        () => Task.Run(settings.GetAsync).GetAwaiter().GetResult().LicenseServerUrl;

    /// <summary>Tek kasa: yerel veritabanı ve 007 servisleri, merkez sunucusunun kurduğu gibi.</summary>
    private static LicenseService AddStandalone(IServiceCollection s)
    {
        var db = AppPaths.DbPath;
        var factory = new PosDbContextFactory(PosDbContextFactory.Options(db));
        // The licence reads its server address from settings, while settings check licensed
        // modules: the licence gets its own settings reader so neither waits on the other.
        var license = NewLicense(factory, new SettingsService(factory));
        s.AddSingleton<IDbContextFactory<PosDbContext>>(factory);
        s.AddSingleton<ISettingsService>(new SettingsService(factory, license));
        s.AddSingleton<IAuthService, AuthService>();
        s.AddSingleton<ICatalogService, CatalogService>();
        s.AddSingleton<ISalesService, SalesService>();
        // The integrated fiscal checkout wraps the standard one, so both share one instance.
        s.AddSingleton<StandardCheckoutService>();
        s.AddSingleton<IStandardCheckoutService>(p => p.GetRequiredService<StandardCheckoutService>());
        s.AddSingleton<IShiftService, ShiftService>();
        s.AddSingleton<IPrintService>(p => new PrintService(factory, p.GetRequiredService<ISettingsService>(),
            new WindowsReceiptPrinter(p.GetRequiredService<IPrinterTransport>())));
        s.AddSingleton<ICampaignService, CampaignService>();
        s.AddSingleton<IDrawerLog, DrawerLog>();
        s.AddSingleton<IStockTransferService, StockTransferService>();
        s.AddSingleton<ICustomFieldService, CustomFieldService>();
        s.AddSingleton<ICustomerPriceService, CustomerPriceService>();
        s.AddSingleton<ILotService, LotService>();
        s.AddSingleton<IBundleService, BundleService>();
        s.AddSingleton<IBranchService>(new BranchService(factory, UpdateCoordinator.CurrentVersion));
        s.AddSingleton<IMerkezAdminService, LocalMerkezAdmin>();
        s.AddSingleton<IStaffService, StaffService>();
        s.AddSingleton<ITerminalService, TerminalService>();
        s.AddSingleton<IAccountService, AccountService>();
        s.AddSingleton<IReportCatalog, ReportCatalog>();
        s.AddSingleton<IDayEndService, DayEndService>();
        s.AddSingleton<ISerialService, SerialService>();
        s.AddSingleton<IVariantService, VariantService>();
        s.AddSingleton<ILabelService, LabelService>();
        s.AddSingleton<IServiceCaseService, ServiceCaseService>();
        s.AddSingleton<ISerialTraceService, SerialTraceService>();
        s.AddSingleton<IFinanceService, FinanceService>();
        s.AddSingleton<ITradeService, TradeService>();
        s.AddSingleton<IReportService, ReportService>();
        s.AddSingleton<IRefundService, RefundService>();
        s.AddSingleton<IShiftManagement, ShiftManagementService>();
        s.AddSingleton<IHeldCartService, HeldCartService>();
        s.AddSingleton<IBackupService>(p => new BackupService(factory, p.GetRequiredService<ISettingsService>(), db,
            Path.Combine(AppPaths.DataDir, "backups")));
        s.AddSingleton<IBackupCenter>(p => new BackupCenterService(factory, p.GetRequiredService<ISettingsService>(),
            p.GetRequiredService<IBackupService>(), db, AppPaths.DataDir, AppPaths.ImagesDir));
        s.AddSingleton<ICategoryService, CategoryService>();
        s.AddSingleton<IAuditService, AuditService>();
        s.AddSingleton<IOverviewService, OverviewService>();
        s.AddSingleton<ICashDrawerService>(p => new CashDrawerService(factory, p.GetRequiredService<ISettingsService>(),
            p.GetRequiredService<IPrinterTransport>()));
        s.AddSingleton<IIntegratedCheckoutService>(p => new IntegratedFiscalCheckoutService(factory,
            p.GetRequiredService<StandardCheckoutService>(), p.GetRequiredService<ISettingsService>(),
            p.GetRequiredService<IFiscalDeviceProvider>()));
        return license;
    }

    /// <summary>
    /// Merkeze bağlı kasa: uzak çağrıya açık her servis merkezin vekiliyle; fiş bu kasanın
    /// yazıcısına, çekmece kaydı merkeze gider; yazarkasa POS entegrasyonu yoktur.
    /// </summary>
    private static LicenseService AddTill(IServiceCollection s, TerminalConfig cfg)
    {
        var client = ServerConnection.CreateClient(cfg)!;
        s.AddSingleton(client);
        var remote = RemoteServices.Types.ToDictionary(t => t, t => RemoteServices.CreateProxy(t, client));
        // The central print service is wrapped below; every other proxy is the service itself.
        foreach (var (type, proxy) in remote)
            if (type != typeof(IPrintService)) s.AddSingleton(type, proxy);
        var settings = (ISettingsService)remote[typeof(ISettingsService)];
        s.AddSingleton<IPrintService>(p => new TerminalPrintService((IPrintService)remote[typeof(IPrintService)],
            settings, new WindowsReceiptPrinter(p.GetRequiredService<IPrinterTransport>())));
        s.AddSingleton<ICashDrawerService>(p => new CashDrawerService((IDrawerLog)remote[typeof(IDrawerLog)],
            settings, p.GetRequiredService<IPrinterTransport>()));
        s.AddSingleton<IIntegratedCheckoutService, RemoteFiscalNotSupported>();
        return NewLicense(null, settings);
    }

    /// <summary>İki kipte de aynı olanlar: lisans, donanım, destek, pencereler ve ekranlar.</summary>
    private static void AddCommon(IServiceCollection s, LicenseService license, bool scripted)
    {
        s.AddSingleton(license);
        s.AddSingleton<ILicenseService>(license);
        s.AddSingleton<ILicenseGate>(license);
        s.AddSingleton<IPrinterTransport, PrinterTransport>();
        s.AddSingleton<IFiscalDeviceProvider>(new FiscalDeviceProvider());
        s.AddSingleton<ScanService>();
        s.AddSingleton<ScaleProvider>();
        s.AddSingleton(p => new SupportClient(license, AppPaths.DataDir, AppPaths.LogsDir,
            ServerUrl(p.GetRequiredService<ISettingsService>())));
        s.AddSingleton(p => new AnnouncementClient(license, AppPaths.DataDir,
            ServerUrl(p.GetRequiredService<ISettingsService>())));
        s.AddSingleton<UpdateCoordinator>();
        s.AddSingleton<Dialogs>();
        // QA senaryoları pencereleri kendi yanıtlarıyla doldurur.
        s.AddSingleton<IDialogs>(p => scripted
            ? new ScriptedDialogs(p.GetRequiredService<Dialogs>())
            : p.GetRequiredService<Dialogs>());

        // Ekranlar tek örnektir: kabuk, pencere ve tepsi aynı nesneleri görür.
        s.AddSingleton<SetupViewModel>();
        s.AddSingleton<LoginViewModel>();
        s.AddSingleton<LicenseViewModel>();
        s.AddSingleton<QuickSaleViewModel>();
        s.AddSingleton<ProductsViewModel>();
        s.AddSingleton<StockViewModel>();
        s.AddSingleton<SalesViewModel>();
        s.AddSingleton<SettingsViewModel>();
        s.AddSingleton<StaffViewModel>();
        s.AddSingleton<AccountsViewModel>();
        s.AddSingleton<SerialViewModel>();
        s.AddSingleton<CashViewModel>();
        s.AddSingleton<DayEndViewModel>();
        s.AddSingleton<ReportsViewModel>();
        s.AddSingleton<TradeViewModel>();
        s.AddSingleton<FinanceViewModel>();
        s.AddSingleton<ServiceDeskViewModel>();
        s.AddSingleton<OverviewViewModel>();
        s.AddSingleton<CategoriesViewModel>();
        s.AddSingleton<CampaignsViewModel>();
        s.AddSingleton<TerminalsViewModel>();
        s.AddSingleton<DevicesViewModel>();
        s.AddSingleton<ScalesViewModel>();
        s.AddSingleton<TransfersViewModel>();
        s.AddSingleton<BranchViewModel>();
        s.AddSingleton<MerkezViewModel>();
        s.AddSingleton<AuditViewModel>();
        s.AddSingleton<BackupViewModel>();
        s.AddSingleton<ManageViewModel>();
        s.AddSingleton<ShellViewModel>();
        s.AddSingleton<MainWindow>();
    }

    // ---------------- komut satırı kipleri ----------------

    /// <summary>
    /// <c>--lisans-qa</c>: lisans ve güncelleme akışı komut satırından, yerel veritabanı üzerinde;
    /// sonuç kodu sürecin çıkış kodudur.
    /// </summary>
    private static async Task<int> LicenseQaAsync(string[] args)
    {
        await Task.Run(() => PosDbContextFactory.Initialize(AppPaths.DbPath));
        var factory = new PosDbContextFactory(PosDbContextFactory.Options(AppPaths.DbPath));
        var settings = new SettingsService(factory);
        var license = NewLicense(factory, settings);
        var support = new SupportClient(license, AppPaths.DataDir, AppPaths.LogsDir, ServerUrl(settings));
        return await LicenseQaCli.RunAsync(args, license, settings, LicenseViewModel.AppVersion, support);
    }

    /// <summary>
    /// QA derlemesinde ekran görüntüsü klasörü: <c>--shots [klasör]</c>, bir senaryo anahtarı ya da
    /// QUADANO_QA_SHOTS verilmişse; aksi halde null (normal açılış).
    /// </summary>
    private static string? QaShotsDir(string[] args)
    {
        if (!BuildMode.QaEnabled) return null;
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("QUADANO_QA_SHOTS"))
            && !args.Any(a => QaSwitches.Contains(a))) return null;
        var i = Array.IndexOf(args, "--shots");
        return i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("--")
            ? args[i + 1]
            : Path.Combine(AppPaths.DataDir, "shots");
    }

    /// <summary>
    /// QA runs go through the command-line dispatcher (Shots.CommandLine.cs): it signs in the demo owner, a switch
    /// picks one scenario, else a QUADANO_QA_SHOTS value that names one runs it through the
    /// dispatcher in Shots.cs; otherwise (any other value or a bare --shots) the full run follows.
    /// </summary>
    private static Task RunShotsAsync(ServiceProvider sp, MainWindow win, string dir) => Shots.RunAsync(sp, win, dir);
}
