/*
 * Decides what the main window shows: the license screen while no usable license exists, then
 * first-time setup or login, then the chosen page once a user session starts. The constructor
 * subscribes to events from the page view models (setup done, login, cash handover, settings
 * saved, backup restored, license continued), and StartSession hands the signed-in user to each of
 * them. The menu flags are computed from the session's permissions, the licensed modules, the
 * report catalog and the business profile, and RaiseNav re-announces them whenever any of these
 * change. GoAsync is the single route between pages: it checks Allowed, loads the page's view
 * model, sets Current, then recounts failed prints.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Licensing;
using CalleLix.Remote;
using CalleLix.Domain;
using CalleLix.Infrastructure.Licensing;
using CalleLix.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Input;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Ana pencere: kurulum ya da giriş, sonra seçili ekran.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly SetupViewModel _setup;
    private readonly LoginViewModel _login;
    private readonly QuickSaleViewModel _sale;
    private readonly ProductsViewModel _products;
    private readonly StockViewModel _stock;
    private readonly SalesViewModel _sales;
    private readonly SettingsViewModel _settings;
    private readonly IPrintService _print;
    private readonly IAuthService _auth;
    private readonly LicenseViewModel _lic;
    private readonly ILicenseGate _gate;
    private readonly StaffViewModel _staff;
    private readonly IStaffService _staffService;
    private readonly IDialogs _dialogs;
    private readonly AccountsViewModel _accounts;
    private readonly SerialViewModel _serials;
    private readonly CashViewModel _cash;
    private readonly ReportsViewModel _reports;
    private readonly IReportCatalog _catalog;
    private readonly ManageViewModel _manage;
    private readonly ITerminalService _terminals;
    private readonly TradeViewModel _trade;
    private readonly FinanceViewModel _finance;
    private readonly ServiceDeskViewModel _service;
    /// <summary>
    /// Set in RefreshModuleStateAsync from the report catalog keys; while true, the accounts and
    /// serial menus stay reachable even when their module is not licensed.
    /// </summary>
    private bool _hasAccountData;
    private bool _hasSerialData;

    [ObservableProperty] private object? current;
    [ObservableProperty] private bool showNav;
    /// <summary>
    /// The user whose session was just ended by logout or handover; StartSession reads it to log a
    /// staff switch and then clears it.
    /// </summary>
    private SessionUser? _previous;
    private bool _showAllMenus;
    /// <summary>
    /// Stays false until the first StartSession, so the switch sound is skipped for the first login
    /// after launch.
    /// </summary>
    private bool _loggedBefore;
    public SessionUser? Session { get; private set; }
    /// <summary>
    /// Returns false when there is no session, so after logout or restore every permission-based
    /// menu flag turns false.
    /// </summary>
    private bool Can(Permission p) => Session?.Can(p) ?? false;

    public bool StockLicensed => _gate.HasModule("stock");
    public bool NavProducts => Can(Permission.ChangePrice);
    public bool NavStock => StockLicensed && Can(Permission.StockChange);
    public bool NavStaff => Can(Permission.UserManagement);
    /// <summary>Cari/Müşteri modülü lisansta açık mı.</summary>
    private bool AccountsLicensed => _gate.HasModule("accounts");

    /// <summary>Seri/IMEI modülü lisansta açık mı.</summary>
    private bool SerialLicensed => _gate.HasModule("serial");

    /// <summary>Menü, işletme profiline göre gösterilsin mi (kilit değil, yalnız görünürlük).</summary>
    private bool Profile(string menu, bool hasData) => BusinessProfiles.ShowsMenu(_profile, menu, _showAllMenus, hasData);

    /// <summary>
    /// All three parts must hold. Example: serial not licensed but warranty data exists, profile
    /// shows "serials", and the user has StockChange only, so the menu is shown.
    /// </summary>
    public bool NavSerials => (SerialLicensed || _hasSerialData) && Profile("serials", _hasSerialData) && (Can(Permission.SerialManage) || Can(Permission.StockChange) || Can(Permission.ViewReports));
    public bool NavReports => Can(Permission.ViewReports);
    /// <summary>
    /// Unlike trade and finance, this check does not go through the business profile, only through
    /// licensing or existing data plus one of three permissions.
    /// </summary>
    public bool NavAccounts => (AccountsLicensed || _hasAccountData) && (Can(Permission.AccountManage)
                                 || Can(Permission.AccountCollect) || Can(Permission.Finance));
    public bool NavTrade => (AccountsLicensed || _hasAccountData) && Profile("trade", _hasAccountData) && Can(Permission.TradeDocs);
    public bool NavFinance => (AccountsLicensed || _hasAccountData) && Profile("finance", _hasAccountData) && Can(Permission.Finance);
    public bool NavService => (SerialLicensed || _hasSerialData) && Profile("service", _hasSerialData) && Can(Permission.ServiceCases);
    public bool NavSettings => Can(Permission.DeviceSettings);
    /// <summary>
    /// The property pattern binds the session to a; with no session the entry is false without
    /// calling HasAny.
    /// </summary>
    public bool NavManage => Session is { } a && ManageViewModel.HasAny(a);
    /// <summary>Panel girişi: bölümlerden en az biri açıksa etkin.</summary>
    public bool NavManageGroup => NavManage || NavProducts || NavStock || NavReports || NavStaff || NavSettings || NavAccounts || NavSerials || NavTrade || NavFinance || NavService;
    public bool NavLicense => Can(Permission.LicenseSettings);

    /// <summary>
    /// These are computed properties with no backing field, so bindings only see changes when
    /// RaiseNav raises each name listed here; a new computed menu flag must be added to this list.
    /// </summary>
    private static readonly string[] NavProps =
    {
        nameof(StockLicensed), nameof(NavProducts), nameof(NavStock), nameof(NavStaff), nameof(NavSettings),
        nameof(NavAccounts), nameof(NavSerials), nameof(NavTrade), nameof(NavFinance), nameof(NavService), nameof(NavReports),
        nameof(NavManage), nameof(NavManageGroup), nameof(NavLicense), nameof(LicenseChip), nameof(HasLicenseChip), nameof(LicenseChipBad)
    };

    private void RaiseNav()
    {
        foreach (var p in NavProps)
            OnPropertyChanged(p);
    }

    /// <summary>Panel görünümünde açılan sayfalar.</summary>
    private static readonly HashSet<string> ManagePages =
        new() { "manage", "products", "stock", "accounts", "trade", "finance", "serials", "service", "reports", "staff", "settings", "license" };

    /// <summary>
    /// Derived only from Page: "sale", "sales" and "cash" are not in ManagePages, so they count as
    /// sale mode.
    /// </summary>
    public bool IsManageMode => ManagePages.Contains(Page);
    public bool IsSaleMode => !IsManageMode;

    /// <summary>Panele, kullanıcının girebildiği ilk bölümle girer.</summary>
    [RelayCommand]
    private async Task EnterManageAsync()
    {
        // Candidates are tried in this order and the first allowed one wins. Trade, finance,
        // service and license are not tried; if none is allowed, nothing happens. Example: a user
        // with only ViewReports lands on "reports".
        var target = new[] { "manage", "products", "stock", "accounts", "serials", "reports", "staff", "settings" }
            .FirstOrDefault(Allowed);
        if (target is not null)
            await GoAsync(target);
    }

    /// <summary>Alt çubukta gösterilen çalışma kipi.</summary>
    public string ModeText => IsClient ? "Merkeze bağlı" : "Tek kasa";

    /// <summary>
    /// The first matching case wins, so an expired test license shows as expired. Example: DaysLeft
    /// 12 gives "Lisans: 12 gün kaldı"; DaysLeft 45 or null gives an empty chip.
    /// </summary>
    public string LicenseChip => _gate.Current switch
    {
        { Status: LicenseStatus.Expired } => "Lisans süresi doldu",
        { IsTestLicense: true } => "Test lisansı",
        { DaysLeft: { } d } when d <= 30 => $"Lisans: {d} gün kaldı",
        _ => ""
    };
    public bool HasLicenseChip => LicenseChip.Length > 0;
    /// <summary>
    /// True for any status other than Valid, including statuses whose chip text is empty.
    /// </summary>
    public bool LicenseChipBad => _gate.Current.Status != LicenseStatus.Valid;

    /// <summary>Yetkisi ya da lisansı olmayan bölüme geçilmesin.</summary>
    private bool Allowed(string page) => page switch
    {
        "products" => NavProducts, "stock" => NavStock, "staff" => NavStaff, "settings" => NavSettings,
        "accounts" => NavAccounts, "serials" => NavSerials, "trade" => NavTrade, "finance" => NavFinance,
        "service" => NavService, "reports" => NavReports, "manage" => NavManage, "manage-entry" => NavManageGroup,
        _ => true
    };
    [ObservableProperty] private string userText = "";
    [ObservableProperty] private string terminalName = "";
    [ObservableProperty] private string failedPrints = "";
    [ObservableProperty] private string page = "sale";
    /// <summary>
    /// Stays Legacy until RefreshModuleStateAsync reads the saved profile, and is reset to Legacy
    /// if that read fails.
    /// </summary>
    private BusinessProfile _profile = BusinessProfiles.Legacy;

    /// <summary>Oturumdaki kullanıcının adı ve rolü.</summary>
    [ObservableProperty] private string userName = "";
    [ObservableProperty] private string userRole = "";

    /// <summary>
    /// Hook for changes to Page; the two mode flags are computed from Page and would not refresh in
    /// bindings otherwise.
    /// </summary>
    partial void OnPageChanged(string value)
    {
        OnPropertyChanged(nameof(IsManageMode));
        OnPropertyChanged(nameof(IsSaleMode));
    }

    /// <summary>
    /// Read once from the terminal config file when the object is built; later changes to the file
    /// do not update it.
    /// </summary>
    public bool IsClient { get; } = TerminalConfig.Load(AppPaths.TerminalConfigPath).IsClient;

    public ShellViewModel(
        SetupViewModel setup, LoginViewModel login, QuickSaleViewModel sale, ProductsViewModel products,
        StockViewModel stock, SalesViewModel sales, SettingsViewModel settings, IPrintService print, IAuthService auth,
        LicenseViewModel lic, ILicenseGate gate, StaffViewModel staff,
        IStaffService staffService, IDialogs dialogs, AccountsViewModel accounts, SerialViewModel serials,
        CashViewModel cash, ReportsViewModel reports, IReportCatalog catalog, ManageViewModel manage,
        ITerminalService terminals, TradeViewModel trade, FinanceViewModel finance, ServiceDeskViewModel service)
    {
        _accounts = accounts;
        _serials = serials;
        _cash = cash;
        _reports = reports;
        _catalog = catalog;
        _manage = manage;
        _terminals = terminals;
        _trade = trade;
        _finance = finance;
        _service = service;
        // "day-end" is not a page name; it is sent to the reports day-end flow. Any other name
        // goes through GoAsync, so Allowed still applies. Both calls run without being awaited.
        _manage.Overview.Navigate += page =>
        {
            if (page == "day-end")
                // Gün sonu, Raporlar'daki gün sonu paneliyle bugünün tarihine açılır.
                _ = OpenDayEndTodayAsync();
            else
                _ = GoAsync(page);
        };
        // Updates the footer only when the terminal that was renamed is this one.
        _manage.Terminals.ThisRenamed += name => TerminalName = name;
        // Geri yüklemeden önce açık sepet olup olmadığı sorulabilsin.
        _manage.Backup.HasOpenCart = () => sale.Items.Count > 0;
        // After a backup is restored, the session ends and login or setup opens again.
        _manage.Backup.Restored += AfterRestoreAsync;
        _setup = setup;
        _login = login;
        _sale = sale;
        _products = products;
        _stock = stock;
        _sales = sales;
        _settings = settings;
        _print = print;
        _auth = auth;
        _lic = lic;
        _gate = gate;
        _staff = staff;
        _staffService = staffService;
        _dialogs = dialogs;

        // Setup and login both end in StartSession, so a first-time user is signed in right after
        // setup.
        _setup.Completed += u => StartSession(u);
        _login.LoggedIn += u => StartSession(u);

        // Satış bitince basılamayan fiş sayısı tazelensin.
        _sale.SaleCompleted += () => _ = RefreshPrintStateAsync();

        // Personel değişimi olağan çıkışla yapılır.
        _sale.SwitchStaffRequested += () => LogoutCommand.Execute(null);

        // Kasa devri: devralan kişinin oturumu doğrudan açılır.
        _cash.HandedOver += receiver => _ = TakeOverAsync(receiver);

        // Ayarlar kaydedilince modül ve profil durumu yeniden başlatmadan uygulanır.
        _settings.Saved += () => _ = RefreshModuleStateAsync();

        // Without a session, this is the startup license screen, and setup or login follows. With
        // a session, the new license's modules are applied and the sale page opens.
        _lic.Continued += () =>
        {
            if (Session is null) _ = ContinueAfterLicenseAsync();
            else
            {
                // Yeni girilen lisansın modülleri hemen uygulansın.
                _ = RefreshModuleStateAsync();
                _ = GoAsync("sale");
            }
        };
    }

    /// <summary>Ana pencere açıldığında çağrılır: önce lisans kapısı, sonra kurulum ya da giriş.</summary>
    public async Task StartAsync()
    {
        ShowNav = false;
        // Without a usable license, the license screen with its continue button is shown and the
        // method returns; login is reached only when Continued fires.
        if (!_gate.Current.HasUsableLicense)
        {
            _lic.Load(showContinue: true);
            Current = _lic;
            Page = "license";
            return;
        }
        await ContinueAfterLicenseAsync();
    }

    private async Task ContinueAfterLicenseAsync()
    {
        // Raised with no session, so every permission-based menu flag reads false on the login
        // screen.
        RaiseNav();
        if (await _auth.HasUsersAsync())
        {
            await _login.LoadAsync();
            Current = _login;
        }
        else
        {
            // Kullanıcı yoksa ilk kurulum ekranı açılır.
            Current = _setup;
        }
    }

    /// <summary>Lisans ekranını açar; oturum yoksa zorunlu lisans ekranı olarak.</summary>
    public async Task ShowLicenseAsync()
    {
        if (Session is not null)
        {
            await GoAsync("license");
            return;
        }
        _lic.Load(showContinue: true);
        Current = _lic;
        Page = "license";
    }

    /// <summary>
    /// The order matters: the previous user is compared before being cleared, and Session is set
    /// before RaiseNav and GoAsync, since GoAsync returns early without a session and the menu
    /// flags depend on it.
    /// </summary>
    private void StartSession(SessionUser u)
    {
        // Önceki oturum başka bir kişininse kasa devri kaydedilir.
        var ended = _previous;
        // No switch is logged when the same person logs back in or when there was no previous
        // user.
        if (ended is not null && ended.Id != u.Id)
            _ = _staffService.LogSwitchAsync(ended, u);
        _previous = null;

        _login.Notice = "";
        // Giriş sesi, uygulamadaki ilk girişte çalınmaz.
        if (_loggedBefore) SoundService.Instance.Play(SoundEvent.StaffSwitched);
        _loggedBefore = true;
        Session = u;
        _sale.Session = u;
        _products.Session = u;
        _stock.Session = u;
        _sales.Session = u;
        _settings.Session = u;
        _staff.Session = u;
        _accounts.Session = u;
        _serials.Session = u;
        _cash.Session = u;
        _reports.Session = u;
        _manage.Session = u;
        _trade.Session = u;
        _finance.Session = u;
        _service.Session = u;
        // Ürün formundaki seri ve garanti alanları lisansa göre açılır.
        _products.SerialLicensed = _gate.HasModule("serial");
        _products.WarrantyLicensed = _gate.HasModule("warranty");
        UserText = u.DisplayName + "\n" + RoleText.Of(u.Role);
        UserName = u.DisplayName;
        UserRole = RoleText.Of(u.Role);
        ShowNav = true;
        RaiseNav();
        _ = RefreshModuleStateAsync();
        // Any status other than Valid, for example expired, opens the license page instead of
        // sale; Allowed lets "license" through.
        _ = GoAsync(_gate.Current.Status == LicenseStatus.Valid ? "sale" : "license");
    }

    /// <summary>Lisans modülleri, rapor kataloğu ve işletme profiline göre açık bölümleri tazeler.</summary>
    public async Task RefreshModuleStateAsync()
    {
        // A report key marks that data exists: "accounts-balance" for accounts and "warranty" for
        // serials.
        var cat = await _catalog.ListAsync();
        var keys = cat.Select(d => d.Key).ToHashSet();
        _hasAccountData = keys.Contains("accounts-balance");
        _hasSerialData = keys.Contains("warranty");
        // İşletme profili ayarlardan okunur; okunamazsa tüm menüler gösterilir.
        try
        {
            // The settings service is resolved from the app container each time this runs, not
            // injected.
            var s = await App.Services.GetRequiredService<ISettingsService>().GetAsync();
            _profile = BusinessProfiles.Find(s.BusinessProfile);
            _showAllMenus = s.ShowAllMenus;
            _products.SizeLabel = _profile.SizeLabel;
            _products.ShowLabelFields = _profile.ShowLabelFields;
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "İşletme profili okunamadı; tüm menüler gösteriliyor");
            // On failure only the profile is reset; _showAllMenus and the product label settings
            // keep their earlier values.
            _profile = BusinessProfiles.Legacy;
        }
        _accounts.Licensed = AccountsLicensed;
        _serials.Licensed = SerialLicensed;
        _products.SerialLicensed = SerialLicensed;
        _products.WarrantyLicensed = _gate.HasModule("warranty");
        // Runs after the licensed flags and profile are updated so the menu re-reads the new
        // state.
        RaiseNav();
    }

    /// <summary>
    /// Returns silently with no session or when Allowed refuses. Page is set before the page loads,
    /// so the mode flags switch even while loading is still running.
    /// </summary>
    [RelayCommand]
    public async Task GoAsync(string page)
    {
        // Oturum yokken ya da yetkisiz bir bölüme geçilmez.
        if (Session is null) return;
        if (!Allowed(page)) return;
        Page = page;
        switch (page)
        {
            case "sale":
                await _sale.RefreshCatalogAsync();
                Current = _sale;
                break;
            case "products":
                await _products.LoadAsync();
                Current = _products;
                break;
            case "stock":
                await _stock.LoadAsync();
                Current = _stock;
                break;
            case "sales":
                await _sales.LoadAsync();
                Current = _sales;
                break;
            case "staff":
                await _staff.LoadAsync();
                Current = _staff;
                break;
            case "accounts":
                await _accounts.LoadAsync();
                Current = _accounts;
                break;
            case "serials":
                await _serials.LoadAsync();
                Current = _serials;
                break;
            case "trade":
                await _trade.LoadAsync();
                Current = _trade;
                break;
            case "finance":
                await _finance.LoadAsync();
                Current = _finance;
                break;
            case "service":
                await _service.LoadAsync();
                Current = _service;
                break;
            case "cash":
                await _cash.LoadAsync();
                Current = _cash;
                break;
            case "reports":
                await _reports.LoadAsync();
                Current = _reports;
                break;
            // Unlike the other cases, Current is set before loading, so the manage screen shows
            // while its data loads.
            case "manage":
                Current = _manage;
                await _manage.LoadAsync();
                break;
            case "settings":
                await _settings.LoadAsync();
                Current = _settings;
                break;
            case "license":
                // Passes true only for a Valid license, the same flag the startup path passes as
                // showContinue.
                _lic.Load(_gate.Current.Status == LicenseStatus.Valid);
                Current = _lic;
                // Lisans değişmiş olabilir; modül durumu tazelenir.
                await RefreshModuleStateAsync();
                break;
        }
        // Runs after every page switch that got past the checks, so the failed-print warning stays
        // current.
        await RefreshPrintStateAsync();
    }

    /// <summary>Raporlar'da gün sonu raporunu seçip bugünün kapanışını açar.</summary>
    private async Task OpenDayEndTodayAsync()
    {
        // Page changes only if GoAsync let the switch through, so checking Page shows whether
        // access was refused.
        await GoAsync("reports");
        // Raporlar'a geçilemediyse (yetki yoksa) durulur.
        if (Page != "reports")
            return;
        // If no report has the "day-end" key, the current selection is kept.
        _reports.Selected = _reports.Reports.FirstOrDefault(r => r.Def.Key == "day-end") ?? _reports.Selected;
        _reports.DayEnd.TodayCommand.Execute(null);
    }

    /// <summary>Son basım işlerinden vazgeçilenleri sayar ve uyarı metnini günceller.</summary>
    public async Task RefreshPrintStateAsync()
    {
        // Only the 200 most recent jobs are counted. Example: 3 failed among them gives "⚠ 3 fiş
        // basılamadı"; none gives an empty string.
        var all = await _print.GetJobsAsync(200);
        var failed = all.Count(j => j.Status == PrintJobStatus.Failed);
        FailedPrints = failed > 0 ? $"⚠ {failed} fiş basılamadı" : "";
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        var u = Session;
        if (u is null) return;

        // The open cart is held before the session ends; the result is the held cart's label, or
        // null when nothing was held.
        var held = await _sale.AutoHoldAsync();
        await _staffService.LogoutAsync(u);
        // Kept so that the next StartSession can log a switch if a different person logs in.
        _previous = u;
        Session = null;
        _sale.Session = null;
        _sale.Customer = null;
        ShowNav = false;
        RaiseNav();
        await _login.LoadAsync();
        // Example: "Ayşe oturumu kapatıldı." followed by the held-cart sentence only when a cart
        // was held.
        _login.Notice = u.DisplayName + " oturumu kapatıldı." + (held is null ? "" : " Açık sepet bekletildi: “" + held + "”.");
        Current = _login;
    }


    /// <summary>Bu kasayı terminal olarak kaydeder ya da kaydını bulur; kayıtlar bu terminale bağlanır.</summary>
    public async Task<TerminalInfo> EnsureTerminalAsync()
    {
        // A device id stored in the config is used when it is not empty; otherwise one is computed
        // from the machine.
        var identity = TerminalConfig.Load(AppPaths.TerminalConfigPath);
        var own = identity.TerminalDeviceId;
        var info = await _terminals.EnsureAsync(own.Length > 0 ? own : DeviceIdentity.Compute(), Environment.MachineName);

        // Sets the process-wide default terminal id, so later records are tied to this terminal.
        TerminalScope.Default = info.Id;
        TerminalName = info.Name;
        return info;
    }

    /// <summary>Yedek geri yüklenince oturum kapatılır, giriş ya da kurulum ekranı yeniden açılır.</summary>
    private async Task AfterRestoreAsync(string message)
    {
        // The restored data may not hold this terminal, so it is found or registered again first.
        // _previous is cleared so no staff switch is logged after a restore.
        await EnsureTerminalAsync();
        _previous = null;
        Session = null;
        _sale.Session = null;
        _sale.Customer = null;
        // Only the sale and manage sessions are cleared here; the other pages get the next user in
        // StartSession.
        _manage.Session = null;
        ShowNav = false;
        RaiseNav();

        // The restored data may have no users, in which case first-time setup opens instead of
        // login.
        if (await _auth.HasUsersAsync())
        {
            await _login.LoadAsync();
            _login.Notice = message;
            Current = _login;
        }
        else
        {
            Current = _setup;
        }
    }

    /// <summary>Kasa devri: açık sepet bekletilir, çıkan kişinin oturumu kapatılır, devralanın oturumu açılır.</summary>
    private async Task TakeOverAsync(SessionUser receiver)
    {
        // Unlike logout, the login screen is skipped and no notice is shown. The held cart's label
        // is discarded, and _previous is set so StartSession logs the switch when the receiver is
        // a different person.
        var ended = Session;
        if (ended is not null)
        {
            await _sale.AutoHoldAsync();
            await _staffService.LogoutAsync(ended);
            _previous = ended;
        }

        // Called even when no session was open, so the receiver is signed in either way.
        StartSession(receiver);
    }
}
