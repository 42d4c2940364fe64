/*
 * Backs the settings screen: LoadAsync reads the stored PosSettings and this machine's terminal
 * file into bindable properties, and SaveAsync writes both back after permission and input checks.
 * Build copies the last loaded settings with the edited fields swapped in, so anything this screen
 * does not show keeps its stored value. For that to hold, LoadAsync has to run before a save. The
 * same object also pairs the till with a central server, tests printers and the fiscal device,
 * lists fiscal transactions for manual resolution, and edits scale barcode profiles. Saved is
 * raised only after a successful save.
 */
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Application.Fiscal;
using CalleLix.Desktop.Services;
using CalleLix.Domain;
using CalleLix.Hardware.Fiscal;
using CalleLix.Remote;

namespace CalleLix.Desktop.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Injected services, stored once by the constructor and never replaced.
    /// </summary>
    private readonly ISettingsService _settings;
    private readonly IPrintService _print;
    private readonly CalleLix.Application.ILicenseGate _gate;
    private readonly IFiscalDeviceProvider _devices;
    private readonly IIntegratedCheckoutService _fiscal;
    private readonly IDialogs _dialogs;
    /// <summary>
    /// Last settings read from the store. Build copies it with `with`, so fields not edited here
    /// survive a save. It stays a default instance until LoadAsync runs, and SaveAsync re-reads it
    /// after writing.
    /// </summary>
    private PosSettings _loaded = new();
    /// <summary>
    /// When null, the save, test-print, connect and disconnect commands skip the permission check,
    /// but the fiscal reconcile and resolve commands return without doing anything.
    /// </summary>
    public SessionUser? Session { get; set; }

    public SettingsViewModel(ISettingsService s, IPrintService p, CalleLix.Application.ILicenseGate gate,
        IFiscalDeviceProvider devices, IIntegratedCheckoutService fiscal, IDialogs dialogs)
    {
        _settings = s;
        _print = p;
        _gate = gate;
        _devices = devices;
        _fiscal = fiscal;
        _dialogs = dialogs;
    }

    // Nesne menü profili: yalnızca bilgilendirme amaçlı seçim; fiş düzenleme veya
    // hesap aracı değildir.
    [ObservableProperty] private BusinessProfile businessProfile = BusinessProfiles.Legacy;
    /// <summary>
    /// Build trims every field on this line except the receipt footer, which is saved as typed.
    /// </summary>
    [ObservableProperty] private string businessName = "", address = "", phone = "", taxOffice = "", taxNo = "", receiptFooter = "";
    [ObservableProperty] private string printerName = "";
    /// <summary>
    /// Starts at 80 and is overwritten by the stored width on load; Papers offers 58 and 80.
    /// </summary>
    [ObservableProperty] private int paperWidthMm = 80;
    /// <summary>
    /// cutPaper starts true only until LoadAsync copies the stored flag.
    /// </summary>
    [ObservableProperty] private bool showAllMenus, autoPrint, cutPaper = true, fiscalEnabled;
    [ObservableProperty] private string fiscalBrand = "", fiscalModel = "", fiscalHost = "";
    /// <summary>
    /// FiscalHint compares the brand text to "Hugin", "Pavo" and "inPOS". Any other non-empty text,
    /// the simulator entry included, gets the simulator warning.
    /// </summary>
    public static string[] Brands { get; } = ["Simülatör (test)", "Hugin", "Pavo", "inPOS"];
    public static int[] Papers { get; } = [58, 80];
    public static string[] DocumentMethods => SetupViewModel.DocumentMethods;
    public static string[] CloseBehaviors { get; } = ["Sistem tepsisine küçült", "Programı tamamen kapat"];

    /// <summary>
    /// The first value of each option is the stored code, and both loading and Build pass it
    /// through StockPolicies.Normalize.
    /// </summary>
    public static Option<string>[] StockPolicyOptions { get; } =
    [
        new("approve", "Uyar ve yetkili onayı iste (önerilen)"),
        new("allow", "İzin ver: stok yetersiz olsa da satış yapılır"),
        new("block", "Engelle: yeterli stok olmadan satış yapılmaz")
    ];

    /// <summary>
    /// The keys auto, touch and classic are parsed by KeyboardLauncher.ParseKind when loading and
    /// when testing.
    /// </summary>
    public static Option<string>[] OskKinds { get; } =
    [
        new("auto", "Otomatik (önerilen): dokunmatik klavye görünmezse klasik ekran klavyesi"),
        new("touch", "Yalnızca Windows dokunmatik klavyesi"),
        new("classic", "Klasik ekran klavyesi (osk) — Windows Server ve fiziksel klavyeli kasalar")
    ];

    /// <summary>
    /// Offers hours 0 to 6, matching the clamp in LoadAsync.
    /// </summary>
    public static Option<int>[] DayStartOptions { get; } =
    [
        new(0, "00:00 — gece yarısı (varsayılan)"),
        new(1, "01:00"),
        new(2, "02:00"),
        new(3, "03:00"),
        new(4, "04:00"),
        new(5, "05:00"),
        new(6, "06:00")
    ];

    /// <summary>
    /// Takes the second element of each built-in CAS tuple; AddCasForm receives one of these
    /// strings as a profile format.
    /// </summary>
    public static string[] CasForms { get; } = ScaleBarcode.CasBuiltInForms.Select(x => x.Item2).ToArray();

    public string LegalNote =>
        "Bu seçim yalnızca bilgilendirme amaçlıdır. CalleLix, mali belge düzenleme yükümlülüklerinizi sizin yerinize yerine getirmez; yasal fiş/belge yükümlülükleri işletmenin sorumluluğundadır.";

    /// <summary>
    /// Null when the stored method is blank; Build writes it back as an empty string.
    /// </summary>
    [ObservableProperty] private string? documentMethod;

    /// <summary>Belge türü açılır listesi: seçenekler + kayıtlı değer takılıysa o;
    /// modelde olmayan bir metni sessizce komboboxın içindeki boş satır gibi göstermek yanıltıcı.</summary>
    public IReadOnlyList<string> DocumentMethodOptions =>
        DocumentMethod is { Length: > 0 } m && !DocumentMethods.Contains(m)
            ? [.. DocumentMethods, m]
            : DocumentMethods;

    /// <summary>
    /// Kept as text for the input box. Build falls back to 4443 when it doesn't parse as an
    /// integer, so "44x3" is saved as 4443.
    /// </summary>
    [ObservableProperty] private string fiscalPort = "4443";
    [ObservableProperty] private string fiscalSerial = "";
    /// <summary>Hugin'e verilen VKN'ye kayıtlı, PC Link'e gerçekten basabilen serbest program kimliği.</summary>
    [ObservableProperty] private string fiscalSoftwareId = "";
    [ObservableProperty] private bool fiscalProduction;
    /// <summary>
    /// Set only by TestFiscalAsync and cleared by LoadAsync.
    /// </summary>
    [ObservableProperty] private string fiscalTestResult = "";
    [ObservableProperty] private bool fiscalTestError;
    /// <summary>
    /// False lists only open transactions, because LoadFiscalAsync passes !ShowAllFiscal; changing
    /// it reloads the list.
    /// </summary>
    [ObservableProperty] private bool showAllFiscal;

    /// <summary>
    /// Computed on every read, so LoadAsync raises change notifications for the four license flags
    /// itself.
    /// </summary>
    public bool FiscalLicensed => _gate.HasModule("fiscal-pos");
    public bool FiscalNotLicensed => !FiscalLicensed;
    public bool FiscalAvailable => FiscalPolicy.Available;

    /// <summary>
    /// The inverse of FiscalAvailable, for bindings that need the negated value.
    /// </summary>
    public bool FiscalDeferred => !FiscalPolicy.Available;
    /// <summary>Yazarkasa gerçekten kurulu olsa bile lisansta modül yoksa satış
    /// engellenir (HardwareService.Ready) — ekranda da bu tutarlı olmalı,
    /// yoksa kurulu cihaz sanılır.</summary>
    public bool FiscalLicenseWarn => FiscalAvailable && FiscalNotLicensed;
    /// <summary>
    /// SaveAsync checks this as well, refusing to enable scale barcodes without the module.
    /// </summary>
    public bool ScaleLicensed => _gate.HasModule("cas-scale");
    public bool ScaleNotLicensed => !ScaleLicensed;

    /// <summary>
    /// Saved in PosSettings; the profile rows below are only validated when saving.
    /// </summary>
    [ObservableProperty] private bool scaleBarcodeEnabled;
    /// <summary>Marka Hugin ise ek ayarlar gösterilir.</summary>
    public bool IsHugin => FiscalBrand == "Hugin";

    /// <summary>
    /// Written only through Say, together with StatusError.
    /// </summary>
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;
    /// <summary>
    /// Build trims it and treats null as empty.
    /// </summary>
    [ObservableProperty] private string licenseServerUrl = "";
    /// <summary>
    /// Index 1 is saved as "Exit" and any other index as "Tray", matching the order of
    /// CloseBehaviors.
    /// </summary>
    [ObservableProperty] private int closeBehaviorIndex;
    [ObservableProperty] private int dayStartHour;
    [ObservableProperty] private bool requireOpenShift, sharedShift;
    /// <summary>Barkod stok politikası (<see cref="StockPolicies"/>): izin ver / uyar-onay / engelle.</summary>
    [ObservableProperty] private string stockPolicy = "approve";
    /// <summary>
    /// Auto-open is saved as true only when the keyboard itself is also enabled.
    /// </summary>
    [ObservableProperty] private bool oskEnabled, oskAuto;
    [ObservableProperty] private string oskStatus = "";
    /// <summary>
    /// Normalized on load by parsing and re-keying, so an unknown stored kind is shown as whatever
    /// ParseKind maps it to.
    /// </summary>
    [ObservableProperty] private string oskKind = "auto"; // auto | touch | classic
    [ObservableProperty] private bool soundEnabled;
    /// <summary>
    /// 85 is also the value RestoreSounds resets to; load and save clamp it to 0–100.
    /// </summary>
    [ObservableProperty] private int soundVolume = 85;
    [ObservableProperty] private bool connectionError;

    /// <summary>Olay ses seçimi satırları: açık/kapalı + sınama.</summary>
    public ObservableCollection<SoundRow> SoundRows { get; } = [];

    [RelayCommand]
    private void TestSound(SoundRow? row)
    {
        // A null row does nothing. The test uses the slider's current, unsaved volume.
        if (row is not null) SoundStatus = SoundService.Instance.Test(row.Event, SoundVolume);
    }

    [ObservableProperty] private string soundStatus = "";

    [RelayCommand]
    private void RestoreSounds()
    {
        // Changes only the in-memory rows and slider; nothing is stored until Save.
        SoundVolume = 85;
        foreach (var r in SoundRows) r.IsOn = true;
        SoundStatus = "Varsayılan sesler geri yüklendi (kaydetmeyi unutmayın).";
    }

    [RelayCommand]
    private async Task DiscoverAsync()
    {
        // Clears any earlier error flag before searching.
        ConnectionInfo = "Ağda merkez aranıyor…";
        ConnectionError = false;
        try
        {
            // Searches for up to two seconds on 7462, one of the two ports the failure message
            // asks to open.
            var found = await Discovery.FindAsync(TimeSpan.FromSeconds(2), 7462);
            if (found.Count == 0)
            {
                ConnectionInfo = "Ağda merkez bulunamadı. Merkez bilgisayarda CalleLix Merkez çalışıyor mu, " +
                                 "güvenlik duvarında 7461 ve 7462 " +
                                 "açık mı? Adresi elle de yazabilirsiniz.";
                ConnectionError = true;
                return;
            }

            // The first result is put into the address box even when several are found; the
            // message lists all labels so the user can correct it.
            ServerAddress = found[0].Url;
            ConnectionInfo = found.Count == 1
                ? $"Bulundu: {found[0].Label}. Eşleştirme kodunu girip “Merkeze bağlan”a basın."
                : $"{found.Count} merkez bulundu: " + string.Join(" · ", found.Select(f => f.Label)) +
                  ". İlki yazıldı; doğru değilse adresi düzeltin.";
        }
        catch (SocketException ex)
        {
            // Only socket failures are turned into a message; other exceptions propagate.
            ConnectionInfo = "Ağda arama yapılamadı: " + ex.Message;
            ConnectionError = true;
        }
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // Same permission gate as Disconnect and Save, shown in the connection line instead of the
        // status line.
        if (Session is not null && !Session.Can(Permission.DeviceSettings))
        {
            ConnectionInfo = "Bu ayarı değiştirme yetkiniz yok."; ConnectionError = true; return;
        }
        try
        {
            // PairAsync returns the text to show. The pair code is cleared only on success, so a
            // failed attempt can be retried without retyping it.
            ConnectionInfo = await ServerConnection.PairAsync(ServerAddress, PairCode, AppPaths.TerminalConfigPath);
            ConnectionError = false;
            PairCode = "";
        }
        catch (PosException ex) { ConnectionInfo = ex.Message; ConnectionError = true; }
    }

    [RelayCommand]
    private void Disconnect()
    {
        if (Session is not null && !Session.Can(Permission.DeviceSettings))
        {
            ConnectionInfo = "Bu ayarı değiştirme yetkiniz yok."; ConnectionError = true; return;
        }
        // Nothing changes if the user declines the confirmation.
        if (!_dialogs.Confirm("Tek kasa moduna dönülsün mü?",
                "Bu bilgisayar merkezden ayrılır ve yeniden başlatınca bu bilgisayardaki " +
                "yerel veritabanıyla çalışır. Merkezdeki kayıtlar silinmez."))
            return;

        // Only the terminal file is changed; the message asks for a restart because the running
        // session is not switched.
        ServerConnection.Disconnect(AppPaths.TerminalConfigPath);
        ConnectionInfo = "Merkez bağlantısı kaldırıldı. Değişikliğin geçerli olması için CalleLix'u yeniden başlatın.";
        ConnectionError = false;
    }

    [RelayCommand]
    private async Task TestOskAsync()
    {
        // Seçili türü denetlemek için geçici olarak uygula, sonra eski türe dön (Kaydet'ten bağımsız).
        var klavye = OnScreenKeyboard.Instance;
        // The current kind is saved first, and the finally block puts it back even if the toggle
        // throws, so a test never changes the active setting.
        var eski = klavye.Kind;
        klavye.Kind = KeyboardLauncher.ParseKind(OskKind);
        OskStatus = "Ekran klavyesi açılıyor…";
        try { OskStatus = (await klavye.ToggleAsync()).Message; }
        finally { klavye.Kind = eski; }
    }

    /// <summary>
    /// Empty text for no brand; every unlisted brand falls to the simulator warning.
    /// </summary>
    public string FiscalHint => FiscalBrand switch
    {
        // Hugin REST (varsayılan port 4443). Adaptör, Hugin'in yayımladığı bir API
        // belgesine göre yazıldı (REST/HTTPS, JWT, basic auth, {code, data}) ve sahte
        // cihaza karşı uçtan uca bir sözleşme testinden geçiyor — gerçek cihazda
        // DENENMEDİ; bunu her zaman açık yazıyoruz.
        // Pavo/inPOS adaptörü yok: o markayı seçip satış yapmak "Mali
        // fiş üretilmiş" gösterip mali satış yapmamaktır — UI de dürüst olmalı.
        "Hugin" => "Hugin PC Link (REST/HTTPS, varsayılan port 4443). Adaptör, Hugin'in " +
            "yayımladığı API belgesine göre yazıldı ve sahte cihazla sözleşme testinden geçti; " +
            "GERÇEK CİHAZDA HENÜZ TEST EDİLMEDİ. Kullanım için Hugin entegrasyon sözleşmesi, VKN tanımı ve " +
            "cihazda PC Link eşleştirmesi gerekir.",
        "Pavo" => "Pavo adaptörü yok: üreticinin harici satış entegrasyonu dokümanı ve yetkisi " +
            "bekleniyor. Bu marka seçiliyken satış yapılamaz.",
        "inPOS" => "inPOS adaptörü yok: üreticinin GMP-3/SDK dokümanı ve yetkisi bekleniyor. " +
            "Bu marka seçiliyken satış yapılamaz.",
        "" => "",
        _ => "Simülatör gerçek cihaz değildir; yalnızca deneme içindir. Mali fiş düzenlemez."
    };

    /// <summary>
    /// Filled by LoadAsync, LoadJobsAsync and LoadFiscalAsync, which clear each list before
    /// refilling it.
    /// </summary>
    public ObservableCollection<string> Printers { get; } = [];
    public ObservableCollection<PrintJobRow> Jobs { get; } = [];
    public ObservableCollection<FiscalTxRow> FiscalRows { get; } = [];
    public ObservableCollection<ProfileRow> Profiles { get; } = [];

    /// <summary>
    /// Raises the ProfileOptions notification only after _loaded is set and before BusinessProfile
    /// is assigned. That way the list depends on the new settings and already holds the selected
    /// item when selection happens.
    /// </summary>
    public async Task LoadAsync()
    {
        var s = await _settings.GetAsync();
        _loaded = s;
        LicenseServerUrl = s.LicenseServerUrl;
        // "Exit" maps to index 1, and any other stored value, empty included, maps to 0.
        CloseBehaviorIndex = s.CloseBehavior == "Exit" ? 1 : 0;
        // Clamps to 0–6, so a stored 9 shows as 6 and -1 as 0.
        DayStartHour = Math.Clamp(s.DayStartHour, 0, 6);
        RequireOpenShift = s.RequireOpenShift;
        SharedShift = s.SharedShift;
        StockPolicy = StockPolicies.Normalize(s.StockPolicy);
        BusinessName = s.BusinessName;
        Address = s.Address;
        Phone = s.Phone;
        TaxOffice = s.TaxOffice;
        TaxNo = s.TaxNo;
        ReceiptFooter = s.ReceiptFooter;
        PrinterName = s.PrinterName;
        PaperWidthMm = s.PaperWidthMm;
        AutoPrint = s.AutoPrint;
        CutPaper = s.CutPaper;
        FiscalEnabled = s.FiscalEnabled;
        FiscalBrand = s.FiscalBrand;
        FiscalModel = s.FiscalModel;
        FiscalHost = s.FiscalHost;
        FiscalSoftwareId = s.FiscalSoftwareId;
        FiscalPort = s.FiscalPort.ToString();
        FiscalSerial = s.FiscalSerial;
        FiscalProduction = s.FiscalProduction;
        // A whitespace-only method becomes null, so the combobox shows no selection instead of an
        // extra blank option.
        DocumentMethod = string.IsNullOrWhiteSpace(s.DocumentMethod) ? null : s.DocumentMethod;
        ScaleBarcodeEnabled = s.ScaleBarcodeEnabled;
        OnPropertyChanged(nameof(ProfileOptions));
        BusinessProfile = BusinessProfiles.Find(s.BusinessProfile);
        ShowAllMenus = s.ShowAllMenus;

        // Keyboard, sound and server connection live in this machine's terminal file, not in the
        // shared PosSettings.
        var terminal = TerminalConfig.Load(AppPaths.TerminalConfigPath);
        OskEnabled = terminal.OnScreenKeyboard;
        OskAuto = terminal.OnScreenKeyboardAuto;
        OskKind = KeyboardLauncher.KindKey(KeyboardLauncher.ParseKind(terminal.OnScreenKeyboardKind));
        OskStatus = "";
        SoundEnabled = terminal.SoundEnabled;
        SoundVolume = Math.Clamp(terminal.SoundVolume, 0, 100);
        SoundStatus = "";
        // Every catalog event starts on unless it appears in the stored disabled list.
        var disabled = SoundCatalog.ParseDisabled(terminal.SoundDisabled);
        SoundRows.Clear();
        foreach (var info in SoundCatalog.All)
            SoundRows.Add(new SoundRow(info) { IsOn = !disabled.Contains(info.Event) });

        IsClientMode = terminal.IsClient;
        ServerAddress = terminal.ServerUrl;
        ConnectionError = false;
        // The message depends only on the client flag read from the terminal file.
        ConnectionInfo = terminal.IsClient
            ? "Bu kasa merkeze bağlı: " + terminal.ServerUrl + ". Satış, stok, cari ve raporlar merkezde tutulur."
            : "Tek kasa: kayıtlar bu bilgisayardaki veritabanında.";

        Profiles.Clear();
        // Profiles are decoded from the stored settings and wrapped as editable rows.
        foreach (var profile in ScaleProfiles.Load(s)) Profiles.Add(ProfileRow.From(profile));

        foreach (var name in new[] { nameof(FiscalLicensed), nameof(FiscalNotLicensed), nameof(ScaleLicensed), nameof(ScaleNotLicensed) })
            OnPropertyChanged(name);

        Printers.Clear();
        // A file target under the data directory always comes first, so the list is never empty.
        Printers.Add("FILE:" + Path.Combine(AppPaths.DataDir, "fis-cikti"));
        try
        {
            // Any failure while listing queues leaves only the file target.
            foreach (var queue in new LocalPrintServer().GetPrintQueues()) Printers.Add(queue.Name);
        }
        catch
        {
            // Yazdırma hizmetine ulaşılamazsa yalnızca dosya çıktısı listelenir.
        }

        // Jobs then fiscal rows are loaded one after the other, after the form fields are set.
        FiscalTestResult = "";
        await LoadJobsAsync();
        await LoadFiscalAsync();
    }

    /// <summary>
    /// Copies _loaded and replaces only the fields shown here. Before LoadAsync it starts from a
    /// default PosSettings, so unshown fields would take default values.
    /// </summary>
    private PosSettings Build() => _loaded with
    {
        CloseBehavior = CloseBehaviorIndex == 1 ? "Exit" : "Tray",
        LicenseServerUrl = (LicenseServerUrl ?? "").Trim(),
        DayStartHour = DayStartHour,
        RequireOpenShift = RequireOpenShift,
        SharedShift = SharedShift,
        StockPolicy = StockPolicies.Normalize(StockPolicy),
        BusinessName = BusinessName.Trim(),
        Address = Address.Trim(),
        Phone = Phone.Trim(),
        TaxOffice = TaxOffice.Trim(),
        TaxNo = TaxNo.Trim(),
        ReceiptFooter = ReceiptFooter,
        PrinterName = PrinterName ?? "",
        PaperWidthMm = PaperWidthMm,
        AutoPrint = AutoPrint,
        CutPaper = CutPaper,
        FiscalEnabled = FiscalEnabled,
        FiscalBrand = FiscalBrand ?? "",
        FiscalModel = FiscalModel,
        FiscalHost = FiscalHost,
        FiscalSoftwareId = (FiscalSoftwareId ?? "").Trim(),
        FiscalPort = int.TryParse(FiscalPort, out var port) ? port : 4443,
        FiscalSerial = FiscalSerial,
        FiscalProduction = FiscalProduction,
        DocumentMethod = DocumentMethod ?? "",
        BusinessProfile = BusinessProfile.Code,
        ShowAllMenus = ShowAllMenus,
        ScaleBarcodeEnabled = ScaleBarcodeEnabled,
        ScaleBarcodeProfilesJson = ScaleProfiles.Save(Profiles.Select(x => x.ToProfile()))
    };

    /// <summary>
    /// Checks run in order: permission, fiscal brand, scale license, then each barcode profile. The
    /// first failure sets the status and stops before anything is written.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (Session is not null && !Session.Can(Permission.DeviceSettings))
        {
            Say("Ayarları değiştirme yetkiniz yok.", true);
            return;
        }

        if (FiscalEnabled && string.IsNullOrWhiteSpace(FiscalBrand))
        {
            Say("Yazarkasa entegrasyonu için marka seçin.", true);
            return;
        }

        if (ScaleBarcodeEnabled && !ScaleLicensed)
        {
            Say("Lisansınız CAS Terazi modülünü içermiyor.", true);
            // Also unticks the box so the next save can go through without the scale module.
            ScaleBarcodeEnabled = false;
            return;
        }

        // Profiller diske yazılmadan önce denetlenir: yanlış biçim ilk okutmada
        // "ürün yok"a düşer, yanlış endeks sessizce yanlış ürün/tutar çözerdi.
        foreach (var profile in Profiles)
        {
            // Reports only the first invalid profile, by name.
            var problem = profile.ToProfile().Validate();
            if (problem is not null) { Say($"Barkod profili “{profile.Name}”: {problem}", true); return; }
        }

        try
        {
            // Sends no user id when there is no session.
            await _settings.SaveAsync(Build(), Session?.Id);
            // Re-reads after writing so the next Build starts from the stored values.
            _loaded = await _settings.GetAsync();
            // Ekran klavyesi ve ses ayarları bu bilgisayarın terminal dosyasına yazılır.
            var terminal = TerminalConfig.Load(AppPaths.TerminalConfigPath) with
            {
                OnScreenKeyboard = OskEnabled,
                OnScreenKeyboardAuto = OskEnabled && OskAuto,
                OnScreenKeyboardKind = OskKind,
                SoundEnabled = SoundEnabled,
                SoundVolume = Math.Clamp(SoundVolume, 0, 100),
                SoundDisabled = SoundCatalog.ToCsv(SoundRows.Where(r => !r.IsOn).Select(r => r.Event))
            };
            // The file is written first and then applied to the running keyboard and sound
            // services, so the change takes effect without a restart.
            terminal.Save(AppPaths.TerminalConfigPath);
            OnScreenKeyboard.Instance.Apply(terminal);
            SoundService.Instance.Apply(terminal);
            Say("Ayarlar kaydedildi.", false);
            Saved?.Invoke();
        }
        catch (PosException ex)
        {
            // LoadAsync restores the form to the stored values; the error message is set again
            // once the reload has finished.
            Say(ex.Message, true);
            await LoadAsync();
            Say(ex.Message, true);
        }
    }

    /// <summary>
    /// The status line and error flag always change together.
    /// </summary>
    private void Say(string message, bool error = false)
    {
        Status = message;
        StatusError = error;
    }

    [RelayCommand]
    private async Task TestPrintAsync()
    {
        // Saves the on-screen settings first, so the test page uses the printer and paper
        // currently selected; a failed save stops before anything is queued.
        if (Session is not null && !Session.Can(Permission.DeviceSettings))
        {
            Say("Ayarları değiştirme yetkiniz yok.", true);
            return;
        }

        try { await _settings.SaveAsync(Build(), Session?.Id); }
        catch (PosException ex) { Say(ex.Message, true); return; }
        await _print.EnqueueTestPageAsync();
        await LoadJobsAsync();
        // Judges the result by the first row of the refreshed job list. With no row the message
        // ends without any detail.
        var job = Jobs.FirstOrDefault();
        var printed = job is not null && job.Status == Domain.PrintJobStatus.Printed;
        Say(printed
                ? "Test sayfası gönderildi (fiziksel çıktıyı yazıcıdan kontrol edin)."
                : "Test yazdırması başarısız: " + job?.Error,
            !printed);
    }

    public async Task LoadJobsAsync()
    {
        // Asks for at most 100 jobs.
        var rows = await _print.GetJobsAsync(100);
        Jobs.Clear();
        foreach (var r in rows) Jobs.Add(r);
    }

    [RelayCommand]
    private async Task RetryAsync(PrintJobRow j)
    {
        await _print.RetryAsync(j.Id);
        await LoadJobsAsync();
    }

    [RelayCommand]
    private async Task TestFiscalAsync()
    {
        FiscalTestResult = "Cihaza bağlanılıyor…";
        FiscalTestError = false;
        try
        {
            var device = _devices.Resolve(Build());
            var result = await device.TestConnectionAsync(CancellationToken.None);
            // Every result kind other than Confirmed counts as a failed connection.
            FiscalTestError = result.Kind != DeviceResultKind.Confirmed;
            FiscalTestResult = (FiscalTestError ? "Bağlantı kurulamadı: " : "Bağlı. ") + result.Message;

            // Seri no alanı boşsa Hugin cihazının bildirdiği seri numarasıyla doldurulur.
            if (result.Kind == DeviceResultKind.Confirmed && device is HuginFiscalAdapter
                                                         && string.IsNullOrWhiteSpace(FiscalSerial)
                                                         && result.DeviceRef is { Length: > 0 } reportedSerial)
                FiscalSerial = reportedSerial;
        }
        catch (PosException ex)
        {
            FiscalTestError = true;
            FiscalTestResult = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ReconcileAsync(FiscalTxRow row)
    {
        // Does nothing without a session, which the service needs for the reconcile call.
        if (Session is null) return;
        try
        {
            var message = await _fiscal.ReconcileAsync(row.Id, Session);
            Say(message, false);
        }
        catch (PosException ex) { Say(ex.Message, true); }
        await LoadFiscalAsync();
    }

    [RelayCommand]
    private async Task CloseUnpaidAsync(FiscalTxRow row)
    {
        if (Session is null) return;
        // Asks how non-payment was verified; cancelling the prompt ends the command with no
        // change.
        var note = _dialogs.Prompt("Ödeme alınmadı olarak kapat",
            $"{Fmt.M(row.Amount)} tutarındaki işlem için cihazda ödeme alınmadığını nasıl doğruladınız?", "");
        if (note is null) return;
        try
        {
            // Closes the transaction as unpaid with no slip number; the list is reloaded whether
            // or not this succeeds.
            await _fiscal.ResolveManuallyAsync(row.Id, paid: false, null, note, Session);
            Say("İşlem ödeme alınmadı olarak kapatıldı; satış kaydedilmedi.", false);
        }
        catch (PosException ex) { Say(ex.Message, true); }
        await LoadFiscalAsync();
    }

    [RelayCommand]
    private async Task ConfirmPaidAsync(FiscalTxRow row)
    {
        if (Session is null) return;
        // Asks for both the slip number and a note, and cancelling either prompt stops without a
        // call.
        var slip = _dialogs.Prompt("Ödeme alındı olarak kaydet", "Cihazın bastığı mali fişin numarası:", "");
        if (slip is null) return;
        var note = _dialogs.Prompt("Ödeme alındı olarak kaydet",
            "Açıklama (ör. fiş müşteride görüldü, cihaz raporunda var):", "");
        if (note is null) return;
        try
        {
            await _fiscal.ResolveManuallyAsync(row.Id, paid: true, slip, note, Session);
            Say("Satış kaydedildi; yeniden tahsilat yapılmadı.", false);
        }
        catch (PosException ex) { Say(ex.Message, true); }
        await LoadFiscalAsync();
    }

    /// <summary>
    /// Each load takes the next number. After the await, a load whose number is no longer the
    /// latest drops its rows, so with loads 1 and 2 in flight, load 1 finishing last changes
    /// nothing.
    /// </summary>
    private int _fiscalVersion;
    public async Task LoadFiscalAsync()
    {
        var version = ++_fiscalVersion;
        var rows = await _fiscal.ListAsync(!ShowAllFiscal, 50);
        if (version != _fiscalVersion) return;
        FiscalRows.Clear();
        foreach (var r in rows) FiscalRows.Add(r);
        // HasOpenFiscal is computed from the rows, so its notification is raised after every
        // refill.
        OnPropertyChanged(nameof(HasOpenFiscal));
    }

    /// <summary>İşlem kartında yalnızca bu durumlardaki kayıtlarda <c>Çözümle</c> gösterilir:
    /// "ödeme alındı / ödeme alınmadı" kararını hiçbir mekanizma vermemiş durum.</summary>
    public bool HasOpenFiscal => FiscalRows.Any(r => r.IsOpen);

    [RelayCommand]
    private void AddProfile()
    {
        // A new row gets a placeholder name and format; it is validated only when saving.
        Profiles.Add(new ProfileRow { Name = "Yeni profil", Format = "29IIIIIWWWWWC" });
    }

    [RelayCommand]
    private void AddCasForm(string format)
    {
        // Preset rows use prefix "2" and the chosen built-in format.
        Profiles.Add(new ProfileRow { Name = "CAS hazır biçim " + format, Format = format, Prefix = "2" });
    }

    [RelayCommand]
    private void RemoveProfile(ProfileRow row)
    {
        Profiles.Remove(row);
    }

    [ObservableProperty] private string serverAddress = "";
    [ObservableProperty] private string pairCode = "";
    [ObservableProperty] private string connectionInfo = "";
    [ObservableProperty] private bool isClientMode;
    /// <summary>
    /// Raised only after both the settings and the terminal file have been saved.
    /// </summary>
    public event Action? Saved;

    /// <summary>Açılır listeler için bilgi amaçlı seçenekler.</summary>
    public IReadOnlyList<BusinessProfile> ProfileOptions
        => _loaded.BusinessProfile.Length != 0 ? BusinessProfiles.All
            : [BusinessProfiles.Legacy, .. BusinessProfiles.All];

    /// <summary>
    /// An empty profile code means no profile is chosen. Otherwise the text shows the support
    /// level, then missing features and any regulatory note on separate lines.
    /// </summary>
    public string BusinessProfileInfo => BusinessProfile.Code.Length == 0
        ? "Profil seçilmemiş: tüm menüler görünür."
        : $"{BusinessProfiles.SupportText(BusinessProfile.Support)}: {BusinessProfile.Summary}" +
          (BusinessProfile.Missing.Length == 0
              ? "" : "\nHenüz olmayanlar: " + string.Join("; ", BusinessProfile.Missing) + ".")
          + (BusinessProfile.Regulatory is { } regulatory ? "\n" + regulatory : "");

    /// <summary>
    /// The generated setter calls these hooks, which refresh the computed texts that depend on the
    /// changed field.
    /// </summary>
    partial void OnBusinessProfileChanged(BusinessProfile value)
        => OnPropertyChanged(nameof(BusinessProfileInfo));

    partial void OnFiscalBrandChanged(string? value)
    {
        OnPropertyChanged(nameof(FiscalHint));
        OnPropertyChanged(nameof(IsHugin));
    }

    partial void OnDocumentMethodChanged(string? value)
    {
        OnPropertyChanged(nameof(DocumentMethodOptions));
    }

    /// <summary>
    /// The reload is started without awaiting; LoadFiscalAsync's version counter discards any older
    /// result that finishes later.
    /// </summary>
    partial void OnShowAllFiscalChanged(bool value) => _ = LoadFiscalAsync();
}
