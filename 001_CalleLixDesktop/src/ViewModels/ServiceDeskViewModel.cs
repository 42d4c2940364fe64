/*
 * Drives a service desk screen. A serial lookup fills Traces and Current, shows the serial's
 * events newest first, and pre-fills an intake form for opening a service case. The case list and
 * supplier shipments reload together through LoadCasesAsync, and selecting a case loads its
 * history and the available stock units of its product. Commands change a case's status, ship
 * checked cases to a supplier, record a supplier's return, hand out a replacement serial and
 * record a missing purchase source; each reports through Status and StatusError and turns a
 * PosException into an error message. Session must be set before any of these commands calls a
 * service.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Serial traceability in one sentence: type a serial number and see everything that
/// serial has ever done — when it was sold and to whom, when (and if) stock bought it,
/// and every service case it has been involved in.
/// </summary>
public sealed partial class ServiceDeskViewModel : ObservableObject
{
    private readonly ISerialTraceService _trace;
    private readonly IServiceCaseService _cases;
    private readonly ISerialService _serials;
    private readonly IAccountService _accounts;
    private readonly IDialogs _dialogs;
    /// <summary>
    /// When this is null, OpenCaseAsync and ShipAsync return silently, while the other commands
    /// show an error message instead.
    /// </summary>
    public SessionUser? Session { get; set; }

    public ObservableCollection<SerialTrace> Traces { get; } = [];
    public ObservableCollection<SerialTraceEvent> TraceEvents { get; } = [];
    public ObservableCollection<CaseItem> Cases { get; } = [];
    public ObservableCollection<ServiceCaseEvent> CaseEvents { get; } = [];
    public ObservableCollection<ShipmentRow> Shipments { get; } = [];
    public ObservableCollection<AccountRow> Suppliers { get; } = [];
    public ObservableCollection<SerialPick> Replacements { get; } = [];

    /// <summary>Open / closed statuses for the status changer, without the one only the
    /// shipment flow may set.</summary>
    public static Option<ServiceStatus>[] Statuses { get; } =
        [.. Enum.GetValues<ServiceStatus>()
            .Where(s => s != ServiceStatus.SentToSupplier)
            .Select(s => new Option<ServiceStatus>(s, TradeNames.Service(s)))];

    public ServiceDeskViewModel(ISerialTraceService trace, IServiceCaseService cases,
        ISerialService serials, IAccountService accounts, IDialogs dialogs)
    {
        _trace = trace; _cases = cases; _serials = serials; _accounts = accounts; _dialogs = dialogs;
    }

    // --------------------------------------------------------------- TRACE ---

    [ObservableProperty] public partial string TraceText { get; set; } = "";
    [ObservableProperty] public partial SerialTrace? Current { get; set; }
    /// <summary>
    /// Set only through Say, together with StatusError.
    /// </summary>
    [ObservableProperty] public partial string Status { get; set; } = "";
    [ObservableProperty] public partial bool StatusError { get; set; }
    [ObservableProperty] public partial string CustomerName { get; set; } = "";
    [ObservableProperty] public partial string CustomerPhone { get; set; } = "";
    [ObservableProperty] public partial string Fault { get; set; } = "";
    [ObservableProperty] public partial string Condition { get; set; } = "";
    [ObservableProperty] public partial string Accessories { get; set; } = "";
    [ObservableProperty] public partial bool OnlyOpen { get; set; } = true;
    [ObservableProperty] public partial string CaseSearch { get; set; } = "";
    [ObservableProperty] public partial CaseItem? SelectedCase { get; set; }
    /// <summary>
    /// Statuses leaves out SentToSupplier, so the picker can never offer it; only ShipAsync leads a
    /// case there.
    /// </summary>
    [ObservableProperty] public partial ServiceStatus NewStatus { get; set; } = ServiceStatus.Inspecting;
    [ObservableProperty] public partial string StatusNote { get; set; } = "";
    /// <summary>
    /// When left null, ShipAsync falls back to the supplier whose name matches the first checked
    /// case's supplier.
    /// </summary>
    [ObservableProperty] public partial Guid? ShipSupplierId { get; set; }
    [ObservableProperty] public partial string Carrier { get; set; } = "";
    [ObservableProperty] public partial string TrackingNo { get; set; } = "";
    [ObservableProperty] public partial SerialPick? Replacement { get; set; }
    [ObservableProperty] public partial Guid? CorrectSupplierId { get; set; }

    public bool HasCurrent => Current is not null;

    /// <summary>Corrections apply only to a serial whose purchase was never recorded — a
    /// known purchase is never silently rewritten.</summary>
    public bool CanCorrect => Current is { PurchaseKnown: false };

    /// <summary>
    /// err defaults to false, so every success message also clears an earlier error flag.
    /// </summary>
    private void Say(string s, bool err = false) { Status = s; StatusError = err; }

    /// <summary>
    /// HasCurrent and CanCorrect are computed from Current and raise no change of their own, so
    /// they are announced here. Events are listed in reverse of their stored order.
    /// </summary>
    partial void OnCurrentChanged(SerialTrace? value)
    {
        TraceEvents.Clear();
        if (value is not null)
            foreach (var e in value.Events.AsEnumerable().Reverse()) TraceEvents.Add(e);
        OnPropertyChanged(nameof(HasCurrent));
        OnPropertyChanged(nameof(CanCorrect));
    }

    /// <summary>Suppliers and importers are the routing targets.</summary>
    public async Task LoadAsync()
    {
        Suppliers.Clear();
        // Only accounts of type Supplier or Both are kept, because these are the shipment and
        // correction targets.
        foreach (var a in (await _accounts.ListAsync(null))
                 .Where(a => a.Type is AccountType.Supplier or AccountType.Both))
            Suppliers.Add(a);
        await LoadCasesAsync();
    }

    /// <summary>
    /// Each load takes a new number before awaiting and compares it afterwards. Example: load 1
    /// takes 1 and load 2 takes 2; when load 1 resumes, the counter reads 2, so load 1 drops its
    /// results and load 2 alone fills the lists.
    /// </summary>
    private int _casesVersion, _caseVersion;
    private async Task LoadCasesAsync()
    {
        var version = ++_casesVersion;
        var cases = await _cases.ListAsync(OnlyOpen, CaseSearch);
        var shipments = await _cases.ShipmentsAsync();
        // The check comes after both awaits, so cases and shipments are replaced together or not
        // at all.
        if (version != _casesVersion) return;
        Cases.Clear();
        foreach (var c in cases)
            Cases.Add(new CaseItem(c));
        Shipments.Clear();
        foreach (var s in shipments) Shipments.Add(s);
    }

    [RelayCommand] private Task SearchCases() => LoadCasesAsync();

    /// <summary>
    /// The task is discarded; rapid toggles are settled by the version check, not by awaiting.
    /// </summary>
    partial void OnOnlyOpenChanged(bool value) => _ = LoadCasesAsync();
    partial void OnSelectedCaseChanged(CaseItem? value) => _ = LoadCaseAsync();

    private async Task LoadCaseAsync()
    {
        var version = ++_caseVersion;
        // Clearing happens before any await, so the previous case's history and units vanish at
        // once, even when this load is later superseded.
        CaseEvents.Clear();
        Replacements.Clear();
        Replacement = null;
        // Stops with empty lists when nothing is selected, the case is not found, or a newer
        // selection started meanwhile.
        if (SelectedCase is null || await _cases.GetAsync(SelectedCase.Row.Id) is not { } c || version != _caseVersion) return;
        foreach (var e in c.Events.AsEnumerable().Reverse()) CaseEvents.Add(e);
        if (c.ProductId is { } pid)
        {
            var units = await _serials.AvailableAsync(pid);
            // A second check is needed because the selection can change during this second await.
            if (version != _caseVersion) return;
            foreach (var p in units) Replacements.Add(p);
        }
    }

    [RelayCommand]
    private async Task TraceAsync()
    {
        // Blank input stops after this reset and leaves the status message as it was.
        Traces.Clear();
        Current = null;
        if (TraceText.Trim().Length == 0) return;
        foreach (var t in await _trace.TraceAsync(TraceText)) Traces.Add(t);
        // When one serial exists under several products, the first trace is shown and a message
        // gives the count; with exactly one trace, the empty message clears any old status.
        Current = Traces.FirstOrDefault();
        if (Current is null)
        {
            Say($"“{TraceText.Trim()}” seri numarası kayıtlı değil. Seri kayıtlı olmasa da " +
                "ürünü seçerek servis kaydı açılabilir.", err: true);
            return;
        }
        // Pre-fill the intake from the serial so the usual 'customer brought a broken one'
        // flow is two keystrokes: name + fault.
        CustomerName = Current.Customer is { } cn && !cn.StartsWith("Peşin") ? cn : "";
        Say(Traces.Count > 1
            ? $"Bu seri {Traces.Count} farklı üründe kayıtlı; ilki gösteriliyor." : "");
    }

    [RelayCommand]
    private async Task OpenCaseAsync()
    {
        if (Session is null) return;
        try
        {
            // Without a trace, the typed text is the serial and the product and customer ids are
            // null.
            var c = await _cases.OpenAsync(new ServiceIntake(
                Current?.Serial ?? TraceText, Current?.ProductId, Current?.CustomerId,
                CustomerName, CustomerPhone, Fault, Condition, Accessories), Session);
            // CustomerName is kept; the re-trace below may overwrite it from the serial.
            Fault = Condition = Accessories = CustomerPhone = "";
            await LoadCasesAsync();
            // The message is set after the re-trace, because TraceAsync calls Say itself and would
            // otherwise replace it.
            await TraceAsync();
            Say($"{c.No} servis kaydı açıldı · {c.WarrantyAtIntake}"
                + (c.SupplierAccountId is null ? " · tedarikçi bilinmiyor" : ""));
        }
        catch (PosException ex) { Say(ex.Message, err: true); }
    }

    [RelayCommand]
    private async Task ChangeStatusAsync()
    {
        if (Session is null || SelectedCase is null) { Say("Servis kaydı seçin.", err: true); return; }
        try
        {
            await _cases.ChangeStatusAsync(SelectedCase.Row.Id, NewStatus, StatusNote, Session);
            // The id is taken before reloading because the reload builds new CaseItem objects.
            // Re-selecting by id picks the new item and triggers a history reload. If OnlyOpen
            // hides the case after a close, the selection becomes null.
            var keep = SelectedCase.Row.Id;
            StatusNote = "";
            await LoadCasesAsync();
            SelectedCase = Cases.FirstOrDefault(x => x.Row.Id == keep);
            Say("Durum: " + TradeNames.Service(NewStatus));
        }
        catch (PosException ex) { Say(ex.Message, err: true); }
    }

    [RelayCommand]
    private async Task ShipAsync()
    {
        if (Session is null) return;
        // Shipping works on every checked case, not on the selected one.
        var picked = Cases.Where(c => c.IsChecked).ToList();
        if (picked.Count == 0) { Say("Tedarikçiye gönderilecek kayıtları işaretleyin.", err: true); return; }
        // The target is the supplier the product came from, not the case's sale customer —
        // hence an explicit picker per shipment.
        var target = ShipSupplierId ?? Suppliers.FirstOrDefault(s => s.Name == picked[0].Row.Supplier)?.Id;
        if (target is null) { Say("Tedarikçi seçin (alış kaynağı bilinmeyen ürünler için).", err: true); return; }
        try
        {
            var sh = await _cases.ShipAsync(target.Value,
                [.. picked.Select(p => p.Row.Id)], Carrier, TrackingNo, Session);
            Carrier = TrackingNo = "";
            await LoadCasesAsync();
            Say($"{sh.No} gönderim belgesi oluşturuldu ({picked.Count} ürün).");
        }
        catch (PosException ex) { Say(ex.Message, err: true); }
    }

    [RelayCommand]
    private async Task ReceiveFromSupplierAsync()
    {
        // Only a case that carries a shipment number can be received.
        if (Session is null || SelectedCase?.Row.Shipment is not { } no)
        { Say("Tedarikçide olan bir kayıt seçin.", err: true); return; }
        // A number missing from the loaded Shipments list ends the command without a message.
        if (Shipments.FirstOrDefault(s => s.No == no) is not { } shipment) return;
        var note = _dialogs.Prompt("Tedarikçiden teslim al",
            $"{SelectedCase.Row.No} · {SelectedCase.Row.Product}\n" +
            "Tedarikçinin cevabı / sonuç (ör. onarıldı, değişim onaylandı):", "");
        // A cancelled prompt (null) or a blank answer both abort.
        if (string.IsNullOrWhiteSpace(note)) return;
        try
        {
            var id = SelectedCase.Row.Id;
            await _cases.ShipmentReturnAsync(shipment.Id, id, note, Session);
            await LoadCasesAsync();
            SelectedCase = Cases.FirstOrDefault(x => x.Row.Id == id);
            Say("Teslim alındı.");
        }
        catch (PosException ex) { Say(ex.Message, err: true); }
    }

    [RelayCommand]
    private async Task ReplaceAsync()
    {
        if (Session is null || SelectedCase is null || Replacement is null)
        { Say("Kayıt ve stoktan verilecek yeni seriyi seçin.", err: true); return; }
        var note = _dialogs.Prompt("Ürün değişimi",
            $"{SelectedCase.Row.Serial} yerine {Replacement.Serial} müşteriye verilecek. " +
            "Eski seri geçmişi korunur; garanti bitişi kısalmaz. Açıklama (ör. tedarikçi değişim onayı):", "");
        // Unlike the other prompts, only cancelling aborts here; an empty note is accepted.
        if (note is null) return;
        try
        {
            // The service composes the success message that is shown.
            var msg = await _cases.ReplaceAsync(SelectedCase.Row.Id, Replacement.Id, note, Session);
            await LoadCasesAsync();
            Say(msg);
        }
        catch (PosException ex) { Say(ex.Message, err: true); }
    }

    [RelayCommand]
    private async Task CorrectSourceAsync()
    {
        // Repeats the CanCorrect rule, so running the command directly cannot touch a serial whose
        // purchase is known.
        if (Session is null || Current is not { PurchaseKnown: false } || CorrectSupplierId is not { } sup)
        { Say("Alış kaynağı bilinmeyen seri ve tedarikçi seçin.", err: true); return; }
        var evidence = _dialogs.Prompt("Alış kaynağını düzelt",
            "Bu düzeltme kayıt altına alınır ve sonradan değiştirilemez. " +
            "Dayanak (ör. tedarikçi fatura no, tarih):", "");
        if (string.IsNullOrWhiteSpace(evidence)) return;
        try
        {
            await _trace.CorrectPurchaseSourceAsync(Current.UnitId, sup, null, null, evidence, Session);
            // The re-trace refreshes Current, so CanCorrect follows the source the service now
            // reports; Say comes after it so the message survives.
            await TraceAsync();
            Say("Alış kaynağı kaydedildi.");
        }
        catch (PosException ex) { Say(ex.Message, err: true); }
    }
}
