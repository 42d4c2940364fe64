/*
 * A view model for a staff-management screen. It loads staff rows from IStaffService and filters
 * them into Rows by search text, role and active state. The selected row is bound into an edit
 * form with a role, an active flag and a permission checklist. Selecting a row fills the form and
 * starts an activity load, while save, PIN removal and active toggling call the service with the
 * session user and then reload. _id is the shared state: it names the record being edited (null
 * means a new record) and keeps the selection across reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// «Personel ve yetkiler»: liste · ekle · düzenle · şifre/PIN sıfırla · rol · yetki menüsü · aktif/pasif ·
/// son aktivite (satışlar, vardiyalar, tarihçe).
/// </summary>
public sealed partial class StaffViewModel : ObservableObject
{
    private readonly IStaffService _staff;

    /// <summary>Rol seçenekleri.</summary>
    public static Option<Role>[] Roles { get; } =
    [
        new(Role.Cashier, "Kasiyer"), new(Role.Manager, "Müdür"), new(Role.Owner, "Yönetici"),
    ];

    private readonly IDialogs _dialogs;

    /// <summary>Oturum sahibi.</summary>
    public SessionUser? Session { get; set; }

    /// <summary>Satır arama + rol/durum süzgeci.</summary>
    [ObservableProperty] private string listSearch = "";
    /// <summary>
    /// -1 turns the role filter off; any other value is compared with the integer value of the
    /// row's Role.
    /// </summary>
    [ObservableProperty] private int roleFilter = -1;     // -1 · Tümü | Role değeri
    [ObservableProperty] private int activeFilter = 1;    // -1 · Tümü | 1 · aktif | 0 · pasif

    public ObservableCollection<StaffListItem> Rows { get; } = [];
    public IReadOnlyList<Choice<int>> RoleOptions { get; } =
    [
        new(-1, "Tüm roller"), new(3, "İşletme sahibi"), new(2, "Yönetici"), new(1, "Kasiyer"),
    ];
    public IReadOnlyList<Choice<int>> ActiveOptions { get; } =
        [new(1, "Aktif"), new(0, "Pasif"), new(-1, "Aktif ve pasif")];
    [ObservableProperty] private bool isListEmpty;
    [ObservableProperty] private string listSummary = "";
    /// <summary>
    /// The full result of ListAsync; Rows is only the filtered projection of it, rebuilt by
    /// ApplyList.
    /// </summary>
    private List<StaffRow> _all = [];
    /// <summary>
    /// Id of the record the form edits; null puts the form in new-record mode and drives IsNew and
    /// every label that depends on it.
    /// </summary>
    private Guid? _id;
    [ObservableProperty] private StaffListItem? selected;

    /// <summary>Süzgeçleri uygular; önceki seçim (yoksa oturum sahibi, yoksa ilk satır) yeniden seçilir.</summary>
    private void ApplyList()
    {
        // The search text and each row's name plus username are normalized the same way, and an
        // empty key matches every row.
        var key = TextNormalizer.Normalize(ListSearch);
        var shown = _all.Where(r =>
            (key.Length == 0 || TextNormalizer.Normalize(r.DisplayName + " " + r.Username).Contains(key))
            && (RoleFilter < 0 || (int)r.Role == RoleFilter)
            && (ActiveFilter < 0 || r.IsActive == (ActiveFilter == 1))).ToList();
        // The current pick is captured before Rows is rebuilt. When nothing is selected, the
        // edited record's id is used instead.
        var keep = Selected?.Row.Id ?? _id;

        Rows.Clear();
        foreach (var r in shown) Rows.Add(new StaffListItem(r));
        // Fallback order is the same record, then the session user's row, then the first row, or
        // null when nothing is shown. Setting Selected runs OnSelectedChanged, which refills the
        // form.
        Selected = Rows.FirstOrDefault(r => r.Row.Id == keep)
                   ?? Rows.FirstOrDefault(r => r.Row.Id == Session?.Id)
                   ?? Rows.FirstOrDefault();
        IsListEmpty = shown.Count == 0;
        // The inactive count is taken over all rows, not the shown ones: 8 of 12 shown with 3
        // inactive gives "8 / 12 personel · 3 pasif".
        ListSummary = $"{shown.Count} / {_all.Count} personel" + (_all.Count(r => !r.IsActive) is var p and > 0 ? $" · {p} pasif" : "");
    }

    partial void OnListSearchChanged(string value) => ApplyList();
    partial void OnRoleFilterChanged(int value) => ApplyList();
    partial void OnActiveFilterChanged(int value) => ApplyList();

    partial void OnSelectedChanged(StaffListItem? value)
    {
        // A null selection, from an empty list or New, leaves the form as it is.
        if (value == null) return;
        // The activity load is not awaited; LoadActivityAsync itself discards results that arrive
        // after the selection has moved on.
        Fill(value.Row); _ = LoadActivityAsync();
    }

    [ObservableProperty] private string username = "", displayName = "";
    [ObservableProperty] private Role role = Role.Cashier;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private bool customPermissions;
    public ObservableCollection<PermCheck> Perms { get; } = new(Permissions.All.Select(p => new PermCheck(p, Permissions.Names[p])));

    partial void OnRoleChanged(Role value)
    {
        // A role change resets the checklist to that role's defaults unless custom permissions are
        // on. Owner always forces custom off and applies defaults.
        if (!CustomPermissions || value == Role.Owner)
        {
            if (value == Role.Owner) CustomPermissions = false;
            SetChecks(Permissions.Defaults(value));
        }
        RaiseForm();
    }

    partial void OnIsActiveChanged(bool value) => OnPropertyChanged(nameof(ToggleActiveText));

    partial void OnCustomPermissionsChanged(bool value)
    {
        // Turning custom off reverts to the current role's defaults, while turning it on keeps the
        // current checks as the starting point.
        if (!value) SetChecks(Permissions.Defaults(Role));
        RaiseForm();
    }

    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;

    // Son aktivite — seçili personelin satış/vardiya/işlem tarihçesi.
    [ObservableProperty] private string activitySummary = "";
    public ObservableCollection<SaleRow> RecentSales { get; } = [];
    public ObservableCollection<StaffShiftRow> Shifts { get; } = [];
    public ObservableCollection<AuditRow> History { get; } = [];

    public StaffViewModel(IStaffService staff, IDialogs dialogs) { _staff = staff; _dialogs = dialogs; }

    // Şifre/PIN girişleri (bildirim yayınlamayan ayrı property'ler).
    public string NewPassword { get; set; } = "";
    public string NewPin { get; set; } = "";
    public event Action? SecretsCleared;

    public bool IsNew => _id == null;
    public string FormTitle => IsNew ? "Yeni personel" : "Personeli düzenle";
    public string PasswordLabel => IsNew ? "Şifre (en az 6 karakter)" : "Yeni şifre (değiştirmek için)";
    /// <summary>
    /// HasPin comes from the loaded row, so a PIN typed but not yet saved does not change this
    /// label.
    /// </summary>
    public string PinLabel => IsNew ? "PIN (isteğe bağlı, 4–6 rakam)"
        : (Selected?.Row.HasPin ?? false ? "Yeni PIN (mevcut PIN tanımlı)" : "PIN (tanımlı değil)");
    public bool CanRemovePin => Selected?.Row.HasPin ?? false;
    public bool PermsEditable => CustomPermissions && Role != Role.Owner;
    public bool CanCustomize => Role != Role.Owner;
    public string ToggleActiveText => IsActive ? "Pasife al" : "Aktifleştir";
    /// <summary>Bir kayıt açıkken alt formda işlem düğmeleri anlamlı (boş satırdayken yok).</summary>
    public bool HasSelection => !IsNew;

    private void Say(string s, bool err = false) { Status = s; StatusError = err; }

    /// <summary>
    /// The computed form properties raise no notifications of their own, so this must run after
    /// _id, Role, CustomPermissions or the selection changes.
    /// </summary>
    private void RaiseForm()
    {
        foreach (var p in new[] { nameof(IsNew), nameof(FormTitle), nameof(PasswordLabel), nameof(PinLabel),
            nameof(CanRemovePin), nameof(PermsEditable), nameof(CanCustomize), nameof(ToggleActiveText), nameof(HasSelection) })
            OnPropertyChanged(p);
    }

    private void SetChecks(IReadOnlySet<Permission> set)
    {
        // Each box ends up checked exactly when its permission is in the set; anything already
        // ticked but absent from the set is cleared.
        foreach (var c in Perms) c.IsChecked = set.Contains(c.Permission);
    }

    public async Task LoadAsync()
    {
        var keep = _id;                       // seçilmiş personel — yeniden yüklemede korunur
        _all = await _staff.ListAsync();
        // Düzenlenen kayıt pasifse ve «aktif» süzgeci duruyorsa süzgeç serbest bırakılır; aksi hâlde kayıt görünmezdi.
        var keepRow = _all.FirstOrDefault(r => r.Id == keep);
        // Example: editing an inactive record while the filter shows only active rows switches it
        // to -1. That assignment already runs ApplyList through OnActiveFilterChanged, before the
        // explicit call below.
        if (keepRow is { IsActive: false } && ActiveFilter == 1) ActiveFilter = -1;
        ApplyList();
        // Görünür satırlarda eski seçim varsa onu geri yükle.
        var keepItem = Rows.FirstOrDefault(r => r.Row.Id == keep);
        // Reassigning Selected to the new item instance runs Fill again, so the form and the
        // secret inputs are reset from the fresh data.
        if (keepItem != null) Selected = keepItem;
    }

    private void Fill(StaffRow r)
    {
        // CustomPermissions is set before Role so that OnRoleChanged leaves custom sets alone. The
        // final SetChecks then overwrites whatever the change handlers applied.
        _id = r.Id; Username = r.Username; DisplayName = r.DisplayName; CustomPermissions = r.CustomPermissions;
        Role = r.Role; IsActive = r.IsActive; SetChecks(r.Permissions);
        NewPassword = ""; NewPin = ""; SecretsCleared?.Invoke();
        RaiseForm();
    }

    /// <summary>Seçili personelin son aktivitesi: 30 günlük özet (<see cref="IStaffService.ActivityAsync"/>) +
    /// satışlar + vardiyalar + 150 satırlık denetim tarihçesi.</summary>
    private async Task LoadActivityAsync()
    {
        if (_id is not { } id) { RecentSales.Clear(); Shifts.Clear(); History.Clear(); ActivitySummary = ""; return; }
        // The window runs from local midnight 30 days back to next local midnight, covering 31
        // local days including today, converted to UTC.
        var from = DateTime.Today.AddDays(-30).ToUniversalTime();
        var to = DateTime.Today.AddDays(1).ToUniversalTime();
        var act = await _staff.ActivityAsync(id, from, to);
        var hist = await _staff.HistoryAsync(id, 150);
        // Both awaits may finish after another row was picked, so stale results are dropped here.
        if (_id != id) return;                // personel değişti — yarışan yan yükleme yazmasın
        RecentSales.Clear(); foreach (var s in act.RecentSales) RecentSales.Add(s);
        Shifts.Clear(); foreach (var v in act.Shifts) Shifts.Add(v);
        History.Clear(); foreach (var h in hist) History.Add(h);
        // The discount, refund and cancel parts are appended only when their amount or count is
        // above zero.
        ActivitySummary = $"Son 30 gün: {act.SaleCount} satış · {Fmt.M(act.SalesTotal)}"
            + (act.DiscountTotal > 0m ? " · indirim " + Fmt.M(act.DiscountTotal) : "")
            + (act.RefundCount > 0 ? $" · {act.RefundCount} iade ({Fmt.M(act.RefundTotal)})" : "")
            + (act.CancelCount > 0 ? $" · {act.CancelCount} iptal" : "");
    }

    [RelayCommand]
    private void New()
    {
        // Clearing CustomPermissions before setting Role lets OnRoleChanged apply the cashier
        // defaults. The null selection makes OnSelectedChanged return early.
        _id = null; Selected = null; Username = ""; DisplayName = ""; CustomPermissions = false;
        Role = Role.Cashier; IsActive = true; SetChecks(Permissions.Defaults(Role.Cashier));
        NewPassword = ""; NewPin = ""; SecretsCleared?.Invoke();
        RaiseForm(); Say("");
        RecentSales.Clear(); Shifts.Clear(); History.Clear(); ActivitySummary = "";
    }

    /// <summary>
    /// A permission list is sent only when custom permissions are on and the role is not Owner;
    /// otherwise null is passed.
    /// </summary>
    private StaffInput Input() => new(Username, DisplayName, Role, IsActive,
        PermsEditable ? Perms.Where(p => p.IsChecked).Select(p => p.Permission).ToList() : null);

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Without a session user nothing is saved and no status is shown.
        if (Session == null) return;
        try
        {
            if (_id is { } id)
            {
                await _staff.UpdateAsync(id, Input(), Session);
                var extra = "";
                // Any non-empty password triggers a reset, while the PIN is set only when it holds
                // non-whitespace text.
                if (NewPassword.Length > 0) { await _staff.ResetPasswordAsync(id, NewPassword, Session); extra += " Şifre değiştirildi."; }
                if (!string.IsNullOrWhiteSpace(NewPin)) { await _staff.SetPinAsync(id, NewPin, Session); extra += " PIN belirlendi."; }
                Say($"“{DisplayName.Trim()}” güncellendi.{extra} Yetki değişiklikleri personelin bir sonraki girişinde geçerli olur.");
            }
            else
            {
                // A blank PIN is sent as null, so the new staff member starts without one.
                var newId = await _staff.CreateAsync(Input(), NewPassword, string.IsNullOrWhiteSpace(NewPin) ? null : NewPin, Session);
                _id = newId;          // kayıttan çıkmadan PIN durumu/düzeltme için düzenleme moduna geç
                Say($"“{DisplayName.Trim()}” eklendi.");
            }
            // The reload reselects the saved record through _id. PosException is shown as an error
            // status; any other exception propagates.
            await LoadAsync();
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task RemovePinAsync()
    {
        if (Session == null || _id is not { } id) return;
        try
        {
            // Passing a null PIN removes it.
            await _staff.SetPinAsync(id, null, Session);
            Say("PIN kaldırıldı; personel şifreyle giriş yapar.");
            await LoadAsync();
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync()
    {
        // The update is built from the stored list row r, not the form, so unsaved form edits are
        // not sent with the toggle.
        if (Session == null || _id is not { } id || Selected is not { Row: var r }) return;
        var target = !r.IsActive;
        // Only deactivation asks for confirmation; activation goes ahead directly.
        if (!target && !_dialogs.Confirm("Personel pasife alınsın mı?",
            r.DisplayName + " artık giriş yapamaz. Geçmiş satış ve kasa kayıtları korunur.")) return;
        try
        {
            // Permissions are resent only for custom rows, so rows on role defaults stay on
            // defaults.
            await _staff.UpdateAsync(id, new StaffInput(r.Username, r.DisplayName, r.Role, target,
                r.CustomPermissions ? r.Permissions.ToList() : null), Session);
            Say(target ? "Personel aktifleştirildi." : "Personel pasife alındı.");
            await LoadAsync();
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }
}
