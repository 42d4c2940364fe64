/*
 * Backs the central-server admin screen: it loads a MerkezStatus through the admin service, keeps
 * it in Status, and turns it into license text, seat counts and a list of terminal rows for
 * binding. Each command checks the session's permission, calls the admin or terminal service, then
 * reloads the status and reports the outcome through Say. Session must be set before LoadAsync or
 * any command does anything. Derived display properties are refreshed only through the change
 * hooks at the end, so a new derived property must be added to Props or to a hook.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Licensing;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Read-only display wrapper around one terminal row; each property formats a raw field, and "—"
/// stands in for a missing timestamp or open-shift user.
/// </summary>
public sealed record MerkezTerminalLine(MerkezTerminalRow Row)
{
    public string Name => Row.Name + (Row.IsThis ? "  (bu bilgisayar)" : "");
    public string Machine => Row.MachineName ?? "";
    public string Link => Row.Paired ? "Bağlı" : "Bağlı değil";
    public string State => Row.IsActive ? "Etkin" : "Pasif";
    public string LastSeen => Row.LastSeenAt?.ToString("dd.MM.yyyy HH:mm") ?? "—";
    public string OpenShift => Row.OpenShiftBy ?? "—";
    public bool Paired => Row.Paired;
}

/// <summary>Merkez'in tek ekranı: lisans, kasa (terminal) hakkı ve kasaları yönetme, aktivasyon isteği.</summary>
public sealed partial class MerkezViewModel : ObservableObject
{
    private readonly IMerkezAdminService admin;
    private readonly ITerminalService terminals;
    private readonly IDialogs dialogs;

    public MerkezViewModel(IMerkezAdminService admin, ITerminalService terminals, IDialogs dialogs)
    {
        this.admin = admin;
        this.terminals = terminals;
        this.dialogs = dialogs;
        Items = new ObservableCollection<MerkezTerminalLine>();
        Message = "";
        RequestText = "";
    }

    public SessionUser? Session { get; set; }
    public ObservableCollection<MerkezTerminalLine> Items { get; }

    [ObservableProperty] private MerkezStatus? status;
    [ObservableProperty] private MerkezTerminalLine? selected;
    [ObservableProperty] private string message;
    [ObservableProperty] private bool messageError;
    [ObservableProperty] private string requestText;

    /// <summary>
    /// Short accessor used by the license properties; null while no status is loaded, which makes
    /// them show empty text or "—".
    /// </summary>
    private Application.LicenseInfo? L => Status?.License;

    /// <summary>
    /// Any status not listed, including future enum values, falls through to the generic invalid
    /// text.
    /// </summary>
    public string LicenseState => L is null ? "" : L.Status switch
    {
        Licensing.LicenseStatus.Valid => L.IsTestLicense ? "Geçerli (TEST lisansı — ticari kullanım için değil)" : "Geçerli",
        Licensing.LicenseStatus.Expired => "Süresi dolmuş — yeni satış kapalı",
        Licensing.LicenseStatus.Missing => "Merkezde lisans yok — kasalar bağlanamaz",
        Licensing.LicenseStatus.DeviceMismatch => "Lisans başka bilgisayar için",
        Licensing.LicenseStatus.NotYetValid => "Lisans henüz başlamadı",
        _ => "Geçersiz lisans",
    };
    public bool LicenseOk => L?.Status == Licensing.LicenseStatus.Valid;
    /// <summary>
    /// LicenseOk and LicenseBad are both false when no license info is loaded, so neither banner
    /// shows before the first load.
    /// </summary>
    public bool LicenseBad => L is not null && L.Status != Licensing.LicenseStatus.Valid;
    public string LicenseNo => L?.LicenseNo ?? "—";
    public string Customer => L?.CustomerName ?? "—";
    public string LicenseType => L?.TypeName ?? "—";
    /// <summary>
    /// The end shown is one day before the local ExpiresAt, so the last full valid day is displayed
    /// rather than the expiry instant; a null ExpiresAt reads as unlimited.
    /// </summary>
    public string Validity => L is null ? "" : (L.ValidFrom is { } from ? from.ToLocalTime().ToString("dd.MM.yyyy") : "—") + " – "
                                               + (L.ExpiresAt is { } to ? to.ToLocalTime().AddDays(-1).ToString("dd.MM.yyyy") : "süresiz")
                                               + (L.DaysLeft is int d ? $" · {d} gün kaldı" : "");
    /// <summary>
    /// Already negative DaysLeft also counts as soon, since only the upper bound of 30 is checked.
    /// </summary>
    public bool ExpiresSoon => L?.DaysLeft is int n && n <= 30;
    /// <summary>
    /// A MaxDevices of zero or below means unlimited; for example 3 paired of 5 allowed gives "3 /
    /// 5 kasa bağlı".
    /// </summary>
    public string Seats => Status is null ? "" : Status.MaxDevices <= 0
        ? $"{Status.PairedCount} kasa bağlı (sınırsız)"
        : $"{Status.PairedCount} / {Status.MaxDevices} kasa bağlı";
    public bool SeatsFull => Status?.SeatsFull == true;
    public string Server => Status is null ? "" : Status.MachineName + " · CalleLix Merkez " + Status.ServerVersion;
    public string DeviceId => L?.DeviceId ?? "";
    public string PairingCode => string.IsNullOrEmpty(Status?.PairingCode) ? "—" : Status!.PairingCode!;

    /// <summary>
    /// Session is a plain property that raises no change notice, so these two are re-read only when
    /// Status changes and they are raised through Props.
    /// </summary>
    public bool CanLicense => Session?.Can(Permission.LicenseSettings) ?? false;
    public bool CanDevices => Session?.Can(Permission.DeviceSettings) ?? false;
    /// <summary>
    /// Revoking needs a paired row that is not this computer, while toggling only excludes this
    /// computer.
    /// </summary>
    public bool CanRevoke => CanDevices && Selected is { Row.IsThis: false } sel && sel.Row.Paired;
    public bool CanToggle => CanDevices && Selected is { Row.IsThis: false };
    public string ToggleText => Selected?.Row.IsActive == false ? "Etkinleştir" : "Pasife al";
    public bool HasRequest => RequestText.Length > 0;

    /// <summary>
    /// Every name whose value depends on Status or Session; OnStatusChanged raises all of them at
    /// once.
    /// </summary>
    static readonly string[] Props =
    {
        nameof(LicenseState), nameof(LicenseOk), nameof(LicenseBad), nameof(LicenseNo), nameof(Customer),
        nameof(LicenseType), nameof(Validity), nameof(ExpiresSoon), nameof(Seats), nameof(SeatsFull),
        nameof(Server), nameof(DeviceId), nameof(PairingCode), nameof(CanLicense), nameof(CanDevices)
    };

    /// <summary>
    /// Shared message sink: later calls overwrite earlier text, so the last Say in a command wins.
    /// </summary>
    private void Say(string s, bool err = false) { Message = s; MessageError = err; }

    public async Task LoadAsync()
    {
        if (Session is null) return;
        try { Apply(await admin.GetStatusAsync(Session)); }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    /// <summary>
    /// Remembers the selected row's Id before rebuilding Items, then reselects by Id; if that
    /// terminal is gone, Selected becomes null. Setting Status first refreshes the license
    /// properties before the list changes.
    /// </summary>
    private void Apply(MerkezStatus s)
    {
        var keep = Selected?.Row.Id;
        Status = s;
        Items.Clear();
        foreach (var t in s.Terminals) Items.Add(new MerkezTerminalLine(t));
        Selected = Items.FirstOrDefault(i => i.Row.Id == keep);
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        if (Session is null || !CanLicense) return;
        var path = dialogs.PickFile("CalleLix lisansı (*.kposlic;*.txt)|*.kposlic;*.txt|Tüm dosyalar|*.*");
        if (path is null) return;
        await InstallFromAsync(path, Session);
    }

    /// <summary>
    /// Files over 64,000 bytes are refused before reading. The success message reads Seats after
    /// Apply, so it shows the new license's seat count.
    /// </summary>
    public async Task InstallFromAsync(string path, SessionUser u)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > 64_000) { Say("Lisans dosyası okunamadı veya çok büyük.", true); return; }
            var status = await admin.InstallLicenseAsync(await File.ReadAllTextAsync(path), u);
            Apply(status);
            Say($"Merkez lisansı yüklendi: {status.License.LicenseNo} · {Seats}. Önceki lisans merkezde geçmiş klasöründe saklandı.", false);
        }
        catch (PosException ex) { Say(ex.Message, true); await LoadAsync(); }
        catch (IOException ex) { Say("Lisans dosyası okunamadı: " + ex.Message, true); }
    }

    [RelayCommand]
    private async Task RequestAsync()
    {
        if (Session is null || !CanLicense) return;
        try
        {
            // RequestText is set before the save dialog, so the request stays visible and copyable
            // even if saving is cancelled.
            RequestText = await admin.CreateActivationRequestAsync(Session);
            var path = dialogs.SaveFile($"merkez-aktivasyon-{DateTime.Now:yyyyMMdd}.kposreq", "Aktivasyon isteği (*.kposreq)|*.kposreq");
            if (path is not null)
            {
                await File.WriteAllTextAsync(path, RequestText);
                Say($"Aktivasyon isteği kaydedildi: {path}. Dosyayı Quadano'e iletin (destek@satici.example · 0000 000 00 00); gelen lisansı buradan yükleyin.");
            }
            else Say("Aktivasyon isteği aşağıda; kopyalayıp Quadano'e iletin (destek@satici.example · 0000 000 00 00).");
        }
        catch (PosException ex) { Say(ex.Message, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say("Aktivasyon isteği kaydedilemedi: " + ex.Message, true); }
    }

    [RelayCommand]
    private async Task RenewCodeAsync()
    {
        if (Session is null || !CanDevices) return;
        if (!dialogs.Confirm("Eşleştirme kodu yenilensin mi?", "Eski kodla artık yeni kasa bağlanamaz. Bağlı kasalar etkilenmez.")) return;
        // LoadAsync must finish before PairingCode is read, or the message would show the old
        // code.
        try { await admin.RenewPairingCodeAsync(Session); await LoadAsync(); Say("Yeni eşleştirme kodu: " + PairingCode); }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task RevokeAsync()
    {
        if (Session is null || Selected?.Row is not { } r || !CanRevoke) return;
        if (!dialogs.Confirm("Kasa bağlantısı kaldırılsın mı?", $"{r.Name} merkeze artık bağlanamaz ve pasife alınır; lisanstaki kasa hakkı boşalır. Kayıtları silinmez.")) return;
        // r was captured before LoadAsync replaces Items, so the message still names the revoked
        // terminal even if Selected is cleared.
        try { await terminals.RevokeAsync(r.Id, Session); await LoadAsync(); Say($"{r.Name} kasasının merkez bağlantısı kaldırıldı."); }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task ToggleAsync()
    {
        if (Session is null || Selected?.Row is not { } r || !CanToggle) return;
        try
        {
            await terminals.SetActiveAsync(r.Id, !r.IsActive, Session);
            await LoadAsync();
            // r.IsActive is the value from before the toggle, so a previously active terminal
            // reports that it was made passive.
            Say(r.IsActive ? $"{r.Name} pasife alındı." : $"{r.Name} etkinleştirildi; o bilgisayarda eşleştirme kodu ile yeniden bağlanabilir.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    partial void OnStatusChanged(MerkezStatus? value) { foreach (var p in Props) OnPropertyChanged(p); }
    /// <summary>
    /// The command flags and button text depend on the selected row, so they are re-raised whenever
    /// the selection changes.
    /// </summary>
    partial void OnSelectedChanged(MerkezTerminalLine? value) { OnPropertyChanged(nameof(CanRevoke)); OnPropertyChanged(nameof(CanToggle)); OnPropertyChanged(nameof(ToggleText)); }
    partial void OnRequestTextChanged(string value) => OnPropertyChanged(nameof(HasRequest));
}

/// <summary>
/// One-way binding converter: only a non-empty string is Visible; null, empty or any non-string
/// value collapses. ConvertBack leaves the source untouched.
/// </summary>
public sealed class NonEmptyToVisibility : System.Windows.Data.IValueConverter
{
    public static readonly NonEmptyToVisibility Instance = new();

    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is string s && s.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
}
