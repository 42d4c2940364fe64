/*
 * Builds the back-office navigation from the signed-in user's permissions and swaps the displayed
 * editor as sections are picked. Setting Session pushes the user into every child view model, then
 * rebuilds Sections in a fixed order. Changing Selected, by click, through LoadAsync or through
 * OpenAsync, runs ShowAsync. ShowAsync puts the matching child view model in Content and then
 * reloads it, so an editor is refreshed every time it is opened. The devices editor can jump to
 * the scales section through a callback wired in the constructor.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CalleLix.Application;
using CalleLix.Desktop.Services;

namespace CalleLix.Desktop.ViewModels;

/// <summary>One left-nav item.</summary>
public sealed record ManageSection(string Key, string Name, string Hint);

/// <summary>Back-office shell: sections are shown only when the user's role carries the
/// permission, and switching loads each editor each time it's opened.</summary>
public sealed partial class ManageViewModel : ObservableObject
{
    /// <summary>
    /// Read once when the view model is built, so a later change to the terminal config file does
    /// not show or hide the "merkez" section until a new instance is created.
    /// </summary>
    private readonly bool _isClient = TerminalConfig.Load(AppPaths.TerminalConfigPath).IsClient;
    public OverviewViewModel Overview { get; }
    public CategoriesViewModel Categories { get; }
    public TerminalsViewModel Terminals { get; }
    public AuditViewModel Audit { get; }
    public BackupViewModel Backup { get; }
    public DevicesViewModel Devices { get; }
    public CampaignsViewModel Campaigns { get; }
    public MerkezViewModel Merkez { get; }
    public BranchViewModel Branch { get; }
    public TransfersViewModel Transfers { get; }
    public ScalesViewModel Scales { get; }

    /// <summary>
    /// The key of the selected section decides which child view model ShowAsync displays; null
    /// shows nothing new.
    /// </summary>
    [ObservableProperty] private ManageSection? selected;
    /// <summary>
    /// Holds whichever child view model the view renders, or null when no section has been shown
    /// since the last session change.
    /// </summary>
    [ObservableProperty] private object? content;
    private SessionUser? _session;

    public ObservableCollection<ManageSection> Sections { get; } = new();

    public ManageViewModel(OverviewViewModel overview, CategoriesViewModel categories,
                           TerminalsViewModel terminals, AuditViewModel audit,
                           BackupViewModel backup, DevicesViewModel devices,
                           CampaignsViewModel campaigns, MerkezViewModel merkez,
                           BranchViewModel branch, TransfersViewModel transfers,
                           ScalesViewModel scales)
    {
        Overview = overview; Categories = categories; Terminals = terminals;
        Audit = audit; Backup = backup; Devices = devices; Campaigns = campaigns;
        Merkez = merkez; Branch = branch; Transfers = transfers; Scales = scales;
        // Lets the devices editor open the scales section; if the current role lacks
        // DeviceSettings, OpenAsync finds no "scales" entry and does nothing.
        devices.OpenScales = () => OpenAsync("scales");
    }

    /// <summary>Whether this role has any sections at all.</summary>
    public static bool HasAny(SessionUser u) =>
        u.Can(Permission.ViewReports) || u.Can(Permission.ChangePrice)
        || u.Can(Permission.DeviceSettings) || u.Can(Permission.ViewAudit)
        || u.Can(Permission.Backup);

    /// <summary>Set when the session changes: rebuild the nav from the role's permissions.</summary>
    public SessionUser? Session
    {
        get => _session;
        set
        {
            // Every child receives the same session, including null on sign-out, before the
            // navigation is rebuilt.
            _session = value;
            Overview.Session = value; Categories.Session = value;
            Terminals.Session = value; Audit.Session = value; Backup.Session = value;
            Devices.Session = value; Campaigns.Session = value; Merkez.Session = value;
            Branch.Session = value; Transfers.Session = value; Scales.Session = value;
            Sections.Clear();
            // Clearing Selected runs ShowAsync with a null key, which matches no case, so Content
            // is then reset explicitly.
            Selected = null;
            Content = null;
            // On sign-out the list stays empty and nothing is selected.
            if (value is null) return;
            if (value.Can(Permission.ViewReports))
                Sections.Add(new("overview", "Genel bakış", "Bugünün satışı, kasalar, uyarılar"));
            if (value.Can(Permission.ChangePrice))
                Sections.Add(new("categories", "Kategoriler", "Ad, sıra, etkin / pasif"));
            if (value.Can(Permission.ChangePrice))
                Sections.Add(new("campaigns", "Kampanyalar", "Yüzde, adet başı, X al Y öde"));
            if (value.Can(Permission.DeviceSettings))
                Sections.Add(new("terminals", "Kasalar", "Kasa adları ve durumları"));
            if (value.Can(Permission.DeviceSettings))
                Sections.Add(new("devices", "Donanım", "Yazıcı, çekmece, barkod okuyucu"));
            if (value.Can(Permission.DeviceSettings))
                Sections.Add(new("scales", "Teraziler", "Canlı tartım, etiket barkodu, simülatör"));
            if (value.Can(Permission.StockChange))
                Sections.Add(new("transfers", "Şube transferleri", "Şubeler arası ürün gönderme / teslim alma"));
            if (value.Can(Permission.DeviceSettings))
                Sections.Add(new("branch", "Şube ve genel merkez", "Şube kimliği, genel merkeze gönderim"));
            // The "merkez" entry also requires the client flag read at construction; either of the
            // two permissions is enough.
            if (_isClient && (value.Can(Permission.LicenseSettings) || value.Can(Permission.DeviceSettings)))
                Sections.Add(new("merkez", "Merkez ve lisans", "Merkez lisansı, kasa bağlantıları"));
            if (value.Can(Permission.ViewAudit))
                Sections.Add(new("audit", "İşlem kayıtları", "Kim, ne zaman, ne yaptı"));
            if (value.Can(Permission.Backup))
                Sections.Add(new("backup", "Yedekleme", "Yedek al, doğrula, geri yükle"));
        }
    }

    public async Task LoadAsync()
    {
        // Selecting the first section raises OnSelectedChanged, which shows it. With no sections,
        // Selected stays null and nothing loads. Otherwise the current section is reloaded.
        if (Selected == null) Selected = Sections.FirstOrDefault();
        else await ShowAsync();
    }

    /// <summary>Jump straight to a named section.</summary>
    public async Task OpenAsync(string key)
    {
        // The key must match exactly; a section hidden for this role is treated the same as an
        // unknown key.
        var section = Sections.FirstOrDefault(x => x.Key == key);
        if (section == null) return;
        // Assigning the same section again would not raise a change, so the editor is reloaded
        // directly.
        if (Selected == section) await ShowAsync();
        else Selected = section;
    }

    /// <summary>
    /// The returned task is discarded, so the setter does not wait for the editor's load to finish.
    /// </summary>
    partial void OnSelectedChanged(ManageSection? value) => _ = ShowAsync();

    private async Task ShowAsync()
    {
        // Content is set before the load is awaited, so the view switches at once and fills in
        // when loading completes.
        switch (Selected?.Key)
        {
            case "overview": Content = Overview; await Overview.LoadAsync(); break;
            case "categories": Content = Categories; await Categories.LoadAsync(); break;
            case "campaigns": Content = Campaigns; await Campaigns.LoadAsync(); break;
            case "merkez": Content = Merkez; await Merkez.LoadAsync(); break;
            case "branch": Content = Branch; await Branch.LoadAsync(); break;
            case "transfers": Content = Transfers; await Transfers.LoadAsync(); break;
            case "terminals": Content = Terminals; await Terminals.LoadAsync(); break;
            case "devices": Content = Devices; await Devices.LoadAsync(); break;
            case "scales": Content = Scales; await Scales.LoadAsync(); break;
            case "audit": Content = Audit; await Audit.LoadAsync(); break;
            case "backup": Content = Backup; await Backup.LoadAsync(); break;
        }
    }
}
