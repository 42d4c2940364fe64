/*
 * Backs the stock screen with two parts: a quick-edit form that searches products, selects one and
 * records a stock movement for it, and a paged, filterable list of past stock movements. Changes
 * to the search, date, type and selected-product filters each start ReloadAsync through the
 * generated change hooks. The _loading flag lets code set several properties while skipping those
 * reloads. Separate version counters let only the newest product search and the newest movement
 * query write their results. After a successful ApplyAsync, the selected product, the product
 * matches and the movement page are refreshed in that order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

public sealed partial class StockViewModel : ObservableObject
{
    /// <summary>
    /// Rows per movement page; Prev and Next move _skip by this amount.
    /// </summary>
    public const int PageSize = 200;

    private readonly ICatalogService _catalog;
    private readonly ISettingsService _settings;

    /// <summary>
    /// Assigned by the caller after construction; ApplyAsync rejects a null session.
    /// </summary>
    public SessionUser Session { get; set; } = null!;

    /// <summary>
    /// Movement types the quick form offers. ApplyAsync looks up the chosen Type here with First
    /// for a default reason, so Type must be one of these three values or that lookup throws.
    /// </summary>
    public static Option<StockMovementType>[] Types { get; } =
    [
        new(StockMovementType.StockIn,   "Stok girişi"),
        new(StockMovementType.StockOut,  "Stok çıkışı (fire / bozulma)"),
        new(StockMovementType.Adjustment, "Sayım düzeltmesi (fark)"),
    ];

    // --- Hızlı düzenleme formu ------------------------------------------
    [ObservablePropertyAttribute] private string productSearch = "";
    [ObservablePropertyAttribute] private ProductRow? selected;
    /// <summary>
    /// Kept as text and parsed only in ApplyAsync.
    /// </summary>
    [ObservablePropertyAttribute] private string quantity = "";
    /// <summary>
    /// StockOut is the only type whose quantity ApplyAsync negates; the others are sent as entered.
    /// </summary>
    [ObservablePropertyAttribute] private StockMovementType type = StockMovementType.StockIn;
    [ObservablePropertyAttribute] private string reason = "";
    [ObservablePropertyAttribute] private string status = "";
    /// <summary>
    /// Set together with Status through Say.
    /// </summary>
    [ObservablePropertyAttribute] private bool statusError;

    /// <summary>Kalem arama sonucu; boşken son güncellenen kalemler listelenir.</summary>
    public ObservableCollection<ProductRow> Matches { get; } = [];

    /// <summary>Arama metni girilmiş ve hiçbir kalem eşleşmemişse doğrudur.</summary>
    [ObservablePropertyAttribute]
    private bool noMatches;

    /// <summary>Eski arama yanıtlarının listeyi ezmemesi için sürüm.</summary>
    private int _matchVersion;

    /// <summary>Özellik değişikliklerinin yeniden yükleme tetiklemesini geçici olarak susturur.</summary>
    private bool _loading;

    // --- Sorgulanabilir stok hareketi sayfası ----------------------------
    /// <summary>Tarih aralığı; <see langword="null"/> ise sınır yoktur.</summary>
    [ObservablePropertyAttribute] private DateTime? from;
    [ObservablePropertyAttribute] private DateTime? to;
    [ObservablePropertyAttribute] private string search = "";
    /// <summary>0 her tür; sayılar <see cref="StockMovementType"/>'taki değerlerdir.</summary>
    [ObservablePropertyAttribute] private int typeFilter;
    /// <summary>
    /// When true, ReloadAsync limits the query to Selected's id.
    /// </summary>
    [ObservablePropertyAttribute] private bool onlySelected;
    [ObservablePropertyAttribute] private string summary = "";

    /// <summary>Dönem yarışlarında son değiştirilen kazanır; eski yanıt
    /// tablonun üzerine yazmaz.</summary>
    private int _version;

    /// <summary>
    /// Offset of the current page. It starts at 0 and changes only by PageSize steps, clamped at 0,
    /// or by a reset to 0.
    /// </summary>
    private int _skip;
    /// <summary>
    /// Total row count from the last accepted query, used by Next.
    /// </summary>
    private int _total;

    [ObservablePropertyAttribute] private bool hasPages;
    [ObservablePropertyAttribute] private bool canPrev;
    [ObservablePropertyAttribute] private bool canNext;
    [ObservablePropertyAttribute] private string pageText = "";
    [ObservablePropertyAttribute] private bool isEmpty;
    [ObservablePropertyAttribute] private string emptyTitle = "";
    [ObservablePropertyAttribute] private string emptyHint = "";

    /// <summary>
    /// Sorgulanan stok hareketleri. Veriyi değiştirmez; stok düzenleme
    /// <see cref="ApplyAsync"/> üzerinden ilerler.
    /// </summary>
    public ObservableCollection<StockMoveItem> Rows { get; } = [];
    /// <summary>
    /// Filled in the constructor in a fixed order; LoadAsync relies on index 2 being the month
    /// chip.
    /// </summary>
    public ObservableCollection<PeriodChip> Periods { get; } = [];

    /// <summary>Hareket türü süzgecinin seçenekleri; 0 tüm türlerdir.</summary>
    public IReadOnlyList<Choice<int>> TypeOptions { get; } =
    [
        new(0, "Tüm hareketler"),
        new((int)StockMovementType.StockIn,         "Stok girişi"),
        new((int)StockMovementType.StockOut,        "Stok çıkışı"),
        new((int)StockMovementType.Sale,            "Satış"),
        new((int)StockMovementType.SaleCancel,        "Satış iptali"),
        new((int)StockMovementType.Return,          "İade"),
        new((int)StockMovementType.Adjustment,      "Düzeltme"),
        new((int)StockMovementType.TransferOut,        "Şubeye transfer"),
        new((int)StockMovementType.TransferIn,      "Şubeden gelen"),
        new((int)StockMovementType.Count,       "Sayım"),
        new((int)StockMovementType.Opening,  "Açılış"),
    ];

    /// <summary>Hareket türünün Türkçe adı.</summary>
    public static string TypeLabel(StockMovementType t) => t switch
    {
        StockMovementType.Opening => "Açılış",
        StockMovementType.StockIn        => "Giriş",
        StockMovementType.StockOut       => "Çıkış",
        StockMovementType.Sale           => "Satış",
        StockMovementType.SaleCancel       => "Satış iptali",
        StockMovementType.Adjustment     => "Düzeltme",
        StockMovementType.Count      => "Sayım",
        StockMovementType.Return         => "İade",
        StockMovementType.TransferOut       => "Şubeye transfer",
        StockMovementType.TransferIn     => "Şubeden gelen",
        _ => t.ToString(),
    };

    public StockViewModel(ICatalogService c, ISettingsService settings)
    {
        _catalog = c;
        _settings = settings;

        // Each chip gets OnPeriod as its callback.
        foreach (var (key, label) in (ReadOnlySpan<(string, string)>)[
            ("today", "Bugün"), ("week", "Bu hafta"), ("month", "Bu ay"), ("all", "Tümü")])
            Periods.Add(new PeriodChip(key, label, OnPeriod));

        // Selecting the month chip with _loading raised means OnPeriod, if the chip runs it, only
        // sets From and To and starts no query before LoadAsync.
        _loading = true;
        Periods[2].IsSelected = true;
        _loading = false;
    }

    /// <summary>
    /// Sets the status text; err marks it as an error.
    /// </summary>
    private void Say(string s, bool err = false) { Status = s; StatusError = err; }

    private void OnPeriod(PeriodChip c)
    {
        // Makes the chips act as a single choice.
        foreach (var p in Periods) if (p != c) p.IsSelected = false;
        var today = DateTime.Today;
        // Shifts DayOfWeek so Monday is 0. On a Wednesday (3), (3+6)%7 = 2 days back; on a Sunday
        // (0), 6 days back.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));  // Pazartesi
        // "all" and any unknown key clear both bounds.
        var (f, t) = c.Key switch
        {
            "today" => ((DateTime?)today, (DateTime?)today),
            "week"  => ((DateTime?)weekStart, (DateTime?)today),
            "month" => ((DateTime?)new DateTime(today.Year, today.Month, 1), (DateTime?)today),
            _       => ((DateTime?)null, (DateTime?)null),
        };
        // The previous flag is restored, not cleared, so a call made from the constructor keeps
        // suppression. Without it, setting From and To would make their hooks deselect every chip
        // and start two reloads.
        var wasLoading = _loading;
        _loading = true; From = f; To = t; _loading = wasLoading;
        if (!wasLoading) _ = ReloadAsync();
    }

    // ===================================================================
    public async Task LoadAsync()
    {
        Say("");
        // Falls back to the current month when the month chip is selected but no dates were set.
        if (From is null && To is null && Periods[2].IsSelected)
        {
            var today = DateTime.Today;
            _loading = true; From = new DateTime(today.Year, today.Month, 1); To = today; _loading = false;
        }
        // Matches come first, then the selected product, then the movement page on its current
        // offset.
        await FindAsync();
        if (Selected is { } row) await RefreshSelectedAsync(row.Id);
        await ReloadAsync(keepPage: true);
    }

    /// <summary>Boş aramada son hareket gören kalemler, aksi halde arama
    /// metnine uyan kalemler listelenir.</summary>
    private async Task FindAsync()
    {
        // Each call takes a new number; a reply that finishes after a newer call started is
        // dropped.
        var version = ++_matchVersion;
        var text = ProductSearch.Trim();
        // An empty search lists up to 8 active products by name. With text, it lists up to 8 of
        // all products by name.
        var q = text.Length == 0
            ? await _catalog.SearchProductsAsync(new ProductQuery(
                null, null, ProductStockFilter.All,
                ProductStateFilter.Active, ProductSort.Name, false,
                0, 8))
            : await _catalog.SearchProductsAsync(new ProductQuery(
                text, null, ProductStockFilter.All,
                ProductStateFilter.All, ProductSort.Name, false,
                0, 8));
        if (version != _matchVersion) return;
        Matches.Clear();
        foreach (var r in q.Rows) Matches.Add(r);
        // An empty search never counts as no match.
        NoMatches = text.Length > 0 && Matches.Count == 0;
    }

    /// <summary>Seçili kalemi güncel ürün kaydıyla tazeler; kategori adı
    /// eldeki satırdan korunur.</summary>
    private async Task RefreshSelectedAsync(Guid id)
    {
        var p = await _catalog.GetProductAsync(id);
        // The product record is used without a category, so the name is kept from the existing
        // row, but only when that row is the same product.
        var category = Selected is not null && Selected.Id == id ? Selected.Category : null;
        var row = p is null ? null : new ProductRow(
            p.Id, p.Name, p.Barcode, p.StockCode, category,
            p.SalePrice, p.PurchasePrice, p.VatRate, p.Unit, p.Stock, p.CriticalStock,
            p.IsActive, p.TrackSerial, p.IsFavorite, p.NoStockTracking);
        // A missing product clears the selection. With _loading raised, OnSelectedChanged does not
        // start its own reload.
        _loading = true; Selected = row; _loading = false;
    }

    [RelayCommand]
    private void Pick(ProductRow? row)
    {
        if (row is null) return;
        // If OnlySelected is on, OnSelectedChanged reloads the movements for the new product.
        Selected = row;
        Say("");
    }

    [RelayCommand]
    private void Unpick() => Selected = null;

    /// <summary>Arama, tür ve seçili kalem süzgeçlerini temizler; sayfa başa döner.</summary>
    [RelayCommand]
    private void ClearFilters()
    {
        // Süzgeçler arasındaki değişikliklerin ayrı ayrı yeniden yükleme
        // doğurmaması için önce susturup tek yükleme ile bitiriyoruz.
        _loading = true;
        // Each setter's hook sees _loading and skips its reload, so the final ReloadAsync is the
        // only query.
        Search = "";
        TypeFilter = 0;
        OnlySelected = false;
        _loading = false;
        OnPropertyChanged(nameof(HasFilters));
        _ = ReloadAsync();
    }

    [RelayCommand]
    private void Prev()
    {
        // Already on the first page.
        if (_skip == 0) return;
        _skip = Math.Max(0, _skip - PageSize);
        _ = ReloadAsync(keepPage: true);
    }

    [RelayCommand]
    private void Next()
    {
        // No next page. Example: _skip 200 and _total 400 gives 400 >= 400, so it stops.
        if (_skip + PageSize >= _total) return;
        _skip += PageSize;
        _ = ReloadAsync(keepPage: true);
    }

    public async Task ReloadAsync(bool keepPage = false)
    {
        // Counter checked after the await, so overlapping reloads cannot overwrite a newer result.
        var version = ++_version;
        if (!keepPage) _skip = 0;

        if (From is { } f && To is { } t)
        {
            // A reversed range only sets the error and leaves the current rows in place.
            if (t.Date < f.Date) { Say("Bitiş tarihi başlangıçtan önce olamaz.", true); return; }
        }
        DateTime? fromUtc = null, toUtc = null;
        if (From is { } fd && To is { } td)
        {
            // A full range goes through BusinessDay.Window with the configured day start hour.
            var (lo, hi) = BusinessDay.Window(fd, td, (await _settings.GetAsync()).DayStartHour);
            fromUtc = lo; toUtc = hi;
        }
        else if (From is { } fa) fromUtc = fa.Date.ToUniversalTime();
        else if (To is { } ta) toUtc = ta.Date.AddDays(1).ToUniversalTime();

        var q = await _catalog.SearchStockAsync(new StockMoveQuery(
            FromUtc: fromUtc, ToUtc: toUtc,
            Text: Search.Trim().Length == 0 ? null : Search,
            ProductId: OnlySelected ? Selected?.Id : null,
            Type: TypeFilter == 0 ? null : (StockMovementType)TypeFilter,
            Skip: _skip, Take: PageSize));
        if (version != _version) return;

        // Sayfa boş kalmışsa ilk sayfaya döner.
        if (q.Rows.Count == 0 && _skip > 0) { _skip = 0; _ = ReloadAsync(); return; }

        _total = q.Total;
        Rows.Clear();
        foreach (var r in q.Rows) Rows.Add(new StockMoveItem(r));

        Summary = q.Total == 0 ? ""
            : $"{q.Total:N0} hareket · giriş +{q.InTotal.ToString("0.###", Fmt.Tr)} · çıkış −{q.OutTotal.ToString("0.###", Fmt.Tr)}";
        HasPages = q.Total > PageSize;
        // With _skip 200 and Total 350, CanPrev is true and CanNext is false.
        CanPrev = _skip > 0; CanNext = _skip + PageSize < q.Total;
        // Example: _skip 200, 150 rows and Total 350 give "201–350 / 350".
        PageText = HasPages ? $"{_skip + 1:N0}–{_skip + q.Rows.Count:N0} / {q.Total:N0}" : "";

        IsEmpty = q.Rows.Count == 0;
        if (IsEmpty)
        {
            // The message depends on whether a search, type or product filter is active or only
            // the period limits the result.
            EmptyTitle = HasFilters ? "Bu süzgeçlere uyan stok hareketi yok" : "Bu dönemde stok hareketi yok";
            EmptyHint  = HasFilters
                ? "Arama metnini kısaltın, dönemi genişletin veya süzgeçleri temizleyin."
                : "Dönemi genişletin veya “Tümü”nü seçin.";
        }
    }

    // ===================================================================
    [RelayCommand]
    private async Task ApplyAsync()
    {
        // Permission is checked before any input validation.
        if (Session is null || !Session.Can(Permission.StockChange))
        { Say("Stok değiştirme yetkiniz yok.", true); return; }
        if (Selected is not { } p) { Say("Önce ürün seçin.", true); return; }

        // A quantity must parse and must not be zero. Only Adjustment accepts a negative value, so
        // "-3" is valid for Adjustment but invalid for StockIn or StockOut.
        if (!Fmt.TryDec(Quantity, out var qty) || (qty <= 0 && Type != StockMovementType.Adjustment) || qty == 0)
        { Say("Geçerli bir miktar girin.", true); return; }

        // StockOut with quantity 5 sends -5.
        var delta = Type == StockMovementType.StockOut ? -qty : qty;

        try
        {
            // A blank reason is replaced by the type's label from Types.
            await _catalog.AdjustStockAsync(p.Id, delta, Type,
                string.IsNullOrWhiteSpace(Reason) ? Types.First(t => t.Value == Type).Label : Reason.Trim(),
                Session.Id);
            Quantity = ""; Reason = "";
            // The selected product is re-read first, so CurrentStock in the message below shows
            // the stored stock.
            await RefreshSelectedAsync(p.Id);
            await FindAsync();
            // A plain reload returns the list to its first page.
            await ReloadAsync();
            Say($"{p.Name}: {(delta > 0 ? "+" : "")}{delta.ToString("0.###", Fmt.Tr)} kaydedildi. Yeni stok {CurrentStock}.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    // --- Bağlı gösterimler -------------------------------------------------

    public bool HasSelection       => Selected is not null;
    public bool NoSelection        => Selected is null;
    public string SelectedName     => Selected?.Name ?? "";
    /// <summary>
    /// Joins barcode and category, skipping empty ones; for example "869… · İçecek", or just the
    /// barcode.
    /// </summary>
    public string SelectedSub      => Selected is { } p
        ? string.Join(" · ", new[] { p.Barcode, p.Category }.Where(x => !string.IsNullOrEmpty(x)))
        : "";
    /// <summary>
    /// Shows "—" when nothing is selected.
    /// </summary>
    public string CurrentStock     => Selected?.Stock.ToString("0.###", Fmt.Tr) ?? "—";
    public string CriticalText     => Selected is { } p
        ? (p.CriticalStock > 0 ? $"kritik seviye {p.CriticalStock.ToString("0.###", Fmt.Tr)}" : "kritik seviye tanımlı değil")
        : "";
    public bool SelectedLow        => Selected?.Low ?? false;
    public bool SerialTracked      => Selected?.TrackSerial ?? false;

    /// <summary>Arama, tür veya seçili kalem süzgeçlerinden biri etkinse doğrudur.</summary>
    public bool HasFilters => Search.Length > 0 || TypeFilter != 0 || OnlySelected;

    /// <summary>
    /// Runs on every change of the search text; stale replies are dropped by _matchVersion.
    /// </summary>
    partial void OnProductSearchChanged(string value) => _ = FindAsync();

    partial void OnSelectedChanged(ProductRow? value)
    {
        // Seçime bağlı gösterimleri yenile.
        foreach (var p in new[] { nameof(HasSelection), nameof(NoSelection), nameof(SelectedName), nameof(SelectedSub),
                                  nameof(CurrentStock), nameof(CriticalText), nameof(SelectedLow), nameof(SerialTracked) })
            OnPropertyChanged(p);

        // Ürün bırakıldığında "Seçili kalem" süzgecini de kaldır; sayfa tam
        // dökümden açılsın.
        if (value is null && OnlySelected)
        {
            // Clearing the flag makes OnOnlySelectedChanged reload once, so this path returns
            // rather than reloading again.
            OnlySelected = false;
            return;
        }
        // A new product only changes the list when it filters by product.
        if (OnlySelected && !_loading) _ = ReloadAsync();
    }

    /// <summary>
    /// HasFilters is raised here because it is computed, not stored.
    /// </summary>
    partial void OnSearchChanged(string value) { OnPropertyChanged(nameof(HasFilters)); if (!_loading) _ = ReloadAsync(); }
    partial void OnFromChanged(DateTime? value)
    {
        // Any manual date edit no longer matches a preset, so every chip is deselected.
        if (!_loading) { foreach (var c in Periods) c.IsSelected = false; _ = ReloadAsync(); }
    }
    partial void OnToChanged(DateTime? value)
    {
        if (!_loading) { foreach (var c in Periods) c.IsSelected = false; _ = ReloadAsync(); }
    }
    /// <summary>
    /// 0 means no type filter.
    /// </summary>
    partial void OnTypeFilterChanged(int value) { OnPropertyChanged(nameof(HasFilters)); if (!_loading) _ = ReloadAsync(); }
    partial void OnOnlySelectedChanged(bool value) { OnPropertyChanged(nameof(HasFilters)); if (!_loading) _ = ReloadAsync(); }
}
