using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;
using CalleLix.Infrastructure.Reporting;
using CalleLix.Infrastructure.Services;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Seri numaralı ürünlerin stok girişi (elle veya dosyadan), seri sorgulama, servis,
/// teslim tarihi, hurda, değişim ve garanti belgesi işlemleri.
/// </summary>
public sealed partial class SerialViewModel : ObservableObject
{
    private readonly ISerialService _svc;
    private readonly ICatalogService _catalog;
    private readonly IDialogs _dialogs;
    private readonly ISettingsService _settings;

    public SerialViewModel(ISerialService svc, ICatalogService catalog, IDialogs dialogs,
        ISettingsService settings)
    {
        _svc = svc; _catalog = catalog; _dialogs = dialogs; _settings = settings;
    }

    public SessionUser? Session { get; set; }
    public ObservableCollection<Product> Products { get; } = [];
    public ObservableCollection<SerialStockItem> Units { get; } = [];
    public ObservableCollection<SerialResultItem> Results { get; } = [];
    public ObservableCollection<SerialEventRow> History { get; } = [];
    /// <summary>
    /// The values match the cases of the UnitFilter switch in ApplyUnits.
    /// </summary>
    public IReadOnlyList<Choice<int>> UnitFilterOptions { get; } =
    [
        new(0, "Tümü"), new(1, "Stokta"), new(2, "Satılan"), new(3, "İade / servis / hurda"),
    ];

    [ObservableProperty] private Product? product;
    [ObservableProperty] private string serialsText = "";
    [ObservableProperty] private string note = "";
    [ObservableProperty] private string stockStatus = "";
    [ObservableProperty] private bool stockStatusError;

    [ObservableProperty] private string unitsTitle = "";
    [ObservableProperty] private string unitSearch = "";
    [ObservableProperty] private int unitFilter;   // 0 tümü, 1 stokta, 2 satılan, 3 iade/servis/hurda
    [ObservableProperty] private bool unitsEmpty;
    [ObservableProperty] private string unitsEmptyTitle = "";
    private List<SerialListRow> _unitsAll = [];

    [ObservableProperty] private string query = "";
    [ObservableProperty] private SerialResultItem? selected;
    [ObservableProperty] private string queryStatus = "";
    [ObservableProperty] private bool queryStatusError;

    /// <summary>
    /// Fire-and-forget. LoadUnitsAsync drops results that arrive after the product has changed
    /// again.
    /// </summary>
    partial void OnProductChanged(Product? value) => _ = LoadUnitsAsync();
    partial void OnSerialsTextChanged(string value) => OnPropertyChanged(nameof(CountText));
    partial void OnUnitSearchChanged(string value) => ApplyUnits();
    partial void OnUnitFilterChanged(int value) => ApplyUnits();

    partial void OnSelectedChanged(SerialResultItem? value)
    {
        History.Clear();
        if (value is not null)
            foreach (var e in value.Info.History) History.Add(e);
        foreach (var p in ResultProps) OnPropertyChanged(p);
    }

    /// <summary>Listelenen birimleri arama metni + durum filtresine göre süzer.</summary>
    private void ApplyUnits()
    {
        // Upper-invariant substring match. An empty key matches every serial.
        var key = UnitSearch.Trim().ToUpperInvariant();
        var shown = _unitsAll
            .Where(r =>
                (key.Length == 0 || r.Serial.ToUpperInvariant().Contains(key))
                && UnitFilter switch
                {
                    1 => r.Status == SerialStatus.InStock,
                    2 => r.Status == SerialStatus.Sold,
                    3 => r.Status is SerialStatus.Returned or SerialStatus.InService or SerialStatus.Scrapped,
                    _ => true,
                })
            .OrderByDescending(r => r.Status == SerialStatus.InStock).ThenByDescending(r => r.StockInAt)
            .ToList();
        Units.Clear();
        foreach (var r in shown) Units.Add(new SerialStockItem(r));
        // The empty message is shown only when a product is selected.
        UnitsEmpty = Product is not null && shown.Count == 0;
        // Tells apart a product with no serials from a filter that hides all of them.
        UnitsEmptyTitle = _unitsAll.Count == 0 ? "Bu ürüne henüz seri girilmedi" : "Bu süzgece uyan seri yok";
    }

    public bool HasProducts => Products.Count > 0;
    public bool NoProducts => Products.Count == 0;
    public bool Licensed { get; set; } = true;
    public bool Unlicensed => !Licensed;
    /// <summary>
    /// A null session never allows stock entry.
    /// </summary>
    public bool CanStockIn => Licensed && (Session?.Can(Permission.StockChange) ?? false);

