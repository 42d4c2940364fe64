/*
 * Backs the purchase and sale document screen. It loads a filtered document list and opens the
 * selected document into an editor. Editor lines come from barcode or name lookup, CSV import, or
 * the delivered lines of a document being returned, and totals are recalculated after each edit.
 * Drafts, approvals, deliveries and cancellations go to the trade service. After each successful
 * call the list is reloaded before the document is reopened, because the paid and open figures
 * shown in the editor are read from the list rows. Version counters discard results of overlapping
 * async loads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Mal alım-satım: alış/satış belgeleri. Belge türü süzgeci, düzenleyici ve peşin tahsilat/ödeme bölümü.</summary>
public sealed partial class TradeViewModel : ObservableObject
{
    /// <summary>
    /// Values 0 to 4 are mapped to document kinds by the switch in LoadAsync, where 0 and any other
    /// value mean no kind filter.
    /// </summary>
    public static Option<int>[] KindFilters { get; } =
    [
        new(0, "Tüm belgeler"),
        new(1, "Alış belgeleri"),
        new(2, "Satış belgeleri"),
        new(3, "Alış iadeleri"),
        new(4, "Satış iadeleri"),
    ];
    /// <summary>
    /// The value order matters: ApproveAsync indexes this array by PayChannel for the confirmation
    /// text and casts PayChannel + 1 to FinanceChannel, and PayIsBank treats 2 as the bank channel.
    /// </summary>
    public static Option<int>[] Channels { get; } = [new(0, "Nakit (kasa)"), new(1, "Kart (harici terminal)"), new(2, "Banka (havale/EFT)")];

    private readonly ITradeService trade;
    private readonly IAccountService accounts;
    private readonly ICatalogService catalog;
    private readonly IFinanceService finance;
    private readonly IDialogs dialogs;
    private readonly ISettingsService settingsSvc;

    [ObservableProperty] private int kindFilter;
    [ObservableProperty] private string search = "";
    [ObservableProperty] private bool onlyOpen;
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;
    [ObservableProperty] private TradeDocRow? selectedDoc;
    [ObservableProperty] private string listInfo = "";
    public ObservableCollection<TradeDocRow> Docs { get; } = [];

    // Editor
    [ObservableProperty] private bool hasEditor;
    [ObservableProperty] private bool isDraft;
    [ObservableProperty] private bool isOpenDoc;
    [ObservableProperty] private bool canCancel;
    [ObservableProperty] private bool canReturn;
    [ObservableProperty] private string editorTitle = "";
    [ObservableProperty] private TradeDocKind kind;
    /// <summary>
    /// Null means the editor holds a new document that has not been saved yet; the first successful
    /// save stores the returned id here.
    /// </summary>
    private Guid? _docId;
    /// <summary>
    /// Id of the source document when the editor holds a return; it is passed in Input and set by
    /// NewReturnAsync or read back by OpenAsync.
    /// </summary>
    private Guid? _originalId;
    /// <summary>
    /// Each OpenAsync and LoadAsync call increments its counter and checks it again after every
    /// await, so only the latest call writes to the editor or the list.
    /// </summary>
    private int _openVersion;
    private int _listVersion;
    /// <summary>
    /// Sent in Input only while _docId is null. Repeated saves of the same unsaved document
    /// therefore carry the same key, and NewAsync makes a fresh one for every new document.
    /// </summary>
    private Guid _clientRequest = Guid.NewGuid();

    [ObservableProperty] private Guid? accountId;
    [ObservableProperty] private DateTime docDate = DateTime.Today;
    [ObservableProperty] private DateTime? dueDate;
    [ObservableProperty] private string externalNo = "";
    [ObservableProperty] private string description = "";
    [ObservableProperty] private bool pricesIncludeVat;
    [ObservableProperty] private string docDiscountText = "0";
    [ObservableProperty] private string addText = "";
    [ObservableProperty] private TradeLineVM? selectedLine;
    [ObservableProperty] private string totalsText = "";
    [ObservableProperty] private string totalText = "0,00 ₺";
    [ObservableProperty] private string paidText = "";
    /// <summary>Onay anında tüm satırları teslim sayar; kapalıysa teslimat ayrıca girilir.</summary>
    [ObservableProperty] private bool deliverAll = true;
    /// <summary>Peşin ödeme/tahsilat: boş = yalnız cariye borç/alacak (vadeli ticaret).</summary>
    [ObservableProperty] private string payAmountText = "";
    [ObservableProperty] private int payChannel;
    [ObservableProperty] private Guid? payBankId;
    public ObservableCollection<TradeLineVM> Lines { get; } = [];
    public ObservableCollection<AccountRow> AccountOptions { get; } = [];
    public ObservableCollection<BankAccountRow> Banks { get; } = [];

    /// <summary>
    /// A computed property, so OnPayChannelChanged raises its change notification by hand.
    /// </summary>
    public bool PayIsBank => PayChannel == 2;

    public TradeViewModel(ITradeService trade, IAccountService accounts, ICatalogService catalog, IFinanceService finance, IDialogs dialogs, ISettingsService settings)
    {
        this.trade = trade; this.accounts = accounts; this.catalog = catalog; this.finance = finance; this.dialogs = dialogs; this.settingsSvc = settings;
    }

    public SessionUser? Session { get; set; }

    /// <summary>
    /// Filter changes reload the list without waiting for it. Search text does not, and needs the
    /// SearchDocs command.
    /// </summary>
    partial void OnKindFilterChanged(int value) => _ = LoadAsync();
    partial void OnOnlyOpenChanged(bool value) => _ = LoadAsync();
    /// <summary>
    /// A null selection is ignored, so the deselection in NewAsync does not reopen or clear the
    /// editor.
    /// </summary>
    partial void OnSelectedDocChanged(TradeDocRow? value) { if (value is not null) _ = OpenAsync(value.Id); }
    partial void OnPricesIncludeVatChanged(bool value) => Recalc();
    partial void OnDocDiscountTextChanged(string value) => Recalc();
    partial void OnPayChannelChanged(int value) => OnPropertyChanged(nameof(PayIsBank));

    private void Say(string s, bool err = false) { Status = s; StatusError = err; }
    /// <summary>
    /// Text that cannot be parsed counts as 0, so blank or invalid fields become zero in totals,
    /// inputs and payment amounts.
    /// </summary>
    private static decimal D(string s) => Fmt.TryDec(s, out var d) ? d : 0;

    public async Task LoadAsync()
    {
        TradeDocKind? kind = KindFilter switch { 1 => TradeDocKind.Purchase, 2 => TradeDocKind.Sale, 3 => TradeDocKind.PurchaseReturn, 4 => TradeDocKind.SaleReturn, _ => null };
        var version = ++_listVersion;
        // Blank search is sent as null, and the page is fixed at offset 0 with 500 rows.
        var (rows, total) = await trade.ListAsync(new TradeDocFilter(kind, null, null, null, string.IsNullOrWhiteSpace(Search) ? null : Search, null, OnlyOpen, 0, 500));
        if (version != _listVersion) return;
        Docs.Clear();
        foreach (var r in rows) Docs.Add(r);
        // The open total sums only the rows returned. For example, with 620 matches it covers the
        // first 500 and the text adds that only 500 are shown.
        ListInfo = total == 0 ? (string.IsNullOrWhiteSpace(Search) ? "Henüz belge yok. “Yeni alış belgesi” veya “Yeni satış belgesi” ile başlayın." : "Aramayla eşleşen belge yok.")
            : $"{total} belge · açık toplam {Fmt.M(rows.Sum(r => r.Open))}" + (total > rows.Count ? $" (ilk {rows.Count} gösteriliyor)" : "");
        var banks = await finance.BankAccountsAsync();
        if (version != _listVersion) return;
        // The chosen bank is saved before the list is cleared and reassigned after it is refilled,
        // so the selection survives the refresh.
        var keepBank = PayBankId; Banks.Clear();
        foreach (var b in banks) Banks.Add(b);
        PayBankId = keepBank;
    }

    [RelayCommand] private Task SearchDocs() => LoadAsync();

    private async Task LoadAccountsAsync()
    {
        // Inactive accounts are included as well, so a document whose account has been deactivated
        // still finds it among the options.
        var all = await accounts.ListAsync(null, includeInactive: true);
        // Purchase-side kinds list suppliers, other kinds list customers, and accounts of type
        // Both appear for either side.
        bool purchase = TradeNames.IsPurchaseSide(Kind);
        AccountOptions.Clear();
        foreach (var a in all.Where(a => purchase ? a.Type is AccountType.Supplier or AccountType.Both : a.Type is AccountType.Customer or AccountType.Both))
            AccountOptions.Add(a);
    }

    private async Task NewAsync(TradeDocKind k)
    {
        // This only deselects the list row, because OnSelectedDocChanged ignores null.
        SelectedDoc = null;
        Kind = k;
        _docId = null; _originalId = null;
        _clientRequest = Guid.NewGuid();
        await LoadAccountsAsync();
        AccountId = null;
        DocDate = DateTime.Today; DueDate = null;
        ExternalNo = ""; Description = "";
        // New sales and sale returns default to VAT-inclusive prices.
        PricesIncludeVat = k is TradeDocKind.Sale or TradeDocKind.SaleReturn;
        DocDiscountText = "0";
        Lines.Clear();
        PayAmountText = ""; DeliverAll = true; PaidText = "";
        IsDraft = true; IsOpenDoc = false; CanCancel = false; CanReturn = false;
        HasEditor = true; EditorTitle = "Yeni " + TradeNames.Kind(k).ToLowerInvariant() + " belgesi";
        Recalc();
        // The message is shown as an error only when no account of the required type exists;
        // otherwise the status is cleared.
        Say(AccountOptions.Count == 0
            ? (TradeNames.IsPurchaseSide(k) ? "Önce Cari hesaplar ekranında türü “Tedarikçi” olan bir cari ekleyin." : "Önce Cari hesaplar ekranında bir müşteri carisi ekleyin.") : "",
            AccountOptions.Count == 0);
    }

    [RelayCommand] private Task NewPurchase() => NewAsync(TradeDocKind.Purchase);
    [RelayCommand] private Task NewSale() => NewAsync(TradeDocKind.Sale);

    [RelayCommand]
    private async Task NewReturnAsync()
    {
        // Works only on the document currently open in the editor.
        if (_docId is not { } id) return;
        var d = await trade.GetAsync(id);
        // Only purchases or sales that are neither drafts nor cancelled can be returned.
        if (d is null || d.Kind is not (TradeDocKind.Purchase or TradeDocKind.Sale) || d.Status is TradeDocStatus.Draft or TradeDocStatus.Cancelled)
        { Say("İade için önce onaylı bir alış veya satış belgesi seçin.", true); return; }
        // A purchase is returned with a purchase return and a sale with a sale return.
        var dir = d.Kind == TradeDocKind.Purchase ? TradeDocKind.PurchaseReturn : TradeDocKind.SaleReturn;
        // NewAsync resets _originalId, the account and the description, so the return-specific
        // values are set after it.
        await NewAsync(dir);
        _originalId = d.Id;
        AccountId = d.AccountId;
        PricesIncludeVat = d.PricesIncludeVat;
        Description = d.No + " iadesi";
        // Only delivered lines are copied, and the delivered quantity becomes the default return
        // quantity. For example, a line ordered at 10 with 6 delivered starts the return at 6.
        foreach (var l in d.Lines.Where(l => l.DeliveredQuantity > 0))
        {
            AddLineVm(new TradeLineVM
            {
                ProductId = l.ProductId, Name = l.ProductName, Barcode = l.Barcode, OriginalLineId = l.Id,
                TrackSerial = false,
                QtyText = l.DeliveredQuantity.ToString("0.###", Fmt.Tr),
                PriceText = l.UnitPrice.ToString("0.####", Fmt.Tr),
                DiscText = l.DiscountRate.ToString("0.##", Fmt.Tr),
                VatText = l.VatRate.ToString("0.##", Fmt.Tr),
            });
        }
        Say("İade edilecek satır ve miktarları düzenleyin; seri numaralı üründe iade edilen serileri yazın. Kaydedip onaylayın.");
    }

    private async Task OpenAsync(Guid id)
    {
        // The version is captured before the first await and compared after each later await.
        var version = ++_openVersion;
        var d = await trade.GetAsync(id);
        if (d is null || version != _openVersion) return;
        Kind = d.Kind;
        _docId = d.Id;
        _originalId = d.OriginalDocumentId;
        await LoadAccountsAsync();
        if (version != _openVersion) return;
        AccountId = d.AccountId;
        // Stored dates are converted to the local calendar date for the date pickers.
        DocDate = d.DocDate.ToLocalTime().Date;
        DueDate = d.DueDate?.ToLocalTime().Date;
        ExternalNo = d.ExternalNo ?? "";
        Description = d.Description ?? "";
        PricesIncludeVat = d.PricesIncludeVat;
        DocDiscountText = d.DocDiscount.ToString("0.##", Fmt.Tr);
        // Hangi ürünler seri takipli: görsel kolon (katalog).
        var tracked = new HashSet<Guid>();
        // One catalog call is made per distinct product, and a product that is not found counts as
        // untracked.
        foreach (var pid in d.Lines.Select(l => l.ProductId).Distinct())
            if ((await catalog.GetProductAsync(pid))?.TrackSerial == true) tracked.Add(pid);
        if (version != _openVersion) return;
        Lines.Clear();
        foreach (var l in d.Lines)
        {
            AddLineVm(new TradeLineVM
            {
                LineId = l.Id, ProductId = l.ProductId, Name = l.ProductName, Barcode = l.Barcode, Delivered = l.DeliveredQuantity,
                OriginalLineId = l.OriginalLineId, TrackSerial = tracked.Contains(l.ProductId),
                QtyText = l.Quantity.ToString("0.###", Fmt.Tr), PriceText = l.UnitPrice.ToString("0.####", Fmt.Tr),
                DiscText = l.DiscountRate.ToString("0.##", Fmt.Tr), VatText = l.VatRate.ToString("0.##", Fmt.Tr),
                SerialsText = (l.PendingSerials ?? "").Replace("\n", " | "),
            });
        }
        IsDraft = d.Status == TradeDocStatus.Draft;
        // Only approved or partially delivered documents accept deliveries in DeliverLineAsync.
        IsOpenDoc = d.Status is TradeDocStatus.Approved or TradeDocStatus.PartiallyDelivered;
        CanCancel = d.Status != TradeDocStatus.Cancelled;
        CanReturn = d.Kind is TradeDocKind.Purchase or TradeDocKind.Sale && d.Status is not (TradeDocStatus.Draft or TradeDocStatus.Cancelled);
        HasEditor = true;
        EditorTitle = $"{TradeNames.Kind(d.Kind)} belgesi {d.No} · {TradeNames.Status(d.Status)}";
        var row = Docs.FirstOrDefault(r => r.Id == d.Id);
        // Paid and open amounts come from the document's list row. If the current filter hides the
        // document, this text stays empty.
        PaidText = row is null || d.Status is TradeDocStatus.Draft or TradeDocStatus.Cancelled ? "" : "Ödenen " + Fmt.M(row.Paid) + " · açık " + Fmt.M(row.Open) + (row.Overdue ? " · VADESİ GEÇTİ" : "");
        Recalc();
        Say(d.Status == TradeDocStatus.Cancelled ? "İptal: " + d.CancelReason : "");
    }

    /// <summary>
    /// Each line's Changed callback is pointed at Recalc, so any edit to a line refreshes the
    /// totals.
    /// </summary>
    private void AddLineVm(TradeLineVM l) { l.Changed = Recalc; Lines.Add(l); Recalc(); }

    [RelayCommand]
    private async Task AddAsync()
    {
        // Lines can be added only to drafts.
        if (!IsDraft) return;
        var text = AddText.Trim();
        if (text.Length == 0) return;
        // Barcode is tried first. Failing that, up to 5 search results are taken, and a result is
        // accepted on a case-insensitive exact name, an exact stock code, or a single match.
        var p = await catalog.FindByBarcodeAsync(text);
        if (p is null)
        {
            var page = await catalog.SearchProductsAsync(new ProductQuery(text, null, ProductStockFilter.All, ProductStateFilter.All, ProductSort.Name, false, 0, 5));
            var exact = page.Rows.FirstOrDefault(r => string.Equals(r.Name, text, StringComparison.CurrentCultureIgnoreCase) || r.StockCode == text);
            // With several matches and no exact one, nothing is added and the user is asked for a
            // barcode or full name.
            if (exact is null && page.Rows.Count != 1) { Say(page.Rows.Count == 0 ? "Ürün bulunamadı: " + text + ". Ürünler ekranından ürün kartı oluşturun." : $"{page.Total} ürün eşleşti; barkod veya tam ad yazın.", true); return; }
            p = await catalog.GetProductAsync((exact ?? page.Rows[0]).Id);
        }
        if (p is null) return;
        // Aynı ürünse satırı birleştir: seri istemeyen ürün yeni satır yerine miktarı artar.
        var existing = Lines.FirstOrDefault(l => l.ProductId == p.Id && l.LineId is null && !l.TrackSerial);
        if (existing is not null)
        {
            existing.QtyText = (D(existing.QtyText) + 1).ToString("0.###", Fmt.Tr);
            Say(p.Name + ": miktar artırıldı (aynı ürün tek satırda birleştirilir).");
        }
        else
        {
            // The default unit price follows the side: purchase price for purchase-side kinds,
            // sale price otherwise.
            decimal price = TradeNames.IsPurchaseSide(Kind) ? p.PurchasePrice : p.SalePrice;
            AddLineVm(new TradeLineVM { ProductId = p.Id, Name = p.Name, Barcode = p.Barcode, TrackSerial = p.TrackSerial,
                PriceText = price.ToString("0.####", Fmt.Tr), VatText = p.VatRate.ToString("0.##", Fmt.Tr) });
            Say(p.TrackSerial ? p.Name + " eklendi — seri takipli: miktar kadar seri numarasını “Seri no” alanına | ile ayırarak yazın (teslimatta da girilebilir)."
                : p.Name + " eklendi.");
        }
        AddText = "";
    }

    [RelayCommand]
    private void RemoveLine(TradeLineVM? l)
    {
        // A null line, or any document that is not a draft, leaves the lines unchanged.
        if (l is not null && IsDraft) { Lines.Remove(l); Recalc(); }
    }

    [RelayCommand]
    private async Task ImportCsvAsync()
    {
        if (!IsDraft) return;
        var path = dialogs.PickFile("CSV dosyası|*.csv;*.txt"); if (path is null) return;
        List<ImportRow> rows;
        // Parse failures are reported through PosException, and read failures through IOException;
        // either one ends the import with nothing added.
        try { rows = TradeCsv.Parse(await File.ReadAllTextAsync(path)); }
        catch (PosException ex) { Say(ex.Message, true); return; }
        catch (IOException ex) { Say("Dosya okunamadı: " + ex.Message, true); return; }
        var errors = new List<string>();
        int added = 0;
        foreach (var r in rows)
        {
            // Rows that failed to parse are recorded and skipped, and the remaining rows are still
            // imported.
            if (r.Error is not null) { errors.Add($"Satır {r.Row}: {r.Error}"); continue; }
            // The lookup runs barcode first, then a code search, then a name search. Both searches
            // request 2 rows and accept only a single match, so ambiguous codes or names fail the
            // row.
            var p = r.Code.Length == 0 ? null : await catalog.FindByBarcodeAsync(r.Code);
            if (p is null && r.Code.Length > 0)
            {
                var page = await catalog.SearchProductsAsync(new ProductQuery(r.Code, null, ProductStockFilter.All, ProductStateFilter.All, ProductSort.Name, false, 0, 2));
                if (page.Rows.Count == 1) p = await catalog.GetProductAsync(page.Rows[0].Id);
            }
            if (p is null && r.Name is not null)
            {
                var page = await catalog.SearchProductsAsync(new ProductQuery(r.Name, null, ProductStockFilter.All, ProductStateFilter.All, ProductSort.Name, false, 0, 2));
                if (page.Rows.Count == 1) p = await catalog.GetProductAsync(page.Rows[0].Id);
            }
            if (p is null) { errors.Add($"Satır {r.Row}: ürün bulunamadı ({r.Code} {r.Name})"); continue; }
            // Rows listing serials for a product that is not serial-tracked are rejected.
            if (r.Serials.Count > 0 && !p.TrackSerial) { errors.Add($"Satır {r.Row}: “{p.Name}” seri takipli değil"); continue; }
            // As in AddAsync, an unsaved line of the same untracked product is reused: the CSV
            // quantity is added, and the row counts both as added and as a warning.
            var existing = Lines.FirstOrDefault(l => l.ProductId == p.Id && !p.TrackSerial && l.LineId is null);
            if (existing is not null)
            {
                existing.QtyText = (D(existing.QtyText) + r.Quantity).ToString("0.###", Fmt.Tr);
                errors.Add($"Satır {r.Row}: “{p.Name}” zaten vardı, miktarı eklendi (uyarı)");
                added++;
                continue;
            }
            AddLineVm(new TradeLineVM
            {
                ProductId = p.Id, Name = p.Name, Barcode = p.Barcode, TrackSerial = p.TrackSerial,
                QtyText = r.Quantity.ToString("0.###", Fmt.Tr),
                PriceText = r.UnitPrice.ToString("0.####", Fmt.Tr),
                // CSV'de KDV belirtilmemişse ürünün kayıtlı oranı.
                VatText = (r.VatRate < 0 ? p.VatRate : r.VatRate).ToString("0.##", Fmt.Tr),
                DiscText = r.DiscountRate.ToString("0.##", Fmt.Tr),
                SerialsText = string.Join(" | ", r.Serials),
            });
            added++;
        }
        // The status is marked as an error only when warnings exist and no row was added.
        Say($"{added} satır eklendi" + (errors.Count > 0 ? $", {errors.Count} uyarı/hata." : "."), errors.Count > 0 && added == 0);
        // The dialog lists at most 40 messages and counts the rest.
        if (errors.Count > 0) dialogs.Info("İçe aktarma sonucu:\n" + string.Join("\n", errors.Take(40)) + (errors.Count > 40 ? $"\n… ve {errors.Count - 40} satır daha" : ""));
    }

    /// <summary>Önizleme: satır alt toplamları ve belge toplamı (pozitif miktar üzerinden).</summary>
    private void Recalc()
    {
        try
        {
            if (Lines.Count == 0) { TotalsText = "Satır yok"; TotalText = Fmt.M(0); return; }
            // Quantities below 0.0001, including blank ones, are raised to 0.0001 for the preview
            // only; Input sends the typed value. The result's Lines are read by the same index as
            // Lines.
            var calc = TradeMath.Compute(Lines.Select(l => (Math.Max(D(l.QtyText), 0.0001m), D(l.PriceText), D(l.VatText), D(l.DiscText), 0m)).ToList(), PricesIncludeVat, D(DocDiscountText));
            for (int i = 0; i < Lines.Count; i++) Lines[i].TotalText = Fmt.M(calc.Lines[i].Total);
            TotalsText = $"{Lines.Count} satır · ara toplam {Fmt.M(calc.Subtotal)} · indirim {Fmt.M(calc.DiscountTotal)} · KDV {Fmt.M(calc.VatTotal)}";
            TotalText = Fmt.M(calc.Total);
        }
        catch (PosException ex) { TotalsText = ex.Message; }
    }

    /// <summary>
    /// A missing account becomes Guid.Empty, but both SaveDraftAsync and ApproveAsync stop earlier
    /// when AccountId is null.
    /// </summary>
    private TradeDocInput Input() => new(
        Kind, AccountId ?? Guid.Empty, DocDate, DueDate, ExternalNo, null, Description,
        PricesIncludeVat, D(DocDiscountText),
        Lines.Select(l => new TradeLineInput(l.ProductId, D(l.QtyText), D(l.PriceText), D(l.VatText), D(l.DiscText), 0, l.Serials, l.OriginalLineId)).ToList(),
        _originalId, _docId is null ? _clientRequest : null);

    [RelayCommand]
    private async Task SaveDraftAsync()
    {
        // Needs a signed-in session and an editable draft.
        if (Session is null || !IsDraft) return;
        if (AccountId is null) { Say(TradeNames.IsPurchaseSide(Kind) ? "Tedarikçi seçin." : "Müşteri seçin.", true); return; }
        try
        {
            // Storing the id makes later saves update this draft instead of creating another one.
            var doc = await trade.SaveDraftAsync(_docId, Input(), Session);
            _docId = doc.Id;
            await LoadAsync();
            await OpenAsync(doc.Id);
            Say("Taslak kaydedildi: " + doc.No + ". Stok ve cari, onaylayınca işlenir.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task ApproveAsync()
    {
        if (Session is null || !IsDraft) return;
        if (AccountId is null) { Say(TradeNames.IsPurchaseSide(Kind) ? "Tedarikçi seçin." : "Müşteri seçin.", true); return; }
        // A blank or zero amount means no upfront payment, so approval only records the debt or
        // credit on the account.
        decimal pay = D(PayAmountText);
        string what = Kind switch { TradeDocKind.Purchase => "Stok girişi ve tedarikçi borcu", TradeDocKind.Sale => "Stok çıkışı ve müşteri borcu", _ => "İade hareketleri" };
        if (!dialogs.Confirm("Belge onaylansın mı?", $"{what} oluşturulacak{(DeliverAll ? " (tamamı teslim)" : " (teslimat ayrıca girilecek)")}." +
            (pay > 0 ? $" Peşin {(Kind is TradeDocKind.Sale or TradeDocKind.PurchaseReturn ? "tahsilat" : "ödeme")}: {Fmt.M(pay)} ({Channels[PayChannel].Label})." : "") +
            "\nOnaylanan belge düzenlenemez; düzeltme iptal veya iade belgesiyle yapılır.")) return;
        try
        {
            // The editor contents are saved before approval, so edits not yet saved are included.
            // Because the id is stored first, a failed approval leaves a saved draft that the next
            // attempt updates.
            var doc = await trade.SaveDraftAsync(_docId, Input(), Session);
            _docId = doc.Id;
            // The channel index is shifted by one to match FinanceChannel, and the bank id is sent
            // with every channel.
            doc = await trade.ApproveAsync(doc.Id, DeliverAll, pay > 0 ? new TradePaymentInput((FinanceChannel)(PayChannel + 1), pay, PayBankId) : null, Session);
            await LoadAsync();
            await OpenAsync(doc.Id);
            SoundService.Instance.Play(SoundEvent.PaymentDone);
            Say($"{doc.No} onaylandı: {TradeNames.Status(doc.Status)}. Toplam {Fmt.M(doc.Total)}.");
        }
        catch (PosException ex) { Say(ex.Message, true); SoundService.Instance.Play(SoundEvent.PaymentFailed); }
    }

    [RelayCommand]
    private async Task DeliverLineAsync()
    {
        // Needs a saved line on an approved or partially delivered document. Every failed
        // condition gives the same message.
        if (Session is null || _docId is not { } id || !IsOpenDoc || SelectedLine?.LineId is not { } lineId) { Say("Teslim girmek için onaylı belgede bir satır seçin.", true); return; }
        // The default shown is the undelivered rest. For example, ordered 10 and delivered 4
        // offers 6.
        decimal remaining = D(SelectedLine.QtyText) - SelectedLine.Delivered;
        decimal? qty = dialogs.AskAmount("Teslim miktarı", $"{SelectedLine.Name} — kalan {remaining:0.###}", remaining);
        // A dismissed dialog or a quantity of zero or less ends without a call.
        if (qty is not ({ } q and > 0)) return;
        try
        {
            // The first q serials of the line are sent. The cast truncates, so 2.5 sends two
            // serials.
            await trade.DeliverAsync(id, [new DeliveryInput(lineId, q, SelectedLine.Serials.Count > 0 ? SelectedLine.Serials.Take((int)q).ToList() : null)], Session);
            await LoadAsync();
            await OpenAsync(id);
            Say("Teslimat kaydedildi.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task CancelDocAsync()
    {
        if (Session is null || _docId is not { } id) return;
        var reason = dialogs.Prompt("Belgeyi iptal et", IsDraft ? "Taslak iptal edilecek. Neden:" : "Onaylı belge ters hareketlerle (stok, cari, seri) iptal edilecek; kayıtlar silinmez. Neden:");
        // A blank reason or a cancelled prompt stops the cancellation.
        if (string.IsNullOrWhiteSpace(reason)) return;
        try { await trade.CancelAsync(id, reason, Session); await LoadAsync(); await OpenAsync(id); Say("Belge iptal edildi."); }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task ExportAsync(string? ext)
    {
        // Any value other than "pdf" gets the Excel filter in the save dialog below.
        ext ??= "xlsx";
        var table = new ReportTable("Alış / satış belgeleri",
            ["Belge no", "Tür", "Tarih", "Cari", "Durum", "Toplam", "Ödenen", "Açık", "Vade"],
            Docs.Select(d => new[] { d.No, TradeNames.Kind(d.Kind), d.DocDate.ToLocalTime().ToString("dd.MM.yyyy"), d.Account, TradeNames.Status(d.Status), Fmt.M(d.Total), Fmt.M(d.Paid), Fmt.M(d.Open), d.DueDate?.ToLocalTime().ToString("dd.MM.yyyy") ?? "" }).ToList(),
            ListInfo, [5, 6, 7]);
        // The suggested file name carries today's date in yyyyMMdd form.
        var path = dialogs.SaveFile($"belgeler-{DateTime.Now:yyyyMMdd}.{ext}", ext == "pdf" ? "PDF|*.pdf" : "Excel çalışma kitabı|*.xlsx");
        if (path is null) return;
        // The business name from settings is passed to the exporter, and any exception during
        // export is reported in the status.
        try { CalleLix.Infrastructure.Reporting.TableExporter.Save(table, path, (await settingsSvc.GetAsync()).BusinessName); Say("Kaydedildi: " + path); }
        catch (Exception ex) { Say("Kaydedilemedi: " + ex.Message, true); }
    }
}
