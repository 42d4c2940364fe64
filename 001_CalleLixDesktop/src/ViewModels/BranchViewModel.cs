/*
 * Shows this install's branch identity from IBranchService and offers commands to rename the
 * branch, enroll it with a head-office URL and code, and push pending records. Identity is the one
 * source of state: each service call replaces it. OnIdentityChanged then refreshes every derived
 * display property and copies Code and Name into the editable fields. Saving and enrolling need
 * Session and return silently without it. IsBusy keeps enroll and sync from overlapping, and Say
 * sends status or error text to Message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

/// <summary>"Branch" — this install's joint to the head office.</summary>
public sealed partial class BranchViewModel : ObservableObject
{
    private readonly IBranchService _svc;

    public BranchViewModel(IBranchService service) { _svc = service; }

    public SessionUser? Session { get; set; }

    [ObservableProperty] private BranchIdentity? identity;

    public bool Enrolled => Identity?.Enrolled ?? false;
    public bool NotEnrolled => !Enrolled;

    [ObservableProperty] private string code = "";
    [ObservableProperty] private string name = "";

    [ObservableProperty] private string hqUrl = "";
    [ObservableProperty] private string enrollCode = "";
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool messageError;
    [ObservableProperty] private bool isBusy;

    public string BranchId => Identity?.Id.ToString().ToUpperInvariant() ?? "";

    /// <summary>
    /// The first matching case wins: not enrolled, then a non-empty LastError, then Pending above
    /// zero. For example, an enrolled identity with no error and Pending 3 gets the waiting-count
    /// text.
    /// </summary>
    public string SyncState => Identity is null ? "" : Identity switch
    {
        { Enrolled: false } => "Genel merkeze kayıtlı değil — veriler yalnızca bu şubede",
        { LastError: { Length: > 0 } e } => "Gönderim sorunu: " + e,
        { Pending: > 0 } => $"{Identity.Pending} kayıt gönderilmeyi bekliyor",
        _ => "Güncel — bütün kayıtlar gönderildi"
    };

    /// <summary>
    /// True only when the branch is enrolled and has a non-empty error; an unenrolled branch is
    /// never flagged.
    /// </summary>
    public bool SyncBad => Identity is { Enrolled: true, LastError.Length: > 0 };

    public string LastSync => Identity?.LastSyncAt is { } t
        ? t.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
        : "—";

    public string HqAddress => Identity?.HqUrl ?? "—";
    public string Pending => Identity?.Pending.ToString() ?? "0";

    public bool CanEdit => Session?.Can(Permission.DeviceSettings) ?? false;

    partial void OnIdentityChanged(BranchIdentity? value)
    {
        // These properties are computed from Identity and raise no change events of their own, so
        // without this list the bound view would keep showing stale values.
        foreach (var p in new[] { nameof(Enrolled), nameof(NotEnrolled), nameof(BranchId), nameof(SyncState),
                                  nameof(SyncBad), nameof(LastSync), nameof(HqAddress), nameof(Pending), nameof(CanEdit) })
            OnPropertyChanged(p);
        // When Identity becomes null, the edit fields keep their previous text.
        if (value is not null)
        {
            Code = value.Code;
            Name = value.Name;
        }
    }

    private void Say(string s, bool err = false) { Message = s; MessageError = err; }

    public async Task LoadAsync()
    {
        // A failed load leaves Identity unchanged and shows the error.
        try { Identity = await _svc.GetAsync(); }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task SaveNameAsync()
    {
        if (Session is null) return;
        try
        {
            Identity = await _svc.SetNameAsync(Code, Name, Session);
            Say("Şube bilgisi kaydedildi.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task EnrollAsync()
    {
        // Enroll and sync share IsBusy, so neither can start while the other is running.
        if (Session is null || IsBusy) return;
        IsBusy = true;
        Say("Genel merkeze bağlanılıyor…");
        try
        {
            Identity = await _svc.EnrollAsync(HqUrl, EnrollCode, Session);
            // The enrollment code is cleared only after success; on failure it stays for a retry.
            EnrollCode = "";
            Say($"Şube genel merkeze kaydedildi: {Identity!.Code} — {Identity.Name}. "
                + (Identity.Pending > 0
                    ? $"Mevcut veriler gönderildi; {Identity.Pending} kayıt bekliyor."
                    : "Mevcut veriler gönderildi."));
        }
        catch (PosException ex) { Say(ex.Message, true); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SyncAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        Say("Gönderiliyor…");
        try
        {
            var r = await _svc.SyncNowAsync();
            // Identity is reloaded whether or not the sync reported an error, so Pending and
            // LastError reflect this attempt. It is not reloaded if SyncNowAsync throws.
            Identity = await _svc.GetAsync();
            if (r.Error != null)
                Say(r.Error + (r.Pending > 0 ? $" ({r.Pending} kayıt şubede bekliyor; veri kaybolmaz.)" : ""), true);
            else
                Say(r.Sent > 0 ? $"{r.Sent} kayıt gönderildi." : "Gönderilecek yeni kayıt yok.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
        finally { IsBusy = false; }
    }
}