    /// <summary>
    /// Recomputed on every access. CR, LF, ';' and ',' all separate, and blanks are dropped: "A1,
    /// A2\r\n\r\nA3;" gives 3 serials.
    /// </summary>
    private List<string> Parsed =>
        SerialsText.Split(new[] { '\r', '\n', ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public string CountText => Parsed.Count == 0
        ? "Her satıra bir seri numarası (okuyucu Enter ile alt satıra geçer)"
        : $"{Parsed.Count} seri numarası · stok {Parsed.Count} adet artacak";

    public bool HasResult => Selected is not null;
    public bool NoResult => Selected is null;
    public bool MultipleResults => Results.Count > 1;

    private SerialInfo? I => Selected?.Info;
    public string RProduct => I?.Product ?? "";
    public string RSerial => I?.Serial ?? "";
    public string RStatus => I is null ? "" : SerialText.Status(I.Status);
    /// <summary>
    /// A unit in service still counts as sold, so service, delivery and exchange stay available
    /// while it is away.
    /// </summary>
    public bool RIsSold => I?.Status is SerialStatus.Sold or SerialStatus.InService;
    public string RStockIn => I is null ? "" : SerialText.D(I.StockInAt, true) + (I.StockInUser is null ? "" : " · " + I.StockInUser);
    /// <summary>
    /// A unit with a sale that is no longer sold shows "Son satış" instead of the sale date label.
    /// </summary>
    public string RSaleLabel => I?.SaleId is null || RIsSold ? "Satış tarihi" : "Son satış";
    public string RSoldAt => SerialText.D(I?.SoldAt, true);
    /// <summary>
    /// Padded to six digits: 42 becomes "#000042".
    /// </summary>
    public string RReceipt => I?.ReceiptSeq is { } seq ? "#" + seq.ToString("D6") : "—";
    public string RSoldBy => I?.SoldBy ?? "—";
    public string RCustomer => I?.Customer ?? "—";
    /// <summary>
    /// No delivery date means the sale date applies.
    /// </summary>
    public string RDelivered => I?.DeliveredAt is null ? "Satış tarihiyle aynı" : SerialText.D(I.DeliveredAt, false);
    public string RWarrantyStart => SerialText.D(I?.WarrantyStart, false);
    public string RWarrantyEnd => SerialText.D(I?.WarrantyEnd, false);
    public string RWarranty => I is null ? "" : I.Warranty switch
    {
        WarrantyState.Active => $"Garanti devam ediyor · {I.WarrantyDaysLeft} gün kaldı",
        WarrantyState.Expired => "Garanti süresi doldu",
        WarrantyState.Ended => "Garanti sona erdi (ürün iade edildi / satışta değil)",
        WarrantyState.NotSold => "Henüz satılmadı",
        _ => "Garanti takibi yok",
    };
    public bool RWarrantyActive => I?.Warranty == WarrantyState.Active;
    public bool RWarrantyBad => I?.Warranty is WarrantyState.Expired or WarrantyState.Ended;
    /// <summary>
    /// Managing a unit needs the SerialManage permission, not StockChange.
    /// </summary>
    public bool CanManage => HasResult && (Session?.Can(Permission.SerialManage) ?? false);

    public bool CanService => CanManage && RIsSold;
    public bool CanDelivery => CanManage && RIsSold;
    /// <summary>
    /// Scrapping is allowed only for units in stock or returned.
    /// </summary>
    public bool CanScrap => CanManage && I?.Status is SerialStatus.InStock or SerialStatus.Returned;
    public bool CanExchange => CanManage && RIsSold;
    public string ServiceToggleText => I?.Status == SerialStatus.InService ? "Servisten döndü" : "Servise al";

    /// <summary>Garanti belgesi yalnızca satılmış ürünler için verilir.</summary>
    public bool CanCertificate => I is not null && WarrantyCertificate.CanIssue(I);

    private void SayStock(string s, bool err = false) { StockStatus = s; StockStatusError = err; }
    private void SayQuery(string s, bool err = false) { QueryStatus = s; QueryStatusError = err; }

    public async Task LoadAsync()
    {
        // Keeps the current product selected across reloads. If it is no longer listed, the first
        // product is used.
        var keep = Product?.Id;
        var all = await _catalog.GetProductsAsync(new ProductFilter(null, null, false, false, false, 5000));
        Products.Clear();
        foreach (var p in all.Where(p => p.TrackSerial)) Products.Add(p);
        // These are computed properties, so their changes are announced manually.
        OnPropertyChanged(nameof(HasProducts));
        OnPropertyChanged(nameof(NoProducts));
        OnPropertyChanged(nameof(CanStockIn));
        OnPropertyChanged(nameof(Unlicensed));
        // The setter starts a load only when the product actually changes, so the awaited call
        // below still refreshes the list when the same product stays selected.
        Product = Products.FirstOrDefault(p => p.Id == keep) ?? Products.FirstOrDefault();
        await LoadUnitsAsync();
        foreach (var p in ResultProps) OnPropertyChanged(p);
    }

    private async Task LoadUnitsAsync()
    {
        var prod = Product;
        if (prod is null) { _unitsAll = []; ApplyUnits(); UnitsTitle = ""; return; }
        // At most 500 rows are fetched, so the counts in the title cover only those rows.
        var rows = await _svc.ListAsync(prod.Id, null, 500);
        if (Product?.Id != prod.Id) return;   // ürün bu arada değiştiyse eskisini yazıp durma
        _unitsAll = rows;
        ApplyUnits();
        UnitsTitle = $"{prod.Name}: stokta {rows.Count(r => r.Status == SerialStatus.InStock)} · satılan {rows.Count(r => r.Status is SerialStatus.Sold or SerialStatus.InService)} · toplam {rows.Count} seri";
    }

    [RelayCommand] private async Task StockInAsync()
    {
        if (Session is null) return;
        if (Product is not { } prod) { SayStock("Önce ürün seçin.", true); return; }
        var items = Parsed;
        if (items.Count == 0) { SayStock("En az bir seri numarası girin.", true); return; }
        try
        {
            var n = await _svc.StockInAsync(prod.Id, items, Note, Session);
            // Inputs are cleared only on success. After a PosException the text stays so it can be
            // corrected.
            SerialsText = "";
            Note = "";
            SayStock($"{n} adet “{prod.Name}” seri numarasıyla stoka girdi.");
            await LoadAsync();
        }
        catch (PosException ex) { SayStock(ex.Message, true); }
    }

    [RelayCommand] private void ImportFile()
    {
        // Checked again because the command can run without the button's state.
        if (!CanStockIn) return;
        var path = _dialogs.PickFile("Seri listesi (*.xlsx;*.csv;*.txt)|*.xlsx;*.csv;*.txt");
        if (path is not null) ImportFrom(path);
    }

    /// <summary>Dosyada (xlsx/csv/txt) seri kolonu aranır, bulunamazsa ilk sütun alınır.</summary>
    public void ImportFrom(string path)
    {
        try
        {
            var res = SerialImport.Read(path);
            if (res.Serials.Count == 0) { SayStock("Dosyada seri numarası bulunamadı.", true); return; }
            // Matching is case-insensitive, and typed serials stay ahead of the imported ones.
            // Repeats within the typed text are not removed here.
            var existing = Parsed.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var fresh = res.Serials.Where(s => !existing.Contains(s)).ToList();
            SerialsText = string.Join(Environment.NewLine, Parsed.Concat(fresh));
            // Skipped count is the reader's own duplicates plus serials already in the box.
            // Example: 10 serials read with 2 file duplicates, 3 of them already typed: 7 taken, 5
            // skipped.
            SayStock($"Dosyadan {fresh.Count} seri alındı" + (res.Column is null ? " (ilk sütun)" : $" (“{res.Column}” sütunu)") +
                (res.Duplicates + (res.Serials.Count - fresh.Count) > 0 ? $", {res.Duplicates + res.Serials.Count - fresh.Count} tekrar atlandı" : "") +
                ". Listeyi kontrol edip “Stok girişi yap”a basın.");
        }
        catch (PosException ex) { SayStock(ex.Message, true); }
    }

    [RelayCommand] private async Task ShowUnitAsync(SerialStockItem u)
    {
        Query = u.Serial;
        await SearchAsync();
    }

    [RelayCommand] private async Task SearchAsync()
    {
        var q = Query.Trim();
        // MultipleResults is raised by hand since Results changes do not notify it.
        if (q.Length == 0) { Results.Clear(); Selected = null; SayQuery(""); OnPropertyChanged(nameof(MultipleResults)); return; }
        var found = await _svc.FindAsync(q);
        Results.Clear();
        foreach (var f in found) Results.Add(new SerialResultItem(f));
        OnPropertyChanged(nameof(MultipleResults));
        // Selecting the first result fills History and refreshes the detail properties.
        Selected = Results.FirstOrDefault();
        SayQuery(found.Count == 0 ? $"“{q}” seri numarası kayıtlı değil."
            : found.Count > 1 ? $"{found.Count} kayıt bulundu; listeden seçin." : "", found.Count == 0);
    }

    private async Task ReloadSelectedAsync()
    {
        if (Selected is not { } sel) return;
        var fresh = await _svc.GetAsync(sel.Info.Id);
        // If the record can no longer be read, the old values stay on screen.
        if (fresh is null) return;
        var idx = Results.IndexOf(sel);
        var item = new SerialResultItem(fresh);
        // Replaces the item in place so its position in the list is kept. Assigning the new
        // instance to Selected refreshes the history and the detail fields.
        if (idx >= 0) Results[idx] = item; else Results.Add(item);
        Selected = item;
        await LoadUnitsAsync();
    }

    [RelayCommand] private async Task ServiceNoteAsync()
    {
        if (Session is null || I is not { } info) return;
        var txt = _dialogs.Prompt("Servis kaydı", info.Product + " · " + info.Serial + "\nYapılan işlem / müşteri şikâyeti:");
        // Null means the dialog was cancelled. An empty note is still recorded.
        if (txt is null) return;
        try { await _svc.ServiceAsync(info.Id, ServiceAction.Note, txt, Session); SayQuery("Servis notu kaydedildi."); await ReloadSelectedAsync(); }
        catch (PosException ex) { SayQuery(ex.Message, true); }
    }

    [RelayCommand] private async Task ServiceToggleAsync()
    {
        if (Session is null || I is not { } info) return;
        // Whether this sends the unit to service or brings it back is decided from its current
        // status.
        var back = info.Status == SerialStatus.InService;
        var txt = _dialogs.Prompt(back ? "Servisten döndü" : "Servise al", info.Product + " · " + info.Serial + "\n" + (back ? "Yapılan işlem:" : "Arıza / şikâyet:"));
        if (txt is null) return;
        try
        {
            await _svc.ServiceAsync(info.Id, back ? ServiceAction.ReturnFromService : ServiceAction.SendToService, txt, Session);
            SayQuery(back ? "Ürün servisten döndü olarak işaretlendi." : "Ürün servise alındı.");
            await ReloadSelectedAsync();
        }
        catch (PosException ex) { SayQuery(ex.Message, true); }
    }

    [RelayCommand] private async Task DeliveryDateAsync()
    {
        if (Session is null || I is not { } info) return;
        var date = _dialogs.PickDate("Teslim tarihi",
            info.Product + " · " + info.Serial + "\nGaranti, ürünün garanti koşulu teslim tarihini esas alıyorsa bu tarihten yeniden hesaplanır. Önceki dönem geçmişte saklanır.",
            info.DeliveredAt ?? info.SoldAt ?? DateTime.Today);
        if (date is null) return;
        try
        {
            await _svc.SetDeliveryDateAsync(info.Id, date.Value, Session);
            SayQuery("Teslim tarihi kaydedildi; garanti yeniden hesaplandı.");
            await ReloadSelectedAsync();
        }
        catch (PosException ex) { SayQuery(ex.Message, true); }
    }

    [RelayCommand] private async Task ScrapAsync()
    {
        if (Session is null || I is not { } info) return;
        var txt = _dialogs.Prompt("Hurdaya ayır", info.Product + " · " + info.Serial +
            "\nBu adet satılamaz olarak işaretlenir" + (info.Status == SerialStatus.InStock ? " ve stoktan düşer" : "") + ". Neden:");
        if (txt is null) return;
        // Also reloads everything, because scrapping an in-stock unit lowers the stock count.
        try { await _svc.ScrapAsync(info.Id, txt, Session); SayQuery("Ürün hurdaya ayrıldı."); await ReloadSelectedAsync(); await LoadAsync(); }
        catch (PosException ex) { SayQuery(ex.Message, true); }
    }

    [RelayCommand] private async Task ExchangeAsync()
    {
        if (Session is null || I is not { } info) return;
        // Checked again here so the command cannot run for a unit that isn't sold or in service.
        if (!CanExchange) return;
        var stock = await _svc.AvailableAsync(info.ProductId);
        if (stock.Count == 0) { SayQuery($"“{info.Product}” için stokta seri yok; önce seri numarasıyla stok girişi yapın.", true); return; }
        var pick = _dialogs.PickSerials($"{info.Product} — {info.Serial} yerine verilecek seri", stock, 1);
        // Continues only when exactly one non-null serial was picked.
        if (pick is not [{ } newSerial]) return;
        var reason = _dialogs.Prompt("Seri değişimi", $"{info.Serial} geri alınır (iade edildi olarak işaretlenir), {newSerial.Serial} müşteriye verilir ve stoktan düşer.\nDeğişim nedeni:");
        // A null reason means the dialog was cancelled and nothing is shown; only a blank typed
        // reason reports an error.
        if (string.IsNullOrWhiteSpace(reason)) { if (reason is not null) SayQuery("Değişim nedeni gerekli.", true); return; }
        // The restart question is asked only when the old unit has a warranty end; otherwise
        // restart is false and no dialog appears.
        var restart = info.WarrantyEnd is { } && _dialogs.Confirm("Garanti süresi",
            "Yeni ürünün garantisi bugünden yeniden başlasın mı?\n\nEvet: bugünden itibaren ürünün garanti süresi."
            + "\nHayır: eski garanti dönemi aynen devam eder (bitiş " + SerialText.D(info.WarrantyEnd, false) + ").");
        try
        {
            var code = await _svc.ExchangeAsync(info.Id, newSerial.Id, reason, restart, Session);
            var msg = $"Değişim tamamlandı: {info.Serial} geri alındı, {code} müşteriye verildi" + (restart ? " (garanti yeniden başladı)." : " (garanti dönemi devam ediyor).");
            // LoadAsync and SearchAsync run first and SayQuery comes last, because SearchAsync
            // clears the status line when exactly one record is found and would wipe this message.
            await LoadAsync();
            Query = code;
            await SearchAsync();
            SayQuery(msg);
        }
        catch (PosException ex) { SayQuery(ex.Message, true); }
    }

    /// <summary>
    /// Only "print" sends the certificate to the printer. Any other value saves a PDF.
    /// </summary>
    [RelayCommand] private async Task CertificateAsync(string? print)
    {
        if (I is not { } info || !WarrantyCertificate.CanIssue(info))
        {
            SayQuery("Garanti belgesi yalnızca satılmış ürün için düzenlenir.", true);
            return;
        }
        try
        {
            var doc = WarrantyCertificate.Build(info, await _settings.GetAsync(), DateTime.Now);
            if (print == "print")
            {
                // A false result from the print dialog leaves the status unchanged.
                if (_dialogs.PrintDocument(doc)) SayQuery("Garanti belgesi yazıcıya gönderildi.");
                return;
            }
            // Characters that are invalid in file names become '-'.
            var safeBody = new string(("garanti-" + info.Serial)
                .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray());
            var path = _dialogs.SaveFile(safeBody + ".pdf", "PDF|*.pdf");
            if (path is null) return;
            TableExporter.Pdf(doc, path);
            SayQuery("Garanti belgesi kaydedildi: " + path);
        }
        catch (Exception ex) when (ex is PosException or IOException or UnauthorizedAccessException)
        {
            SayQuery("Garanti belgesi oluşturulamadı: " + ex.Message, true);
        }
    }

    [RelayCommand] private async Task ExportWarrantyAsync()
    {
        var path = _dialogs.SaveFile($"garanti-kayitlari-{DateTime.Now:yyyyMMdd}.csv", "Excel (CSV)|*.csv");
        if (path is null) return;
        try { TableExport.Csv(await _svc.WarrantyReportAsync(false), path); SayQuery("Garanti raporu kaydedildi: " + path); }
        catch (Exception ex) { SayQuery("Rapor kaydedilemedi: " + ex.Message, true); }
    }

    /// <summary>
    /// Every property derived from Selected or Results must appear here; they are computed and
    /// raise no change of their own, so one left out would show stale values after a search or
    /// reload.
    /// </summary>
    private static readonly string[] ResultProps =
    [
        nameof(HasResult), nameof(NoResult), nameof(MultipleResults),
        nameof(RProduct), nameof(RSerial), nameof(RStatus), nameof(RIsSold), nameof(RStockIn), nameof(RSaleLabel),
        nameof(RSoldAt), nameof(RReceipt), nameof(RSoldBy), nameof(RCustomer), nameof(RDelivered),
        nameof(RWarrantyStart), nameof(RWarrantyEnd), nameof(RWarranty), nameof(RWarrantyActive), nameof(RWarrantyBad),
        nameof(CanManage), nameof(CanService), nameof(CanDelivery), nameof(CanScrap), nameof(ServiceToggleText), nameof(CanCertificate), nameof(CanExchange),
    ];
}
