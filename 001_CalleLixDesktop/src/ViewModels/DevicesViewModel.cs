/*
 * Backs the hardware settings screen: it reads the saved printer target, splits it into editable
 * fields, rebuilds them into a validated PrinterTarget, and saves it together with the paper, cut,
 * auto-print and drawer options. Target() is the single validation point, and SaveAsync,
 * QueryStatusAsync and TestPrintAsync all go through it. The Devices summary rows are rebuilt from
 * persisted settings after loading, saving and test printing, not from unsaved fields. Session
 * should be assigned before LoadAsync, because the permission flags are only re-announced there. A
 * small barcode test times key presses to tell a scanner from manual typing.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Hardware.Printing;

namespace CalleLix.Desktop.ViewModels;

public sealed partial class DevicesViewModel(ISettingsService settings, IPrinterTransport transport, IPrintService print,
    ICashDrawerService drawer, ILicenseGate gate, ScaleProvider scales) : ObservableObject
{
    /// <summary>
    /// Null makes CanEdit and CanOpenDrawer false, and makes OpenDrawerAsync do nothing.
    /// </summary>
    public SessionUser? Session { get; set; }
    public ObservableCollection<DeviceRow> Devices { get; } = [];
    public ObservableCollection<string> WindowsPrinters { get; } = [];
    public ObservableCollection<string> SerialPorts { get; } = [];

    /// <summary>
    /// Supplied by the host; when it is null the command finishes at once without doing anything.
    /// </summary>
    public Func<Task>? OpenScales { get; set; }

    [RelayCommand]
    private Task OpenScalesAsync() => OpenScales?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// Recomputed from ScaleProvider on every read and has no change notification of its own, so
    /// LoadAsync raises one explicitly. Without a setup only the provider status is shown;
    /// otherwise name, model title and description come first and the status follows on a new line.
    /// </summary>
    public string ScaleSummary
    {
        get
        {
            var setup = scales.Setup;
            return setup is null ? scales.Status : $"{setup.Name} · {setup.Model?.Title} · {setup.Describe}{System.Environment.NewLine}{scales.Status}";
        }
    }

    public ObservableCollection<DrawerEventRow> DrawerHistory { get; } = [];

    // Bağlantı türü
    public IReadOnlyList<Choice<PrinterConnection>> ConnectionOptions { get; } =
    [
        new(PrinterConnection.None, "Yazıcı yok"),
        new(PrinterConnection.WindowsQueue, "Windows yazıcısı (USB / sürücülü)"),
        new(PrinterConnection.Tcp, "Ağ yazıcısı (Ethernet / Wi-Fi)"),
        new(PrinterConnection.Serial, "Seri port (COM)"),
        new(PrinterConnection.File, "Dosyaya yazdır (deneme)"),
    ];
    /// <summary>
    /// LoadAsync maps any stored width other than 58 to 80, so the picker always matches one of
    /// these values.
    /// </summary>
    public IReadOnlyList<int> PaperOptions { get; } = [80, 58];
    public IReadOnlyList<int> BaudOptions { get; } = [9600, 19200, 38400, 57600, 115200];

    [ObservableProperty] private PrinterConnection connection;
    [ObservableProperty] private string? windowsPrinter;
    [ObservableProperty] private string host = "";
    /// <summary>
    /// Kept as text for the input box; Target() parses it and checks its range.
    /// </summary>
    [ObservableProperty] private string port = "9100";
    [ObservableProperty] private string? serialPort;
    [ObservableProperty] private int baud = 9600;
    [ObservableProperty] private int paperWidth = 80;
    [ObservableProperty] private bool cutPaper = true;
    [ObservableProperty] private bool autoPrint;
    [ObservableProperty] private bool openDrawerOnCash;
    [ObservableProperty] private string printerStatus = "";
    /// <summary>
    /// Both flags can be false together, which QueryStatusAsync uses for an unknown but not
    /// alarming result.
    /// </summary>
    [ObservableProperty] private bool printerStatusBad;
    [ObservableProperty] private bool printerStatusGood;
    [ObservableProperty] private string drawerStatus = "";
    [ObservableProperty] private bool drawerStatusBad;

    [ObservableProperty] private string scanText = "";
    [ObservableProperty] private string scanResult = "Okuyucuyla bir barkod okutun.";
    [ObservableProperty] private bool scanGood;

    [ObservableProperty] private string? status = "";
    [ObservableProperty] private bool statusError;
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// These computed flags raise no notifications themselves; OnConnectionChanged announces them
    /// whenever Connection changes.
    /// </summary>
    public bool IsWindows => Connection == PrinterConnection.WindowsQueue;
    public bool IsTcp => Connection == PrinterConnection.Tcp;
    public bool IsSerial => Connection == PrinterConnection.Serial;
    public bool IsFile => Connection == PrinterConnection.File;
    public bool HasPrinter => Connection != PrinterConnection.None;
    /// <summary>
    /// Editing device settings is gated by the UserManagement permission; a null session yields
    /// false.
    /// </summary>
    public bool CanEdit => Session?.Can(Permission.UserManagement) ?? false;
    public bool CanOpenDrawer => Session?.Can(Permission.OpenDrawer) ?? false;

    partial void OnConnectionChanged(PrinterConnection value)
    {
        // Clears PrinterStatus because any earlier result belongs to the previous connection type.
        foreach (string p in new[] { nameof(IsWindows), nameof(IsTcp), nameof(IsSerial), nameof(IsFile), nameof(HasPrinter) }) OnPropertyChanged(p);
        PrinterStatus = "";
    }

    /// <summary>
    /// Single channel for the general message and its error flag; TestPrintAsync reads StatusError
    /// after SaveAsync to decide whether to continue.
    /// </summary>
    private void Say(string s, bool err = false) { Status = s; StatusError = err; }

    public async Task LoadAsync()
    {
        Say("");
        PrinterStatus = "";
        DrawerStatus = "";
        // Read once here and handed to RefreshDevicesAsync at the end, so the summary matches what
        // was loaded.
        PosSettings s = await settings.GetAsync();

        WindowsPrinters.Clear();
        // Both lists are rebuilt on every load, so newly attached printers and ports appear.
        foreach (string n in PrinterTransport.WindowsPrinters()) WindowsPrinters.Add(n);
        SerialPorts.Clear();
        foreach (string n in PrinterTransport.SerialPorts()) SerialPorts.Add(n);

        // Only the fields of the stored connection type take stored values; the others get
        // defaults (first installed printer, first port, TCP port 9100, 9600 baud), so switching
        // type pre-fills usable values.
        var target = PrinterTarget.Parse(s.PrinterName);
        Connection = target.Connection;
        WindowsPrinter = target.Connection == PrinterConnection.WindowsQueue ? target.Name : WindowsPrinters.FirstOrDefault();
        Host = target.Host;
        Port = (target.Connection == PrinterConnection.Tcp ? target.Port : 9100).ToString();
        SerialPort = target.Connection == PrinterConnection.Serial ? target.Name : SerialPorts.FirstOrDefault();
        Baud = target.Connection == PrinterConnection.Serial ? target.BaudRate : 9600;
        // Seçili port kurulu listede yoksa da göstermek gerekir.
        if (target.Connection == PrinterConnection.Serial && SerialPort is not null && !SerialPorts.Contains(SerialPort))
            SerialPorts.Add(SerialPort);
        // Same as the serial case: a saved queue that is no longer installed is still listed so
        // the selection can show it.
        if (target.Connection == PrinterConnection.WindowsQueue && WindowsPrinter is not null && !WindowsPrinters.Contains(WindowsPrinter))
            WindowsPrinters.Add(WindowsPrinter);

        OnPropertyChanged(nameof(ScaleSummary));
        // Example: a stored width of 76 becomes 80.
        PaperWidth = s.PaperWidthMm == 58 ? 58 : 80;
        CutPaper = s.CutPaper;
        AutoPrint = s.AutoPrint;
        OpenDrawerOnCash = s.OpenDrawerOnCash;
        // Re-announced because Session may have changed since the last load.
        foreach (string p in new[] { nameof(CanEdit), nameof(CanOpenDrawer) }) OnPropertyChanged(p);

        await LoadDrawerHistoryAsync();
        await RefreshDevicesAsync(s);
    }

    /// <summary>
    /// Asks the drawer service for the last 8 events and replaces the list each time.
    /// </summary>
    private async Task LoadDrawerHistoryAsync()
    {
        DrawerHistory.Clear();
        foreach (DrawerEventRow row in await drawer.HistoryAsync(8)) DrawerHistory.Add(row);
    }

    /// <summary>
    /// Returns exactly one of a target or a user-facing error. Example: Host " printer " with Port
    /// "9100" parses "TCP:printer:9100"; a Port of "0", "70000" or "abc" returns the range message
    /// instead. Serial is built as "{port}:{baud}", and File points at a fixed output path under
    /// AppPaths.DataDir.
    /// </summary>
    private (PrinterTarget? Target, string? Error) Target()
    {
        return Connection switch
        {
            PrinterConnection.None => (new PrinterTarget(PrinterConnection.None, "", "", 9100, 9600), null),
            PrinterConnection.WindowsQueue => string.IsNullOrWhiteSpace(WindowsPrinter)
                ? (null, "Windows yazıcısını seçin.")
                : (PrinterTarget.Parse(WindowsPrinter), null),
            PrinterConnection.Tcp => string.IsNullOrWhiteSpace(Host) ? (null, "Yazıcının IP adresini girin (yazıcının kendi ayar fişinde yazar).")
                : !int.TryParse(Port, out int p) || p is <= 0 or > 65535 ? (null, "Port 1–65535 arasında olmalı (çoğu yazıcıda 9100).")
                : (PrinterTarget.Parse($"TCP:{Host.Trim()}:{p}"), null),
            PrinterConnection.Serial => string.IsNullOrWhiteSpace(SerialPort) ? (null, "Seri portu seçin.")
                : (PrinterTarget.Parse($"{SerialPort}:{Baud}"), null),
            PrinterConnection.File => (PrinterTarget.Parse("FILE:" + System.IO.Path.Combine(AppPaths.DataDir, "fis-cikti")), null),
            _ => (null, "Bağlantı türünü seçin."),
        };
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The permission check comes before validation, so users without rights see only the
        // permission message.
        if (!CanEdit) { Say("Cihaz ayarlarını değiştirme yetkiniz yok.", true); return; }
        var (target, err) = Target();
        if (target is null) { Say(err!, true); return; }

        try
        {
            PosSettings s = await settings.GetAsync();
            // The record copy keeps every other setting unchanged; auto-print and
            // open-drawer-on-cash are stored as false when no printer is chosen, even if their
            // boxes are ticked.
            await settings.SaveAsync(s with
            {
                PrinterName = target.ToString(),
                PaperWidthMm = PaperWidth,
                CutPaper = CutPaper,
                AutoPrint = AutoPrint && target.Connection != PrinterConnection.None,
                OpenDrawerOnCash = OpenDrawerOnCash && target.Connection != PrinterConnection.None,
            }, Session?.Id);
            // The terminal config only chooses the message: client terminals are told the change
            // applies to this register only.
            var term = TerminalConfig.Load(AppPaths.TerminalConfigPath);
            Say(term.IsClient ? "Donanım ayarları bu kasa için kaydedildi (diğer kasaların yazıcısı değişmez)." : "Donanım ayarları kaydedildi.");
            // Re-read after saving so the summary shows what was actually persisted.
            PosSettings saved = await settings.GetAsync();
            await RefreshDevicesAsync(saved);
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task QueryStatusAsync()
    {
        var (target, err) = Target();
        // Validation errors go to the printer status line, not the general status.
        if (target is null) { PrinterStatus = err!; PrinterStatusBad = true; PrinterStatusGood = false; return; }
        IsBusy = true;
        try
        {
            PrinterStatus status = await transport.QueryStatusAsync(target, default);
            // Targets that cannot report realtime status get a prefix saying so in front of the
            // transport's message.
            PrinterStatus = (target.SupportsRealtimeStatus ? "" : "Windows/dosya bağlantısında gerçek zamanlı durum okunamaz · ") + status.Message;
            PrinterStatusGood = status.Ready;
            // Bad when the state is known and not ready, or unknown on a target that should report
            // it. Example: a file target returning Known=false leaves both flags false.
            PrinterStatusBad = (status.Known && !status.Ready) || (!status.Known && target.SupportsRealtimeStatus);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task TestPrintAsync()
    {
        // Saves first so the test uses the current fields; any permission, validation or save
        // error has already set StatusError, and the test stops.
        await SaveAsync();
        if (StatusError) return;
        // Saving with no printer succeeds, so this case is checked after the save.
        if (Connection == PrinterConnection.None) { Say("Önce yazıcı bağlantısını seçin.", true); return; }
        IsBusy = true;
        try
        {
            await print.EnqueueTestPageAsync();
            // Looks for the first test-page job among the five that GetJobsAsync returns; if none
            // is found, ok is false and the unknown-error text is used.
            System.Collections.Generic.List<PrintJobRow> jobs = await print.GetJobsAsync(5);
            PrintJobRow? test = jobs.FirstOrDefault(j => j.Kind == Domain.PrintJobKind.TestPage);
            bool ok = test?.Status == Domain.PrintJobStatus.Printed;
            Say(ok
                ? (Connection == PrinterConnection.File ? "Test fişi dosyaya yazıldı (gerçek yazıcı değil)." : "Test fişi yazıcıya gönderildi. Kâğıtta Türkçe harflerin doğru çıktığını kontrol edin.")
                : $"Test fişi yazdırılamadı: {test?.Error ?? "bilinmeyen hata"} İş yazdırma kuyruğunda bekliyor; Ayarlar > Yazdırma işleri'nden yeniden denenebilir.", !ok);
            PosSettings s = await settings.GetAsync();
            // Passes the outcome so the printer row shows a test passed or failed instead of just
            // configured.
            await RefreshDevicesAsync(s, printTest: ok);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task OpenDrawerAsync()
    {
        if (Session is null) return;
        // The reason label and manual flag go to the drawer service; the history is reloaded so
        // the new event appears.
        DrawerOpenResult r = await drawer.OpenAsync("Donanım testi", Session, manual: true);
        DrawerStatus = r.Message;
        DrawerStatusBad = !r.Opened;
        await LoadDrawerHistoryAsync();
    }

    // --- Barkod okuyucu deneme ---------------------------------------------

    private readonly Stopwatch _scanClock = new();
    /// <summary>
    /// Counts keys since the last ScanDone; zero means the next key starts the timer.
    /// </summary>
    private int _scanChars;

    /// <summary>Her tuş basımında çağrılır: okuyucu ~30 ms/karakter, insan ~150+.</summary>
    public void ScanKey()
    {
        // The clock restarts only on the first key, so the elapsed time covers the whole burst up
        // to ScanDone.
        if (_scanChars == 0) _scanClock.Restart();
        _scanChars++;
    }

    [RelayCommand]
    private void ScanDone()
    {
        string code = ScanText.Trim();
        long ms = _scanClock.ElapsedMilliseconds;
        // Max(1) prevents division by zero when ScanDone fires with no counted keys; the counter
        // is reset before the empty-code return so the next scan starts fresh.
        int chars = Math.Max(1, _scanChars);
        _scanChars = 0;
        ScanText = "";
        if (code.Length == 0) return;

        double msPerChar = (double)ms / chars;
        // Example: 13 characters in 260 ms gives 20 ms per character, which counts as a scanner;
        // the same code in 2000 ms gives about 154, which counts as typing. Fewer than 6
        // characters never counts as a scanner, whatever the speed.
        bool readerSpeed = chars >= 6 && msPerChar < 35;
        string note = Ean.Describe(code);
        ScanResult = $"Okunan: {code} ({code.Length} karakter) · {note} · "
            + (readerSpeed
                ? $"okuyucu hızı ({msPerChar:0} ms/karakter) — barkod okuyucu çalışıyor."
                : $"elle yazım hızı ({msPerChar:0} ms/karakter); okuyucuyla deneyin.");
        // Success also requires that the Ean.Describe note does not contain "hatalı".
        ScanGood = readerSpeed && !note.Contains("hatalı");
        // Such characters in the code point to a keyboard layout mismatch, so a layout hint is
        // appended.
        if (code.Any(ch => "şŞçÇğĞıİöÖüÜ\"é".Contains(ch)))
            ScanResult += " Kodda Türkçe harf var: okuyucu ile Windows klavye düzeni uyuşmuyor olabilir (okuyucuyu US/TR-Q düzenine programlayın).";
    }

    /// <summary>
    /// printTest null means no test was run; true or false picks the passed or failed state and
    /// sets the matching trailing flag.
    /// </summary>
    private async Task RefreshDevicesAsync(PosSettings s, bool? printTest = null)
    {
        Devices.Clear();
        var target = PrinterTarget.Parse(s.PrinterName);
        // Order of precedence: no connection, then the test result, then plain configured.
        Devices.Add(new DeviceRow("Fiş yazıcısı",
            target.Connection == PrinterConnection.None ? "Yapılandırılmadı" : printTest == true ? "Test başarılı" : printTest == false ? "Test başarısız" : "Yapılandırıldı",
            target.Describe + $" · {s.PaperWidthMm} mm" + (s.AutoPrint ? " · otomatik yazdırma açık" : ""),
            "Hayır", printTest == false, printTest == true));
        // The drawer state depends on the printer target, because the drawer is opened through the
        // printer.
        Devices.Add(new DeviceRow("Para çekmecesi",
            target.Connection == PrinterConnection.None ? "Yazıcı yok" : s.OpenDrawerOnCash ? "Nakit satışta otomatik" : "Yalnızca elle",
            "Yazıcının çekmece girişinden (RJ11) ESC/POS darbesiyle açılır; açık/kapalı durumu okunmaz.", "Hayır", false, false));
        Devices.Add(new DeviceRow("Barkod okuyucu", "Hazır (klavye kipi)", "USB / kablosuz okuyucular klavye gibi yazar; sürücü gerekmez. Aşağıdaki alanla deneyin.", "Hayır", false, false));
        // The label-barcode row reports this license module first and only then the enabled
        // setting.
        bool hasScale = gate.HasModule("cas-scale");
        // Order of precedence: no setup, simulator, failed, connected, then configured when LastOk
        // is still null. The success flag needs a live, non-simulated scale.
        Devices.Add(new DeviceRow("Terazi — canlı tartım",
            scales.Setup is null ? "Yok" : scales.Current?.IsSimulator == true ? "Simülatör (deneme)" : scales.LastOk == false ? "Bağlanamadı" : scales.LastOk == true ? "Bağlı" : "Yapılandırıldı",
            scales.Setup is null
                ? "CAS SW-II (RS-232) belgeye göre destekleniyor. Ayarlar: Yönetim → Teraziler."
                : $"{scales.Setup.Model?.Title} · {scales.Setup.Describe}. {scales.Status} Ayarlar: Yönetim → Teraziler.",
            "Hayır", scales.LastOk == false, scales.LastOk == true && scales.Current is not null && !scales.Current.IsSimulator));
        Devices.Add(new DeviceRow("Terazi — etiket barkodu",
            !hasScale ? "Lisansta yok" : s.ScaleBarcodeEnabled ? "Açık" : "Kapalı",
            "CAS CL3000/CL5000 etiketindeki ağırlık/tutar barkodu okunur (biçim, terazinin etiket ayarına göre Ayarlar'dan yapılandırılır).", "Hayır", false, false));
        // Yazarkasa: ertelendi (Hugin/Pavo/inPOS yok). Mali fiş CalleLix'ta düzenlenmez;
        // yazarkasa ayrıca kullanılır.
        if (!Application.Fiscal.FiscalPolicy.Available)
        {
            Devices.Add(new DeviceRow("Yazarkasa POS (ÖKC)", "Ertelendi — bu sürümde yok",
                "Hugin, Pavo, inPOS ve diğer yazarkasa POS entegrasyonları ileri bir döneme ertelendi. CalleLix mali fiş düzenlemez; mali fişi yazarkasanızdan ayrıca düzenleyin.", "Hayır", false, false));
        }
        else
        {
            // Disabled comes first; the simulator brand gets its own label, and any other brand is
            // shown by name.
            string fiscalState = !s.FiscalEnabled ? "Kapalı"
                : s.FiscalBrand == "Simülatör (test)" ? "Simülatör (gerçek cihaz değil)" : s.FiscalBrand;
            Devices.Add(new DeviceRow("Yazarkasa POS (ÖKC)", fiscalState,
                s.FiscalBrand switch
                {
                    "Hugin" => "Hugin PC Link adaptörü belgeye göre yazıldı; gerçek cihazda denenmedi (sözleşme + cihaz gerekir).",
                    "Pavo" or "inPOS" => "Adaptör yok: üretici SDK/belgesi ve yetki bekleniyor.",
                    _ => s.FiscalEnabled ? "Yalnızca deneme içindir; mali fiş düzenlemez."
                        : "Ayarlar > Yazarkasa POS entegrasyonu bölümünden açılır.",
                }, "Hayır", s.FiscalEnabled && s.FiscalBrand is "Pavo" or "inPOS", false));
        }
        // Added unconditionally as the last row.
        Devices.Add(new DeviceRow("Müşteri ekranı / kart POS'u", "Desteklenmiyor", "Bu sürümde yok.", "—", false, false));
        await Task.CompletedTask;
    }
}
