/*
 * Lists terminals from ITerminalService as TerminalLine rows, which format a TerminalInfo for
 * display. A logged-in user can rename, activate or deactivate, or revoke a terminal. Every
 * command needs Session and a selection, calls the service, reloads through LoadAsync and writes a
 * status message; a PosException is shown as an error status instead. Whether this machine is a
 * client is read once from the terminal config at construction, and it gates revocation through
 * CanRevoke. Renaming this machine's own terminal raises ThisRenamed with the new name.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Bir kasa satırı; "bu bilgisayar" ibaresi ayarlı istemcinin kendi kasası için.</summary>
public sealed record TerminalLine(TerminalInfo Info)
{
    public string Name => Info.Name + (Info.IsThis ? "  (bu bilgisayar)" : "");
    /// <summary>Kasaya bağlı bilgisayarın adı.</summary>
    public string Machine => Info.MachineName ?? "";
    public string State => Info.IsActive ? "Etkin" : "Pasif";
    public string OpenShift => Info.OpenShiftBy ?? "Açık kasa yok";
    /// <summary>
    /// Without LastSeenAt the column stays empty; otherwise it shows day.month.year and 24-hour
    /// time.
    /// </summary>
    public string LastSeen => Info.LastSeenAt?.ToString("dd.MM.yyyy HH:mm") ?? "";
}

/// <summary>
/// Kasalar: ad değiştirme, etkinleştirme/pasife alma ve istemcide başka bir kasanın
/// merkez bağlantısını kaldırma.
/// </summary>
public sealed partial class TerminalsViewModel : ObservableObject
{
    private readonly ITerminalService _service;
    private readonly IDialogs _dialogs;
    [ObservableProperty] private TerminalLine? _selected;
    [ObservableProperty] private string _status;
    [ObservableProperty] private bool _statusError;

    public TerminalsViewModel(ITerminalService service, IDialogs dialogs)
    {
        _service = service;
        _dialogs = dialogs;
        Items = [];
        _status = "";
        // Read only here, so IsClient does not follow later changes to the config file while this
        // view model lives.
        IsClient = TerminalConfig.Load(AppPaths.TerminalConfigPath).IsClient;
    }

    public SessionUser? Session { get; set; }

    /// <summary>Bu bilgisayarın kasasının adı değişince yeni adla bildirilir.</summary>
    public event Action<string>? ThisRenamed;

    public ObservableCollection<TerminalLine> Items { get; }
    public bool HasSelection => Selected is not null;
    /// <summary>
    /// No selection or an active terminal shows the deactivate label; only a selected inactive
    /// terminal offers activation.
    /// </summary>
    public string ToggleText => Selected?.Info is { IsActive: false } ? "Etkinleştir" : "Pasife al";
    /// <summary>Bu bilgisayar merkeze bağlı bir istemci mi? Bağlantı kaldırma yalnız istemcide yapılır.</summary>
    public bool IsClient { get; }
    /// <summary>İstemcide ve seçili kasa bu bilgisayarın kendisi değilse bağlantı kaldırılabilir.</summary>
    public bool CanRevoke => IsClient && Selected?.Info is { IsThis: false };

    partial void OnSelectedChanged(TerminalLine? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ToggleText));
        // CanRevoke also depends on Selected, so it is raised together with the other computed
        // properties.
        OnPropertyChanged(nameof(CanRevoke));
    }

    private void Say(string s, bool err = false) { Status = s; StatusError = err; }

    public async Task LoadAsync()
    {
        // The id is captured before Clear so the selection can be restored after the list is
        // rebuilt.
        var keep = Selected?.Info.Id;
        Items.Clear();
        foreach (var t in await _service.ListAsync())
            Items.Add(new TerminalLine(t));
        // Falls back to this computer's own terminal when the previous one is gone or nothing was
        // selected; if neither exists, Selected becomes null.
        Selected = Items.FirstOrDefault(l => l.Info.Id == keep)
            ?? Items.FirstOrDefault(l => l.Info.IsThis);
    }

    [RelayCommand]
    private async Task RenameAsync()
    {
        var user = Session;
        if (user is null || Selected is not { } line) return;
        var name = _dialogs.Prompt("Kasa adını değiştir",
            "Kasa adı (fişlerde ve raporlarda görünür):", line.Info.Name);
        // Cancelling, entering a blank name or entering the same name after trimming does nothing.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == line.Info.Name) return;
        try
        {
            await _service.RenameAsync(line.Info.Id, name, user);
            // Raised only after the service accepted the rename and before the reload, and it
            // carries the trimmed name.
            if (line.Info.IsThis) ThisRenamed?.Invoke(name.Trim());
            await LoadAsync();
            Say($"Kasa adı “{name.Trim()}” olarak değiştirildi.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task RevokeAsync()
    {
        var user = Session;
        // CanRevoke is checked again so the command does nothing when this machine is not a
        // client, or for its own terminal, even if it is invoked directly.
        if (user is null || Selected is not { } line || !CanRevoke) return;
        if (!_dialogs.Confirm("Kasa bağlantısı kaldırılsın mı?",
                $"{line.Info.Name} ({line.Info.MachineName}) merkeze artık bağlanamaz ve pasife alınır; lisanstaki kasa hakkı boşalır.\n\nKasanın satış ve kasa kayıtları silinmez. Yeniden kullanmak için kasayı etkinleştirip o bilgisayarda yeniden eşleştirin."))
            return;
        try
        {
            await _service.RevokeAsync(line.Info.Id, user);
            await LoadAsync();
            // line still refers to the row captured before LoadAsync, so the message uses the name
            // the user confirmed.
            Say($"{line.Info.Name} kasasının merkez bağlantısı kaldırıldı.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task ToggleAsync()
    {
        var user = Session;
        if (user is null || Selected is not { } line) return;
        try
        {
            // Unlike revoke, toggling asks for no confirmation.
            await _service.SetActiveAsync(line.Info.Id, !line.Info.IsActive, user);
            await LoadAsync();
            // line holds the state from before the toggle: IsActive true means the terminal has
            // just been deactivated.
            Say(line.Info.IsActive ? $"{line.Info.Name} pasife alındı." : $"{line.Info.Name} etkinleştirildi.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }
}
