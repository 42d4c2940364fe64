/*
 * Drives the scale settings screen. Rows read from the terminal config file become ScaleRowVM
 * entries, and selecting a row loads its ScaleSetup into the bound fields. Current rebuilds and
 * validates a ScaleSetup from those fields for saving, one-off tests and live reading. Choosing a
 * model rebuilds the link options, and _pendingLink carries the saved link across that rebuild.
 * Save and Remove re-read the config from disk, write the changed list back, apply it to the
 * shared ScaleProvider and rebuild the rows. Other sections check a scanned scale label, list
 * barcode conflicts and build a PLU plan against the last saved snapshot.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;
using CalleLix.Hardware.Scale;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Terazi tanımları. Model kataloğundan modelleri seçilir; modelin desteklediği bağlantı (COM / IP)
/// belirlenir; terazi test edilir, canlı ağırlık gösterilir, etiket barkodu ve PLU listesi denetlenir.
/// </summary>
public sealed partial class ScalesViewModel : ObservableObject
{
    /// <summary>
    /// Shared with the rest of the app: holds the active setup, the registered device, the last
    /// probe result and the simulator; Apply and ProbeAsync change what it reports.
    /// </summary>
    private readonly ScaleProvider _provider;
    private readonly ScanService _scan;
    private readonly ISettingsService _settings;
    private readonly ICatalogService _catalog;
    private readonly IDialogs _dialogs;

    /// <summary>
    /// Setting this runs OnSelectedChanged, which copies the row's setup into every editable field
    /// below, so assigning it anywhere also stops live reading.
    /// </summary>
    [ObservableProperty] private ScaleRowVM? selected;
    [ObservableProperty] private bool hasSelection;
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string brand = "CAS";
    [ObservableProperty] private ScaleModel? model;
    [ObservableProperty] private Choice<ScaleLinkType>? link;
    [ObservableProperty] private string? port;
    [ObservableProperty] private int baud = 9600;
    [ObservableProperty] private string host = "";
    [ObservableProperty] private string tcpPort = "4001";
    [ObservableProperty] private string placement = "standalone";
    [ObservableProperty] private ScaleReadMode readMode;
    [ObservableProperty] private int decimals = 3;
    [ObservableProperty] private string timeoutMs = "1200";
    [ObservableProperty] private string capacityKg = "30";
    [ObservableProperty] private bool scaleEnabled = true;
    [ObservableProperty] private string liveWeight = "—";
    [ObservableProperty] private string liveState = "";
    /// <summary>
    /// LiveGood and LiveBad are both false for a neutral reading such as an empty pan or an
    /// unstable weight.
    /// </summary>
    [ObservableProperty] private bool liveGood;
    [ObservableProperty] private bool liveBad;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LiveButtonText))]
    private bool isLive;
    [ObservableProperty] private string errorDetail = "";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string labelCode = "";
    [ObservableProperty] private string labelResult = "Terazinin bastığı etiketi okutun veya barkodu yazın.";
    [ObservableProperty] private bool labelGood;
    [ObservableProperty] private bool labelBad;
    [ObservableProperty] private string conflictText = "";
    [ObservableProperty] private string pluNote = "";

    /// <summary>
    /// Saved link of the setup being loaded; OnModelChanged uses it so rebuilding Links keeps the
    /// saved choice instead of jumping to the first option.
    /// </summary>
    private ScaleLinkType _pendingLink;
    /// <summary>
    /// Non-null only while the live loop in ToggleLiveAsync runs, so it also serves as the on/off
    /// flag for that command.
    /// </summary>
    private CancellationTokenSource? _live;

    public ScalesViewModel(ScaleProvider provider, ScanService scan, ISettingsService settings, ICatalogService catalog, IDialogs dialogs)
    {
        _provider = provider;
        _scan = scan;
        _settings = settings;
        _catalog = catalog;
        _dialogs = dialogs;
    }

    public SessionUser? Session { get; set; }
    /// <summary>
    /// With no session, editing is refused.
    /// </summary>
    public bool CanEdit => Session?.Can(Permission.DeviceSettings) ?? false;

    public ObservableCollection<ScaleRowVM> Scales { get; } = [];
    public ObservableCollection<string> Ports { get; } = [];
    public ObservableCollection<PluPlanRow> PluPlan { get; } = [];

    /// <summary>Katalogdaki tüm modeller — el ile model girişi yok.</summary>
    public IReadOnlyList<ScaleModel> AllModels => ScaleCatalog.All;
    public IReadOnlyList<string> Brands { get; } = ["CAS", "CalleLix"];
    public IReadOnlyList<int> BaudOptions { get; } = [1200, 2400, 4800, 9600, 19200, 38400];
    public IReadOnlyList<Choice<ScaleReadMode>> ReadModes { get; } =
    [
        new(ScaleReadMode.Request, "PC ile iletişim (CalleLix sorar) — önerilen"),
        new(ScaleReadMode.Stream, "Terazi kendisi gönderir (kararlıda / sürekli)"),
    ];
    public IReadOnlyList<Choice<string>> Placements { get; } =
    [
        new("standalone", "Kasanın yanında (bağımsız terazi)"),
        new("integrated", "Kasaya birleşik tartım donanımı"),
    ];
    /// <summary>Simülatör senaryo düğmeleri.</summary>
    public IReadOnlyList<SimButton> SimButtons { get; } =
        [.. Enum.GetValues<SimScaleScenario>().Select(s => new SimButton(s, SimulatedScale.Label(s)))];

    public string LiveButtonText => IsLive ? "Canlı ağırlığı durdur" : "Canlı ağırlığı göster";

    /// <summary>Seçili modelin bağlantı şekilleri (COM / IP) — etiket barkodunda port yok.</summary>
    public ObservableCollection<Choice<ScaleLinkType>> Links { get; } = [];

    public IEnumerable<ScaleModel> BrandModels => AllModels.Where(m => m.Brand == Brand);
    public bool IsSerial => Link?.Value == ScaleLinkType.Serial;
    public bool IsTcp => Link?.Value == ScaleLinkType.SerialOverTcp;
    public bool IsSimulator => Model?.Kind == ScaleKind.Simulator;
    public bool IsLabelModel => Model?.Kind == ScaleKind.Label;
    /// <summary>
    /// Pattern matching binds tighter than &amp;&amp;, so this is true only when the kind is Live
    /// or Simulator and the driver is available; a null Model fails the pattern before
    /// DriverAvailable is read.
    /// </summary>
    public bool IsLiveModel => Model?.Kind is ScaleKind.Live or ScaleKind.Simulator
                                              && Model.DriverAvailable;
    public bool ModelUnsupported => Model?.Unsupported ?? false;
    public bool CanSave => CanEdit && !ModelUnsupported;

    public string ModelInfo => Model is null ? "" : $"{Model.SupportLabel}. {Model.Status}";
    /// <summary>
    /// A source of "—" counts as no source and shows nothing.
    /// </summary>
    public string ModelSource => Model is null || Model.Source == "—" ? "" : $"Kaynak: {Model.Source}";

    /// <summary>
    /// Load runs before StopLive, and StopLive still runs when the selection is cleared to null.
    /// </summary>
    partial void OnSelectedChanged(ScaleRowVM? value)
    {
        HasSelection = value is not null;
        if (value is not null) Load(value.Setup);
        StopLive();
    }

    /// <summary>
    /// The model is replaced only when it belongs to another brand, so Load can set Brand and then
    /// the saved Model without the saved model being overwritten.
    /// </summary>
    partial void OnBrandChanged(string value)
    {
        OnPropertyChanged(nameof(BrandModels));
        if (Model?.Brand != value)
            Model = BrandModels.FirstOrDefault();
    }

    /// <summary>
    /// Links is rebuilt from the model's flag set, so a model that supports both serial and TCP
    /// offers both options in that order.
    /// </summary>
    partial void OnModelChanged(ScaleModel? value)
    {
        Links.Clear();
        if (value is not null)
        {
            if (value.Links.HasFlag(ScaleLinks.Serial))
                Links.Add(new(ScaleLinkType.Serial, "RS-232 / USB-seri dönüştürücü (COM)"));
            if (value.Links.HasFlag(ScaleLinks.SerialOverTcp))
                Links.Add(new(ScaleLinkType.SerialOverTcp, "RS-232 → Ethernet dönüştürücü (IP)"));
            if (value.Links.HasFlag(ScaleLinks.Internal))
                Links.Add(new(ScaleLinkType.Internal, "Uygulama içi (simülatör)"));
            // Label and unsupported models get an explicit "no connection" option so Link is never
            // left empty for them.
            if (value.Kind == ScaleKind.Label || value.Unsupported)
                Links.Add(new(ScaleLinkType.None, value.Kind == ScaleKind.Label
                    ? "Kablo bağlantısı yok — etiket barkodu okutulur"
                    : "Bağlantı yok (desteklenmiyor)"));
        }
        // Falls back to the first option when the pending link is not offered, and becomes null
        // when there is no model and therefore no options.
        Link = Links.FirstOrDefault(l => l.Value == _pendingLink) ?? Links.FirstOrDefault();
        foreach (var p in new[] { nameof(IsSimulator), nameof(IsLabelModel), nameof(IsLiveModel),
                                  nameof(ModelUnsupported), nameof(ModelInfo), nameof(ModelSource), nameof(CanSave) })
            OnPropertyChanged(p);
        // The previous reading belonged to another model, so the live display is reset.
        LiveWeight = "—";
        LiveState = "";
        LiveGood = LiveBad = false;
    }

    partial void OnLinkChanged(Choice<ScaleLinkType>? value)
    {
        OnPropertyChanged(nameof(IsSerial));
        OnPropertyChanged(nameof(IsTcp));
    }

    private void Say(string s, bool err = false) { Status = s; StatusError = err; }

    /// <summary>
    /// Session may have changed since the last visit, so CanEdit and CanSave are raised again.
    /// Ports are refreshed before Reload so that loading a row can pick an existing port.
    /// </summary>
    public async Task LoadAsync()
    {
        Say("", false);
        StopLive();
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanSave));
        RefreshPorts();
        Reload(TerminalConfig.Load(AppPaths.TerminalConfigPath));
        Selected = Scales.FirstOrDefault();
        // When Selected was already null, assigning null raises no change, so HasSelection is
        // cleared here directly.
        if (Selected is null) HasSelection = false;
        await RefreshConflictsAsync();
        await RefreshPluAsync();
    }

    /// <summary>
    /// Rebuilds every row from the config and then reselects the previous row by Id, which reloads
    /// its saved values into the fields.
    /// </summary>
    private void Reload(TerminalConfig tc)
    {
        string? keep = Selected?.Setup.Id;
        Scales.Clear();
        foreach (var s in tc.EffectiveScales)
        {
            bool active = _provider.Setup?.Id == s.Id;
            var model = s.Model;
            (string state, bool ok, bool fail) = !s.Enabled ? ("Kapalı", false, false)
                : model is null || model.Unsupported ? ("Desteklenmiyor", false, true)
                : model.Kind == ScaleKind.Label ? ("Etiket barkodu", false, false)
                : model.Kind == ScaleKind.Simulator ? ("Simülatör", false, false)
                : active && _provider.LastOk == true ? ("Bağlı", true, false)
                : active && _provider.LastOk == false ? ("Bağlanamadı", false, true)
                : ("Yapılandırıldı", false, false);
            Scales.Add(new ScaleRowVM(s, state, ok, fail));
        }
        if (keep is not null)
            Selected = Scales.FirstOrDefault(r => r.Setup.Id == keep);
    }

    /// <summary>
    /// Order matters here. Brand is set before Model so the brand filter does not override the
    /// saved model, and _pendingLink is set before Model so the rebuilt Links keep the saved link.
    /// </summary>
    private void Load(ScaleSetup s)
    {
        Name = s.Name;
        Brand = s.Model?.Brand ?? "CAS";
        _pendingLink = s.Link;
        Model = s.Model ?? BrandModels.FirstOrDefault();
        // Repeated here because OnModelChanged does not fire when the model is unchanged, and Link
        // would then keep the previous row's value.
        Link = Links.FirstOrDefault(l => l.Value == s.Link) ?? Links.FirstOrDefault();
        // A saved port that is not currently plugged in is still added, so the list can show it.
        if (s.Port.Length > 0 && !Ports.Contains(s.Port)) Ports.Add(s.Port);
        Port = s.Port.Length > 0 ? s.Port : Ports.FirstOrDefault();
        Baud = s.Baud;
        Host = s.Host;
        TcpPort = s.TcpPort.ToString();
        Placement = s.Placement;
        ReadMode = s.ReadMode;
        Decimals = s.Decimals;
        TimeoutMs = s.TimeoutMs.ToString();
        // Shown with at most two decimals; for example, a capacity of 30 becomes "30".
        CapacityKg = s.CapacityKg.ToString("0.##", Fmt.Tr);
        ScaleEnabled = s.Enabled;
        ErrorDetail = "";
        LiveWeight = "—";
        LiveState = "";
        LiveGood = LiveBad = false;
    }

    /// <summary>
    /// Returns either a setup or a message, never both. The number fields are parsed first, and
    /// ScaleSetup.Validate has the final word.
    /// </summary>
    private (ScaleSetup?, string?) Current()
    {
        if (Model is null) return (null, "Model seçin.");
        if (!int.TryParse(TimeoutMs, out int timeout))
            return (null, "Zaman aşımı sayı olmalı (ms).");
        if (!Fmt.TryDec(CapacityKg, out decimal cap))
            return (null, "Kapasite sayı olmalı (kg).");
        int tcp = 0;
        // The TCP port is parsed only for the TCP link; for every other link, 4001 is stored.
        if (IsTcp && !int.TryParse(TcpPort, out tcp))
            return (null, "Port sayı olmalı.");
        // A new row gets an 8-character Id taken from the start of a GUID's 32-digit hex form. The
        // port is trimmed and upper-cased, so " com3 " becomes "COM3".
        var s = new ScaleSetup
        {
            Id = Selected?.Setup.Id ?? Guid.NewGuid().ToString("N")[..8],
            Name = Name.Trim(),
            ModelId = Model.Id,
            Link = Link?.Value ?? ScaleLinkType.None,
            Port = (Port ?? "").Trim().ToUpperInvariant(),
            Baud = Baud,
            Host = Host.Trim(),
            TcpPort = IsTcp ? tcp : 4001,
            Placement = Placement,
            ReadMode = ReadMode,
            Decimals = Decimals,
            TimeoutMs = timeout,
            CapacityKg = cap,
            Enabled = ScaleEnabled,
        };
        var err = s.Validate();
        return err is null ? (s, null) : (null, err);
    }

    [RelayCommand]
    private void RefreshPorts()
    {
        // Seçili portu koru: listeyi silip yeniden doldururken SelectedItem null kalırdı.
        string? keep = Port;
        Ports.Clear();
        foreach (var p in SerialScaleTransport.Ports()) Ports.Add(p);
        // Keeps a saved port in the list even when the machine no longer reports it.
        if (!string.IsNullOrEmpty(keep) && !Ports.Contains(keep)) Ports.Add(keep);
        Port = keep ?? Ports.FirstOrDefault();
        if (Ports.Count == 0)
            Say("Bu bilgisayarda COM portu bulunamadı. USB-seri dönüştürücünün sürücüsünü kurup “Portları yenile”ye basın.");
    }

    /// <summary>
    /// The row exists only in Scales until SaveAsync writes it. It starts with the "cas-sw2" model
    /// id and uses the first port, or COM1 when none are found.
    /// </summary>
    [RelayCommand]
    private void Add()
    {
        if (!CanEdit) { Say("Cihaz ayarlarını değiştirme yetkiniz yok.", true); return; }
        StopLive();
        var row = new ScaleRowVM(new ScaleSetup
        {
            Name = $"Terazi {Scales.Count + 1}", ModelId = "cas-sw2",
            Link = ScaleLinkType.Serial, Port = Ports.FirstOrDefault() ?? "COM1",
        }, "Kaydedilmedi", false, false);
        Scales.Add(row);
        Selected = row;
        Say("Yeni terazi eklendi. Modeli ve bağlantıyı seçip “Kaydet”e basın.");
    }

    /// <summary>
    /// Works from the config on disk rather than from Scales, removes the row by Id, saves, and
    /// applies the result to the provider before rebuilding the rows.
    /// </summary>
    [RelayCommand]
    private void Remove()
    {
        if (!CanEdit) { Say("Cihaz ayarlarını değiştirme yetkiniz yok.", true); return; }
        var row = Selected;
        if (row is null) return;
        if (!_dialogs.Confirm("Teraziyi kaldır", $"“{row.Setup.Name}” bu kasadan kaldırılsın mı? Satış kayıtları etkilenmez."))
            return;
        StopLive();
        var tc = TerminalConfig.Load(AppPaths.TerminalConfigPath);
        var list = tc.EffectiveScales.Where(s => s.Id != row.Setup.Id).ToList();
        var next = tc with { Scales = list, ScaleMode = "" };   // eski okuyucu tortusu dönmesin
        next.Save(AppPaths.TerminalConfigPath);
        _provider.Apply(next);
        Reload(next);
        // Removing the selected row leaves nothing to reselect by Id, so the first remaining row
        // is chosen, and HasSelection is set explicitly for the case where none remain.
        Selected = Scales.FirstOrDefault();
        HasSelection = Selected is not null;
        Say($"“{row.Setup.Name}” kaldırıldı.");
    }

    /// <summary>
    /// Replaces the entry with the same Id or appends a new one. It then saves, applies the config
    /// to the provider and reselects the saved row. A live scale is tested right away so the screen
    /// shows whether it connects.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanEdit) { Say("Cihaz ayarlarını değiştirme yetkiniz yok.", true); return; }
        var (s, err) = Current();
        if (s is null) { Say(err!, true); return; }
        StopLive();
        var tc = TerminalConfig.Load(AppPaths.TerminalConfigPath);
        var list = tc.EffectiveScales.ToList();
        int i = list.FindIndex(x => x.Id == s.Id);
        if (i >= 0) list[i] = s; else list.Add(s);
        // An enabled live scale is moved to the front; for example, saving B in [A, B] gives [B,
        // A].
        if (s.Enabled && s.IsLive)
        {
            list.RemoveAll(x => x.Id == s.Id);
            list.Insert(0, s);   // kasa ana teraziyi EffectiveScales[0]'dan okur
        }
        var next0 = tc with { Scales = list, ScaleMode = "" };
        next0.Save(AppPaths.TerminalConfigPath);
        _provider.Apply(next0);
        Reload(next0);
        Selected = Scales.FirstOrDefault(r => r.Setup.Id == s.Id);
        Say(s.IsLive
            ? $"“{s.Name}” kaydedildi. Satış ekranında tartılı ürünler bu teraziden tartılır."
            : $"“{s.Name}” kaydedildi (etiket barkodu terazisi; kablo bağlantısı yok).");
        if (s.IsLive) await TestAsync();
    }

    /// <summary>Test/canlı oku için teraziyi hazırlar: düzenlenen ayarlar kayıtlı cihazla aynıysa
    /// kayıtlı cihazı, değilse ayarlardan oluşturulan geçici örneği (kaydetmeden denemek için) verir.</summary>
    private (IWeighingScale?, bool temp, string? err) ScaleForTest()
    {
        var (s, err) = Current();
        if (s is null) return (null, false, err);
        if (!s.IsLive) return (null, false, "Bu model canlı tartım yapmaz; etiket barkodu testini kullanın.");
        if (_provider.Setup == s && _provider.Current is { } registered) return (registered, false, null);
        // Closes the registered CAS device's transport so a temporary instance can open the same
        // port.
        if (_provider.Current is CasSw2Scale old) old.Transport.Close();   // açık port önceliği tutmasın
        var (created, ce) = ScaleFactory.Create(s, _provider.Simulator);
        // temp is true only for a newly built instance, not for the shared simulator, so callers
        // dispose only what they created.
        return (created, created is not null && created != _provider.Simulator, ce);
    }

    /// <summary>
    /// Takes one reading with no cancellation. For the registered device, it also re-probes the
    /// provider and rebuilds the rows so their status text follows the result.
    /// </summary>
    [RelayCommand]
    private async Task TestAsync()
    {
        var (scale, temp, err) = ScaleForTest();
        if (scale is null) { Say(err!, true); return; }
        IsBusy = true;
        try
        {
            var r = await scale.ReadAsync(default);
            ShowReading(r, scale);
            if (!temp)
            {
                await _provider.ProbeAsync();
                Reload(TerminalConfig.Load(AppPaths.TerminalConfigPath));
            }
            Say(r.DeviceError is null
                ? $"Bağlantı başarılı: {r.Kg.ToString("0.000", Fmt.Tr)} kg {(r.Stable ? "(kararlı)" : "(kararsız)")}" +
                  (scale.IsSimulator ? " — SİMÜLATÖR" : "")
                : $"Bağlantı başarısız: {r.DeviceError}", r.DeviceError is not null);
        }
        finally
        {
            IsBusy = false;
            // Only a temporary instance is disposed; the registered device stays with the
            // provider.
            if (temp) await ((scale as IAsyncDisposable)?.DisposeAsync() ?? ValueTask.CompletedTask);
        }
    }

    /// <summary>
    /// A second call while the loop runs stops it. Otherwise it reads every 400 ms until StopLive
    /// cancels the token, which ends the loop through the OperationCanceledException that ReadAsync
    /// or Task.Delay throws.
    /// </summary>
    [RelayCommand]
    private async Task ToggleLiveAsync()
    {
        if (_live is not null) { StopLive(); return; }
        var (scale, temp, err) = ScaleForTest();
        if (scale is null) { Say(err!, true); return; }
        _live = new CancellationTokenSource();
        IsLive = true;
        var ct = _live.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                ShowReading(await scale.ReadAsync(ct), scale);
                await Task.Delay(400, ct);
            }
        }
        catch (OperationCanceledException) { /* durdurmak için iptal */ }
        finally
        {
            // Runs on cancellation too, so a temporary device is released and the button text
            // switches back.
            if (temp) await ((scale as IAsyncDisposable)?.DisposeAsync() ?? ValueTask.CompletedTask);
            IsLive = false;
        }
    }

    /// <summary>
    /// Cancels and drops the token source; the running loop then ends on its own and clears IsLive
    /// again in its finally block.
    /// </summary>
    public void StopLive()
    {
        _live?.Cancel();
        _live = null;
        IsLive = false;
    }

    /// <summary>
    /// An error clears the weight and shows the error, followed by the last raw frame when the
    /// device is a CAS scale that received one.
    /// </summary>
    private void ShowReading(WeightReading r, IWeighingScale scale)
    {
        if (r.DeviceError is not null)
        {
            LiveWeight = "—";
            LiveState = "Bağlantı yok";
            LiveGood = false;
            LiveBad = true;
            var raw = scale is CasSw2Scale c && c.LastRaw.Length > 0 ? Environment.NewLine + $"Son çerçeve: {c.LastRaw}" : "";
            ErrorDetail = r.DeviceError + raw;
            return;
        }
        LiveWeight = $"{r.Kg.ToString("0.000", Fmt.Tr)} kg";
        // Values within ±0.005 kg count as an empty pan. For example, -0.004 shows "Kefe boş",
        // -0.006 shows "Eksi ağırlık", and a stable 0.012 shows "Kararlı" with LiveGood set.
        LiveState = r.Kg <= -0.005m ? "Eksi ağırlık"
            : Math.Abs(r.Kg) < 0.005m ? "Kefe boş" : r.Stable ? "Kararlı" : "Kararsız";
        LiveGood = r.Stable && r.Kg >= 0.005m;
        LiveBad = r.Kg <= -0.005m;
        ErrorDetail = scale is CasSw2Scale cs && cs.LastRaw.Length > 0 ? $"Son çerçeve: {cs.LastRaw}" : "";
    }

    /// <summary>
    /// The scenario is applied to the shared simulator before the model check, so it stays in
    /// effect for later reads even when the check fails.
    /// </summary>
    [RelayCommand]
    private async Task SimulateAsync(SimButton b)
    {
        _provider.Simulator.Apply(b.Scenario);
        if (!IsSimulator)
        {
            Say("Simülatör senaryoları yalnızca “Tartım simülatörü” modelinde kullanılır.", true);
            return;
        }
        var r = await _provider.Simulator.ReadAsync(default);
        ShowReading(r, _provider.Simulator);
        Say($"Simülatör: {b.Label}" +
            (r.DeviceError is null ? $" → {r.Kg.ToString("0.000", Fmt.Tr)} kg {(r.Stable ? "kararlı" : "kararsız")}" : $" → {r.DeviceError}"),
            r.DeviceError is not null);
    }

    /// <summary>
    /// Checks run in order: an empty code, scale barcodes turned off in settings, a resolver error,
    /// and then whether the code both parses as a scale label under the saved profiles and resolves
    /// to a product.
    /// </summary>
    [RelayCommand]
    private async Task TestLabelAsync()
    {
        var code = LabelCode.Trim();
        LabelGood = LabelBad = false;
        if (code.Length == 0) { LabelResult = "Önce bir etiket okutun."; LabelBad = true; return; }
        var settings = await _settings.GetAsync();
        if (!settings.ScaleBarcodeEnabled)
        {
            LabelResult = "Terazi etiket barkodu kapalı. Ayarlar → Terazi etiket barkodu bölümünden açın.";
            LabelBad = true;
            return;
        }
        var label = Domain.ScaleBarcode.TryParse(code, ScaleProfiles.Load(settings));
        var resolved = await _scan.ResolveAsync(code);
        if (resolved.Error is { } e) { LabelResult = e; LabelBad = true; return; }
        // A code that resolves to a product but is not a scale label gets a neutral note; LabelBad
        // is set only when nothing matched.
        if (label is null || !resolved.IsMatch)
        {
            LabelResult = resolved.IsMatch
                ? $"Bu kod normal ürün barkodu: {resolved.Product!.Name}. Terazi etiketi değil."
                : "Bu kod hiçbir terazi biçimine uymuyor ve ürün barkodu da değil (önek farklı olabilir).";
            LabelBad = !resolved.IsMatch;
            return;
        }
        var p = resolved.Product!;
        // The label's weight is shown first, then its price, and the quantity only when neither is
        // present.
        string what = label.Weight is { } kg ? $"ağırlık {kg.ToString("0.000", Fmt.Tr)} kg"
                    : label.Price is { } price ? $"tutar {Fmt.M(price)}"
                    : $"adet {label.Quantity}";
        // A total printed on the label is preferred; otherwise the total is computed from the
        // resolved quantity and the sale price.
        decimal total = resolved.LabelTotal ?? WeightRules.Total(resolved.Quantity, p.SalePrice);
        LabelResult = $"Biçim: {label.Profile.Name} · PLU {label.ItemCode} → {p.Name} · {what} · sepete " +
                      $"{resolved.Quantity.ToString("0.###", Fmt.Tr)} {(p.Unit == UnitType.Gram ? "g" : p.Unit == UnitType.Kilogram ? "kg" : "adet")} = {Fmt.M(total)}";
        LabelGood = true;
    }

    /// <summary>
    /// Shows at most five conflicting products and adds " …" when there are more; only PosException
    /// is turned into a message.
    /// </summary>
    [RelayCommand]
    private async Task RefreshConflictsAsync()
    {
        try
        {
            var list = await _catalog.ScaleLabelConflictsAsync();
            ConflictText = list.Count == 0
                ? "Çakışma yok: hiçbir ürün barkodu terazi etiketi önekleriyle başlamıyor."
                : $"{list.Count} ürün barkodu terazi etiketi aralığında: {string.Join(", ", list.Take(5).Select(x => $"{x.Name} ({x.ProductBarcode})"))}" +
                  (list.Count > 5 ? " …" : "") + ". Normal barkod önce aranır; bu ürünlerin barkodlarını değiştirmeniz önerilir.";
        }
        catch (PosException ex) { ConflictText = ex.Message; }
    }

    // Son PLU aktarımının kaydı (DataDir).
    private static string PluSnapshotPath => Path.Combine(AppPaths.DataDir, "terazi-plu-son-aktarim.json");

    /// <summary>
    /// A missing or unreadable snapshot leaves the previous list empty, so the plan is built as if
    /// this were the first transfer.
    /// </summary>
    private async Task RefreshPluAsync()
    {
        PluPlan.Clear();
        var last = new List<PluItem>();
        try
        {
            if (File.Exists(PluSnapshotPath))
            {
                var json = await File.ReadAllTextAsync(PluSnapshotPath);
                last = JsonSerializer.Deserialize<List<PluItem>>(json) ?? [];
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException) { /* kayıt okunamadı: ilk aktarım say */ }

        var products = await _catalog.GetPluProductsAsync();
        // Assumes every product returned here has a PLU; a missing barcode becomes an empty
        // string.
        var desired = products.Select(p => new PluItem(p.Plu!.Value, p.Name, p.SalePrice,
            p.Barcode ?? "", p.Unit)).ToList();
        foreach (var r in PluSync.Plan(desired, last)) PluPlan.Add(r);

        // The add and update counts feed the summary text; the plan itself comes from
        // PluSync.Plan.
        int add = PluPlan.Count(x => x.Change == PluChange.Add),
            upd = PluPlan.Count(x => x.Change == PluChange.Update);
        PluNote = PluPlan.Count == 0
            ? "PLU kodu verilmiş ürün yok. Ürün kartında “Terazi PLU kodu” alanını doldurun."
            : $"{PluPlan.Count} ürün · {add} eklenecek · {upd} güncellenecek · silinecek ürün yok (CalleLix teraziden ürün silmez). " +
              "Teraziye gönderim KAPALI: CAS etiket terazileri için belgelenmiş ürün aktarım protokolü (CL-Works dosya biçimi / ağ protokolü) " +
              "bulunmuyor. Ürünleri terazinin kendi menüsünden veya CL-Works ile bu listeye göre girin.";
    }
}
