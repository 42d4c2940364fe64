/*
 * Runs the quick-sale screen of a point-of-sale desk. Text typed or scanned into the search box
 * becomes cart lines through scan resolution, scale labels, serial picks, code matches or tile
 * taps. Items is the shared state: its CollectionChanged handler and each line's Changed callback
 * both lead to Recalc, which renews the request id, resets cart-level fields when the cart
 * empties, applies campaigns and raises every derived total. Payment turns the cart into a
 * checkout request for either the fiscal-device service or the standard service, and held carts
 * leave through HoldCoreAsync and return through ShowHeldAsync. Notify drives one status message
 * with an auto-clear timer and a one-step undo of a removal.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Hızlı Satış çekirdeği: barkod/kod+miktar/arama girişi, dokunmatik ürün ızgarası,
/// canlı sepet, KDV dahil toplam. &lt;N&gt;*&lt;kod&gt; biçimiyle miktar önceden yazılabilir.
/// </summary>
public sealed partial class QuickSaleViewModel : ObservableObject
{
    /// <summary>
    /// Id given to the Favorites chip. OnChip compares the tapped chip against it to switch the
    /// tile filter to favorites instead of a category.
    /// </summary>
    public static readonly Guid FavoritesId = new("00000000-0000-0000-0000-00000000fa01");
    private readonly ICatalogService _catalog;
    private readonly IStandardCheckoutService _checkout;
    private readonly IPrintService _print;
    private readonly ISettingsService _settings;
    private readonly Desktop.Services.IDialogs _dialogs;
    private readonly ILicenseGate _license;
    private readonly IHeldCartService _held;
    private readonly ScanService _scan;
    private readonly Application.Fiscal.IIntegratedCheckoutService _fiscal;
    private readonly IAccountService _accounts;
    private readonly ICustomerPriceService _prices;
    private readonly ISerialService _serials;
    private readonly ICashDrawerService _drawer;
    private readonly Services.ScaleProvider _scales;
    private readonly ICampaignService _campaigns;
    /// <summary>
    /// Active campaign rules. RefreshCatalogAsync and ReloadCampaignsAsync replace them, and a
    /// PosException during loading keeps the previous list. ApplyCampaigns reads them on every
    /// Recalc, and an empty list gives no line a campaign.
    /// </summary>
    private List<Application.CampaignRule> _rules = new();
    private readonly DispatcherTimer _debounce;

    public QuickSaleViewModel(ICatalogService catalog, IStandardCheckoutService checkout, IPrintService print, ISettingsService settings, Desktop.Services.IDialogs dialogs, ILicenseGate license, IHeldCartService held, ScanService scan, Application.Fiscal.IIntegratedCheckoutService fiscal, IAccountService accounts, ISerialService serials, ICashDrawerService drawer, Services.ScaleProvider scales, ICampaignService campaigns, ICustomerPriceService prices)
    {
        _campaigns = campaigns;
        _prices = prices;
        _accounts = accounts; _serials = serials; _drawer = drawer; _scales = scales;
        _catalog = catalog; _checkout = checkout; _print = print; _settings = settings; _dialogs = dialogs; _license = license; _held = held; _scan = scan; _fiscal = fiscal;
        // Any add, remove, insert or clear of lines recalculates the totals. Only an Add with a
        // customer selected starts repricing, so a new line picks up that customer's price.
        // Raising the quantity of an existing line is not a collection change and does not
        // reprice.
        Items.CollectionChanged += (_, e) =>
        {
            Recalc();
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && Customer is not null)
                _ = RepriceAsync();
        };

        // OnSearchTextChanged restarts this timer on each keystroke, so tiles load once typing
        // pauses for 140 ms. The tick stops the timer, so it fires once per pause.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = LoadTilesAsync(); };
    }

    /// <summary>
    /// Signed-in staff user. Most commands return early when it is null, and its Id and permissions
    /// feed holds, deletes, resumes and checkout.
    /// </summary>
    public SessionUser? Session { get; set; }

    [ObservableProperty] private string cartOwnerText = "";

    /// <summary>
    /// HasCartOwner is computed from this text, so bindings have to be told when the text changes.
    /// </summary>
    partial void OnCartOwnerTextChanged(string value) => OnPropertyChanged(nameof(HasCartOwner));

    [ObservableProperty] private bool messageIsError;

    [ObservableProperty] private bool isBusy;

    public bool HasCartOwner => CartOwnerText.Length > 0;

    /// <summary>
    /// Raised by SwitchStaff; the handler is outside this class.
    /// </summary>
    public event Action? SwitchStaffRequested;

    [RelayCommand]
    private void SwitchStaff() => SwitchStaffRequested?.Invoke();

    /// <summary>
    /// Raised after nearly every command so the host can put focus back in the search box.
    /// </summary>
    public event Action? FocusSearchRequested;
    /// <summary>
    /// Raised on the UI dispatcher once the print queue has been processed after a successful sale.
    /// </summary>
    public event Action? SaleCompleted;

    [ObservableProperty] private bool fiscalOn;
    [ObservableProperty] private string fiscalBanner = "";
    [ObservableProperty] private bool fiscalBannerIsError;
    [ObservableProperty] private string licenseBanner = "";
    [ObservableProperty] private bool licenseBannerIsError;
    /// <summary>
    /// Cart discount as entered. Totals use EffectiveCartDiscount, which caps this amount at the
    /// sum of line totals.
    /// </summary>
    [ObservableProperty] private decimal cartDiscount;
    [ObservableProperty] private string? cartDiscountReason;
    /// <summary>
    /// Set when the first line enters an empty cart and cleared when the cart empties. It is passed
    /// to the license check and to the checkout request.
    /// </summary>
    private DateTime? _cartStartedUtc;
    [ObservableProperty] private int heldCount;
    [ObservableProperty] private AccountRow? customer;

    partial void OnLicenseBannerChanged(string value) => OnPropertyChanged(nameof(HasLicenseBanner));

    /// <summary>
    /// Total, VAT and discount texts depend on the cart discount, so any change recalculates.
    /// </summary>
    partial void OnCartDiscountChanged(decimal value) => Recalc();

    partial void OnHeldCountChanged(int value) => OnPropertyChanged(nameof(HeldText));

    /// <summary>
    /// Besides refreshing the customer display properties, this reprices the cart. A null customer
    /// turns customer-priced lines back to list prices.
    /// </summary>
    partial void OnCustomerChanged(AccountRow? value)
    {
        foreach (var p in new[] { nameof(HasCustomer), nameof(NoCustomer), nameof(CustomerName), nameof(CustomerInfo) })
            OnPropertyChanged(p);
        _ = RepriceAsync();
    }

    public bool HasCustomer => Customer is not null;
    public bool NoCustomer => Customer is null;
    public string CustomerName => Customer?.Name ?? "";
    /// <summary>
    /// Example: a balance of 250 shows as the formatted 250 with "borçlu", and -100 shows as 100
    /// with "alacaklı". The limit part appears only with a credit limit; a null or negative
    /// available credit is shown as 0.
    /// </summary>
    public string CustomerInfo => Customer is { } a
        ? (a.Balance > 0 ? Fmt.M(a.Balance) + " borçlu" : a.Balance < 0 ? Fmt.M(-a.Balance) + " alacaklı" : "Borcu yok")
          + (a.HasCreditLimit ? " · kullanılabilir limit " + Fmt.M(Math.Max(0, a.AvailableCredit ?? 0)) : "")
        : "";

    /// <summary>
    /// True while a repricing pass is running, including while it awaits price lookups.
    /// </summary>
    private bool _repricing;
    /// <summary>
    /// Set when a call arrives during a running pass, so that exactly one more pass follows.
    /// </summary>
    private bool _repriceAgain;
    /// <summary>Sepeti seçili müşterinin fiyatlarıyla yeniden fiyatlandırır:
    /// kural varsa onunla, yoksa liste fiyatına DÖNER. Müşteri değişince ve eklenen
    /// her satır için çağrılır; müşteri kaldırılınca liste fiyatlarına dönülür.</summary>
    public async Task RepriceAsync()
    {
        // Re-entry guard: while one pass is awaiting price lookups, further calls from line adds
        // or customer changes do not run concurrently; they request one more pass after it.
        if (_repricing) { _repriceAgain = true; return; }
        _repricing = true;
        try
        {
            // The customer is read once per pass. If it changes during the awaits, that change
            // calls RepriceAsync again, sets _repriceAgain, and the follow-up pass uses the new
            // customer.
            var acc = Customer?.Id;
            int changed = 0;
            // The loop walks a snapshot, because the awaits inside it let UI commands add or
            // remove lines meanwhile.
            foreach (var i in Items.ToList())
            {
                if (i.LabelTotal is not null) continue; // etikette fiyat var; ona dokunma
                if (acc is null)
                {
                    // Müşteri kaldırıldı → liste fiyatı.
                    if (i.PriceSource is not null) { i.ApplyPrice(null, null); changed++; }
                    continue;
                }
                ResolvedPrice r;
                // If the lookup fails, this line keeps its current price and the loop continues
                // with the next line.
                try { r = await _prices.PriceAsync(acc.Value, i.ProductId); } catch (Exception) { continue; }
                // The source "liste" means no customer rule applies. Only lines that are currently
                // customer-priced are reset, so plain list-priced lines are not counted as
                // changed.
                if (r.Source == "liste")
                {
                    if (i.CustomerPriced) { i.ApplyPrice(null, null); changed++; }
                }
                else if (i.UnitPrice != r.Price || i.PriceSource != r.Source)
                {
                    // The price is applied only when the price or the source differs, so a
                    // repeated pass counts nothing. Example: a rule price of 9.50 on a line at
                    // 10.00 is applied and changed becomes 1.
                    i.ApplyPrice(r.Price, r.Source);
                    changed++;
                }
            }
            // Recalc reruns campaigns, which skip customer-priced lines, and refreshes the totals.
            if (changed > 0) Recalc();
            if (changed > 0) Notify(acc is null ? "Liste fiyatlarına dönüldü" : $"Müşteri fiyatları uygulandı ({changed} kalem)");
        }
        finally { _repricing = false; }
        // This runs after finally has cleared the flag, so the follow-up pass is not turned away
        // by the guard. Several calls made during one pass collapse into this single follow-up.
        if (_repriceAgain) { _repriceAgain = false; await RepriceAsync(); }
    }
    /// <summary>
    /// Client request id for the cart as it currently stands. Recalc replaces it on every change,
    /// and CompleteSaleAsync keeps it when it resends after a stock approval.
    /// </summary>
    private Guid _requestId = Guid.NewGuid();
    public ObservableCollection<CartItemVM> Items { get; } = new();
    public ObservableCollection<ProductTile> Tiles { get; } = new();
    public ObservableCollection<CategoryChip> Chips { get; } = new();

    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private string message = "";
    public bool HasMessage => Message.Length > 0;
    public bool HasLicenseBanner => LicenseBanner.Length > 0;
    [ObservableProperty] private string resultsTitle = "";
    public bool IsEmpty => Items.Count == 0;
    /// <summary>
    /// Sum of line gross amounts, before line and cart discounts.
    /// </summary>
    public decimal Subtotal => Items.Sum(i => i.Gross);
    /// <summary>Satır indirimleri (sepet indirimi HARİÇ; orası ödemede dağıtılıp faturaya ayrı satır olarak gider).</summary>
    public decimal LineDiscounts => Items.Sum(i => i.Gross - i.LineTotal);
    /// <summary>
    /// Example: a cart discount of 50 on lines totalling 30 becomes 30, so Total is 0 rather than
    /// negative.
    /// </summary>
    public decimal EffectiveCartDiscount => Math.Min(CartDiscount, Items.Sum(i => i.LineTotal));
    /// <summary>
    /// Net total is line totals after line discounts, minus the capped cart discount, rounded by
    /// Money.Round.
    /// </summary>
    public decimal Total => Money.Round(Items.Sum(i => i.LineTotal) - EffectiveCartDiscount);
    /// <summary>
    /// DiscountMath.Allocate splits the effective cart discount into per-line shares. Each line's
    /// VAT is then taken out of its discounted total at its own rate, and the results are summed.
    /// </summary>
    public decimal VatTotal
    {
        get
        {
            var totals = Items.Select(i => i.LineTotal).ToArray();
            var shares = DiscountMath.Allocate(totals, EffectiveCartDiscount);
            return Items.Select((i, k) => Money.VatIncluded(totals[k] - shares[k], i.VatRate)).Sum();
        }
    }
    public string TotalText => Fmt.M(Total);
    public string SubtotalText => Fmt.M(Subtotal);
    public string DiscountText => Fmt.M(LineDiscounts + EffectiveCartDiscount);
    public bool HasAnyDiscount => LineDiscounts + EffectiveCartDiscount > 0;
    public string VatText => Fmt.M(VatTotal);
    /// <summary>
    /// Example: two lines with quantities 1.5 and 2 give 2 kalem and 3.5 units, formatted with
    /// Fmt.Tr to at most two decimals.
    /// </summary>
    public string CountText => Items.Count == 0 ? "Sepet boş" : $"{Items.Count} kalem · {Items.Sum(i => i.Quantity).ToString("0.##", Fmt.Tr)} birim";
    public string HeldText => HeldCount > 0 ? $"Bekleyenler ({HeldCount})" : "Bekleyenler";

    /// <summary>
    /// Category filter for browsing; null means all categories, and it is also null while Favorites
    /// is chosen.
    /// </summary>
    private Guid? _selectedCategory;
    /// <summary>
    /// True while the Favorites chip is the active filter.
    /// </summary>
    private bool _favorites;
    /// <summary>
    /// Incremented by each tile load. A load whose number is no longer current drops its results.
    /// </summary>
    private int _searchVersion;
    // Bekletilip geri getirilen sepeti oluşturan personel; satışa ve yeniden
    // bekletmeye sepetin asıl sahibi olarak taşınır.
    private Guid? _cartCreatedBy;
    public bool IsSearching => SearchText.Trim().Length > 0;
    /// <summary>
    /// Held cart this cart was resumed from. It is sent with the checkout request and cleared when
    /// the cart empties.
    /// </summary>
    private Guid? _heldCartId;
    /// <summary>
    /// Callers set this to false before an add, and each successful add path sets it to true. The
    /// success sound plays only when a line was actually added or increased.
    /// </summary>
    private bool _lastAddOk;

    private void Recalc()
    {
        // Any change to the cart makes a new request id, so a changed cart is never sent under an
        // older id.
        _requestId = Guid.NewGuid();
        // Emptying the cart resets start time, owner, held-cart link and cart discount. Setting
        // CartDiscount to 0 calls Recalc once more through OnCartDiscountChanged, and that nested
        // call finds the discount already 0 and goes no deeper.
        if (Items.Count == 0)
        {
            _cartStartedUtc = null;
            _cartCreatedBy = null;
            _heldCartId = null;
            CartOwnerText = "";
            if (CartDiscount != 0) { CartDiscount = 0; CartDiscountReason = null; }
        }
        else _cartStartedUtc ??= DateTime.UtcNow;
        // Campaigns are applied before notification, so the raised totals already include them.
        ApplyCampaigns();
        foreach (var p in new[] { nameof(IsEmpty), nameof(Subtotal), nameof(Total), nameof(VatTotal), nameof(TotalText), nameof(SubtotalText), nameof(DiscountText), nameof(HasAnyDiscount), nameof(VatText), nameof(CountText), nameof(EffectiveCartDiscount) })
            OnPropertyChanged(p);
    }

    private void ApplyCampaigns()
    {
        // Rules are evaluated against local time, once for all lines of this pass.
        var now = DateTime.Now;
        foreach (var i in Items)
            i.SetCampaign(_rules.Count == 0 || i.CustomerPriced ? null : CampaignEngine.Best(new CampaignLine(i.ProductId, i.CategoryId, i.Quantity, i.UnitPrice, i.Gross, i.Weighed), _rules, now));
    }

    private async Task ReloadCampaignsAsync()
    {
        try { _rules = await _campaigns.ActiveRulesAsync(); } catch (PosException) { }
        // Recalc runs even if loading failed, so the previous rules are reapplied and a new
        // request id is made.
        Recalc();
    }

    private static void Sound(Application.SoundEvent e) => Services.SoundService.Instance.Play(e);

    /// <summary>
    /// Loads settings, campaigns, banners, category chips, held count and tiles, in that order.
    /// </summary>
    public async Task RefreshCatalogAsync()
    {
        var cfg = await _settings.GetAsync();
        FiscalOn = cfg.FiscalEnabled;
        try { _rules = await _campaigns.ActiveRulesAsync(); } catch (PosException) { }
        await UpdateFiscalBannerAsync(cfg);
        UpdateLicenseBanner(cfg.LicenseWarnDays);
        var cats = await _catalog.GetCategoriesAsync();
        // The selected chip id is remembered before the chips are rebuilt. If that category is
        // gone, or Tümü (id null) was selected, the Tümü chip is selected again.
        var keep = Chips.FirstOrDefault(c => c.IsSelected)?.Id;
        Chips.Clear();
        Chips.Add(new CategoryChip(null, "Tümü", OnChip));
        Chips.Add(new CategoryChip(FavoritesId, "★ Favoriler", OnChip));
        foreach (var c in cats) Chips.Add(new CategoryChip(c.Id, c.Name, OnChip));
        (Chips.FirstOrDefault(c => c.Id == keep) ?? Chips[0]).IsSelected = true;
        // Without a session the count is 0; a PosException from the held-cart service also shows
        // 0.
        try { HeldCount = Session is null ? 0 : (await _held.ListAsync()).Count; }
        catch (PosException) { HeldCount = 0; }
        await LoadTilesAsync();
    }

    private async Task UpdateFiscalBannerAsync(PosSettings cfg)
    {
        // With the fiscal integration off, the banner is cleared and the open-transaction query is
        // skipped.
        if (!cfg.FiscalEnabled) { FiscalBanner = ""; FiscalBannerIsError = false; return; }
        var pending = await _fiscal.ListAsync(openOnly: true);
        // Any open fiscal transaction with an uncertain result makes the banner an error.
        FiscalBannerIsError = pending.Count > 0;
        FiscalBanner = pending.Count > 0
            ? $"Yazarkasa: {cfg.FiscalBrand} · {pending.Count} işlemin sonucu belirsiz. Ayarlar > Mali işlemler'den sorgulayın; aynı müşteriden yeniden tahsilat yapmayın."
            : "Yazarkasa entegrasyonu açık: " + cfg.FiscalBrand + ". Satış, cihaz onayıyla kesinleşir.";
    }

    private void UpdateLicenseBanner(string warnDays)
    {
        var info = _license.Current;
        // The warning threshold is the largest number in the comma list; entries that do not parse
        // count as 0. Example: "30, 7,x" gives 30, and a list with no entries gives 15.
        int warn = warnDays.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.TryParse(s.Trim(), out var d) ? d : 0).DefaultIfEmpty(15).Max();
        (LicenseBanner, LicenseBannerIsError) = info.Status switch
        {
            Licensing.LicenseStatus.Expired => ("Lisans süresi doldu — yeni satış yapılamaz. Verileriniz korunur. Lisans ekranından yenileyin.", true),
            Licensing.LicenseStatus.Valid when info.DaysLeft is { } d && d <= warn => ($"Lisans süresinin bitmesine {d} gün kaldı.", false),
            Licensing.LicenseStatus.Valid => (info.IsTestLicense ? "TEST LİSANSI — ticari kullanım için değildir." : "", false),
            _ => ("Geçerli lisans yok — satış yapılamaz.", true),
        };
    }

    private void OnChip(CategoryChip c)
    {
        // Only one chip stays selected; every chip except the tapped one is deselected.
        foreach (var other in Chips) if (!ReferenceEquals(other, c)) other.IsSelected = false;
        _favorites = c.Id == FavoritesId;
        _selectedCategory = _favorites ? null : c.Id;
        // Clearing a non-empty search goes through OnSearchTextChanged and the debounce timer,
        // which loads tiles. Otherwise tiles load here, so one tap causes one load.
        if (SearchText.Length > 0) SearchText = ""; else _ = LoadTilesAsync();
    }

    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsSearching));
        // Typing clears an error message but leaves other messages in place.
        if (value.Length > 0 && MessageIsError) Message = "";
        _debounce.Stop();
        _debounce.Start();
    }

    private async Task LoadTilesAsync()
    {
        // This load's number is taken before the await and compared after it.
        int version = ++_searchVersion;
        var search = SearchText.Trim();
        var prefix = QtyPrefix.Match(search);
        // A quantity prefix is not part of the search term. Example: "3*cola" searches for "cola".
        if (prefix.Success) search = prefix.Groups[2].Value.Trim();
        // Arama: kategoriden bağımsız, tüm satılır ürünlerde kod/ad/marka/barkod/SKU.
        // Kategori/Favori seçimi yalnızca arama boşken anlamlıdır.
        var filter = search.Length > 0
            ? new ProductFilter(search, null, false, false, false, Take: 120)
            : new ProductFilter(null, _selectedCategory, false, true, _favorites, Take: 300);
        var products = await _catalog.GetProductsAsync(filter);
        // A newer load started during the await, so these results are stale and the tiles are left
        // to that load.
        if (version != _searchVersion) return;
        Tiles.Clear();
        foreach (var p in products) Tiles.Add(new ProductTile(p));
        ResultsTitle = search.Length == 0
            ? ""
            : products.Count == 0 ? $"“{search}” için ürün bulunamadı" : $"“{search}” için {products.Count} sonuç (tüm kategoriler)";
    }

    /// <summary>
    /// Arama kutusundaki metni çözer: barkod/terazi etiketi/seri eşleşirse sepete ekler,
    /// yoksa kod veya ad ile tek ürün arar.
    /// </summary>
    [RelayCommand]
    private async Task SubmitAsync()
    {
        var text = SearchText.Trim();
        // Enter on an empty box only returns focus.
        if (text.Length == 0) { FocusSearchRequested?.Invoke(); return; }

        var scan = await _scan.ResolveAsync(text);
        // A resolution error clears the box and plays the invalid-barcode sound; nothing is added.
        if (scan.Error is not null)
        {
            Notify(scan.Error, true);
            Sound(Application.SoundEvent.InvalidBarcode);
            SearchText = "";
            FocusSearchRequested?.Invoke();
            return;
        }
        if (scan.IsMatch)
        {
            _lastAddOk = false;
            // scan is true only for a plain code: not from a scale label, SplitQuantity quantity
            // of 1, and no '*'. Only such an add may open the weighing dialog. Example: "2*123"
            // contains '*', so it adds 2 with no dialog.
            await AddProductAsync(scan.Product!, scan.Quantity, scan.FromScaleLabel, scan.LabelTotal, scan.Serial,
                scan: !scan.FromScaleLabel && ScanService.SplitQuantity(text).Quantity == 1 && !text.Contains('*'), labelWeighing: scan.Weighing);
            if (_lastAddOk) Sound(Application.SoundEvent.ScanOk);
            SearchText = "";
            FocusSearchRequested?.Invoke();
            return;
        }

        // Kod veya ürün adı: tek eşleşme varsa sepete eklenir.
        var (qty, code) = ScanService.SplitQuantity(text);
        // Two results are enough to tell a single match from several.
        var matches = await _catalog.GetProductsAsync(new ProductFilter(code, null, false, false, false, Take: 2));
        if (matches.Count == 1)
        {
            _lastAddOk = false;
            await AddProductAsync(matches[0], qty, scan: !text.Contains('*'));
            if (_lastAddOk) Sound(Application.SoundEvent.ScanOk);
            SearchText = "";
        }
        else if (matches.Count == 0) { Notify("Ürün bulunamadı: " + code, true); Sound(Application.SoundEvent.NotFound); }
        else Notify("Birden fazla ürün bulundu — listeden seçin.");
        FocusSearchRequested?.Invoke();
    }

    /// <summary>
    /// Matches "&lt;number&gt;*&lt;rest&gt;", where the number may have a '.' or ',' decimal part.
    /// Group 2 is the rest, used as the search term.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex QtyPrefix = new(@"^\s*(\d+(?:[.,]\d+)?)\s*\*\s*(.+)$", System.Text.RegularExpressions.RegexOptions.Compiled);

    [RelayCommand]
    private async Task AddTileAsync(ProductTile t)
    {
        // "3*" yazıp dokunursan 3 adet eklenir (sonra arama kutusu temizlenir).
        // "*" yoksa miktar 1.
        var typed = SearchText.Trim();
        var qty = 1m;
        System.Text.RegularExpressions.Match qp = TileQtyPrefix.Match(typed);
        // A '.' is replaced by ',' before Fmt.TryDec. A value that does not parse, or is not
        // positive, leaves the quantity at 1.
        if (qp.Success && Fmt.TryDec(qp.Groups[1].Value.Replace('.', ','), out var tq) && tq > 0) qty = tq;
        _lastAddOk = false;
        // Without a prefix, scan is true, so a weighed product opens the weighing dialog; with a
        // prefix the typed quantity is used as given.
        await AddProductAsync(t.Product, qty, scan: !qp.Success);
        if (_lastAddOk) Sound(Application.SoundEvent.ItemAdded);
        // The box is cleared only when it has text, so the debounce timer is not restarted for
        // nothing.
        if (SearchText.Length > 0) SearchText = "";
        FocusSearchRequested?.Invoke();
    }

    /// <summary>
    /// Same number form as QtyPrefix, but only the leading "&lt;number&gt;*" is needed, since the
    /// product comes from the tapped tile.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TileQtyPrefix = new(@"^\s*(\d+(?:[.,]\d+)?)\s*\*", System.Text.RegularExpressions.RegexOptions.Compiled);

    private async Task AddProductAsync(Product p, decimal qty, bool fromScale = false, decimal? labelTotal = null, SerialPick? serial = null, bool scan = false, LineWeighing? labelWeighing = null)
    {
        // Kg/gram ürünü miktarsız eklenirse ve terazi tanımlıysa tartım diyaloğu açılır;
        // seri takipli üründe seri seçilir; terazi etiketinden gelen satır ayrı eklenir;
        // diğerlerinde aynı ürünün satırının miktarı artar.
        var weigh = scan && !fromScale && (p.Unit is UnitType.Kilogram or UnitType.Gram);
        if (weigh && _scales.Setup is not null)
        {
            // A setup that exists but gives no current scale means the setup is invalid, so
            // nothing is added.
            if (_scales.Current is null)
            {
                Notify(p.Name + ": terazi ayarı geçersiz (" + _scales.SetupError + "). Yönetim → Teraziler.", true);
                return;
            }
            var wr = _dialogs.Weigh(_scales.Session(p));
            if (wr is null) { Notify(p.Name + ": tartım yapılmadı; ürün sepete eklenmedi.", true); return; }
            // A weighed line is always a new line with FromScale set, so it is never merged with
            // another line and its quantity cannot be edited.
            Items.Add(new CartItemVM { ProductId = p.Id, Name = p.Name, UnitPrice = p.SalePrice, VatRate = p.VatRate, Unit = p.Unit, CategoryId = p.CategoryId, Quantity = wr.Quantity, FromScale = true, Weighing = wr.ToLine(), Changed = OnItemChanged });
            _lastAddOk = true;
            Notify($"{p.Name} eklendi · {wr.Quantity.ToString("0.###", Fmt.Tr)} {(p.Unit == UnitType.Gram ? "g" : "kg")} = {Fmt.M(wr.Total)} (teraziden{(wr.Simulator ? ", SİMÜLATÖR — gerçek ağırlık değil" : "")})");
            return;
        }
        if (p.TrackSerial)
        {
            // Serials are counted from the whole part of the quantity, at least 1. Example: 2.7
            // gives 2, and 0.5 gives 1. An existing serial line of the same product receives the
            // new serials.
            await AddSerialsAsync(p, Items.FirstOrDefault(i => i.ProductId == p.Id && i.TrackSerial), (int)Math.Max(1, Math.Floor(qty)), serial);
            return;
        }
        else if (fromScale)
        {
            // A scale-label line is kept separate, and its LabelTotal makes RepriceAsync leave its
            // price alone.
            Items.Add(new CartItemVM { ProductId = p.Id, Name = p.Name, UnitPrice = p.SalePrice, VatRate = p.VatRate, Unit = p.Unit, CategoryId = p.CategoryId, Quantity = qty, FromScale = true, LabelTotal = labelTotal, Weighing = labelWeighing, Changed = OnItemChanged });
            _lastAddOk = true;
            Notify(p.Name + $" eklendi · {qty.ToString("0.###", Fmt.Tr)} {(p.Unit == UnitType.Gram ? "g" : p.Unit == UnitType.Kilogram ? "kg" : "adet")} (terazi etiketi)");
            return;
        }
        else
        {
            // Only a line that is not from a scale takes the added quantity. Example: adding the
            // same product twice with quantity 1 gives one line with quantity 2.
            var existing = Items.FirstOrDefault(i => i.ProductId == p.Id && !i.FromScale);
            if (existing is not null) existing.Quantity += qty;
            else Items.Add(new CartItemVM { ProductId = p.Id, Name = p.Name, UnitPrice = p.SalePrice, VatRate = p.VatRate, Unit = p.Unit, CategoryId = p.CategoryId, Quantity = qty, Changed = OnItemChanged });
        }
        _lastAddOk = true;
        Notify(p.Name + " eklendi");
    }

    /// <param name="scanned">Tarayıcıyla çözülmüş seri; verilirse seçim diyaloğu açılmaz.</param>
    private async Task AddSerialsAsync(Product? p, CartItemVM? line, int count, SerialPick? scanned)
    {
        // IncreaseAsync passes no product, so the id and name come from the existing line.
        var (productId, name) = (p?.Id ?? line!.ProductId, p?.Name ?? line!.Name);
        // Sepette zaten bulunan seriler yeniden seçilemez.
        var inCart = Items.Where(i => i.ProductId == productId).SelectMany(i => i.Serials).Select(s => s.Id).ToHashSet();
        IReadOnlyList<SerialPick> picks;
        if (scanned is not null)
        {
            if (inCart.Contains(scanned.Id)) { Notify(scanned.Serial + " seri numarası zaten sepette.", true); return; }
            picks = new[] { scanned };
        }
        else
        {
            // Stock serials already in the cart are removed from the list before the user picks.
            var available = (await _serials.AvailableAsync(productId)).Where(a => !inCart.Contains(a.Id)).ToList();
            if (available.Count == 0)
            {
                Notify(inCart.Count > 0 ? $"“{name}” için stoktaki tüm seriler sepette." : $"“{name}” için stokta seri numaralı ürün yok. Seri ekranından stok girişi yapın.", true);
                return;
            }
            // Asking for more serials than are left fails without opening the dialog. Example: 3
            // requested with 2 available gives an error.
            if (count > available.Count) { Notify($"“{name}” için stokta {available.Count} seri var; {count} adet eklenemez.", true); return; }
            picks = _dialogs.PickSerials(name, available, count);
            if (picks is null || picks.Count == 0) { Notify("Seri seçilmedi; ürün sepete eklenmedi.", true); return; }
        }
        if (line is null)
        {
            // New serial lines get no Quantity here; the serials are set before Add, so the line
            // enters the cart complete.
            line = new CartItemVM { ProductId = p!.Id, Name = p.Name, UnitPrice = p.SalePrice, VatRate = p.VatRate, Unit = p.Unit, CategoryId = p.CategoryId, TrackSerial = true, Changed = OnItemChanged };
            line.SetSerials(picks);
            Items.Add(line);
        }
        else line.SetSerials(line.Serials.Concat(picks).ToList());
        _lastAddOk = true;
        Notify(name + " eklendi · seri " + string.Join(", ", picks.Select(s => s.Serial)));
    }

    private void OnItemChanged()
    {
        // Lines whose quantity fell to 0 or below are removed. The ToList snapshot is needed
        // because removing from Items while the Where query walks it would throw.
        foreach (var removed in Items.Where(i => i.Quantity <= 0).ToList()) Items.Remove(removed);
        Recalc();
    }

    [RelayCommand]
    private async Task IncreaseAsync(CartItemVM i)
    {
        // Scale lines are fixed; a serial line grows by one picked serial, and other lines grow by
        // their Step.
        if (i.FromScale) Notify("Teraziden gelen satırın miktarı değiştirilemez; satırı silip yeniden tartın veya etiketi okutun.", true);
        else if (i.TrackSerial) await AddSerialsAsync(null, i, 1, null);
        else i.Quantity += i.Step;
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private void Decrease(CartItemVM i)
    {
        if (i.FromScale) Notify("Teraziden gelen satırın miktarı değiştirilemez; satırı silip yeniden tartın veya etiketi okutun.", true);
        else if (i.TrackSerial)
        {
            // Son seri çıkarılırsa satır boşalıp silinirdi; en az bir seri kalır.
            if (i.Serials.Count <= 1) Notify("Miktar en az 1. Satırı çıkarmak için satırdaki sil düğmesine basın.");
            else
            {
                var last = i.Serials[^1];
                i.SetSerials(i.Serials.Take(i.Serials.Count - 1).ToList());
                Notify(last.Serial + " seri numarası sepetten çıkarıldı.");
            }
        }
        else if (i.Quantity - i.Step <= 0) Notify("Miktar en az " + i.Step.ToString("0.##", Fmt.Tr) + ". Satırı çıkarmak için satırdaki sil düğmesine basın.");
        else i.Quantity -= i.Step;
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private void EditQuantity(CartItemVM i)
    {
        if (i.FromScale) { Notify("Teraziden gelen satırın miktarı değiştirilemez; satırı silip yeniden tartın veya etiketi okutun.", true); return; }
        else if (i.TrackSerial) { Notify("Seri numaralı üründe miktar, seçilen seri sayısıdır: + ile seri ekleyin, − ile son seriyi çıkarın.", true); return; }
        var q = _dialogs.AskQuantity(i.Name, i.Quantity, i.Weighed, i.UnitLabel);
        // A cancelled dialog (null) or a value of 0 or less leaves the quantity as it is.
        if (q is > 0) i.Quantity = q.Value;
        FocusSearchRequested?.Invoke();
    }

    partial void OnMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasMessage));
        // CanUndoRemove depends on HasMessage, so the undo option disappears as soon as the
        // message is cleared.
        OnPropertyChanged(nameof(CanUndoRemove));
    }

    private System.Windows.Threading.DispatcherTimer? _toast;

    private void Notify(string text, bool error = false, bool undo = false)
    {
        // Any message that does not come from a removal drops the pending undo, so undo is offered
        // only while the removal message is showing.
        if (!undo) _lastRemoved = null;
        Message = text;
        MessageIsError = error;
        // Created on first use and reused for every message after that.
        _toast ??= new() { };
        // Undo messages stay for 8 seconds, others for 4.
        _toast.Interval = TimeSpan.FromSeconds(undo ? 8 : 4);
        _toast.Stop();
        // Errors stay until they are replaced or dismissed. The handler is removed before it is
        // added, so the timer never holds two subscriptions.
        if (!error && text.Length > 0) { _toast.Tick -= ToastTick; _toast.Tick += ToastTick; _toast.Start(); }
    }
    /// <summary>
    /// A message that turned into an error before the tick is not cleared.
    /// </summary>
    private void ToastTick(object? s, EventArgs e) { _toast!.Stop(); if (!MessageIsError) Message = ""; }

    [RelayCommand]
    private void DismissMessage() { Message = ""; MessageIsError = false; FocusSearchRequested?.Invoke(); }

    // ---------------------------------------------------------------- sepet geri al
    private (CartItemVM item, int index)? _lastRemoved;
    public bool CanUndoRemove => _lastRemoved is not null && HasMessage;

    [RelayCommand]
    private void Remove(CartItemVM i)
    {
        var idx = Items.IndexOf(i);
        // A line that is no longer in the cart is ignored.
        if (idx < 0) return;
        Items.Remove(i);
        // The index is saved so that undo can put the line back in its old position.
        _lastRemoved = (i, idx);
        // undo: true keeps the _lastRemoved just set and shows the message for 8 seconds.
        Notify($"{i.Name} sepetten çıkarıldı.", undo: true);
        OnPropertyChanged(nameof(CanUndoRemove));
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private void UndoRemove()
    {
        if (_lastRemoved is not { } r) return;
        _lastRemoved = null;
        // The index is limited to the current count. Example: a line removed from index 3 while
        // the cart now has 2 lines goes back at index 2.
        Items.Insert(Math.Min(r.index, Items.Count), r.item);
        Notify(r.item.Name + " sepete geri alındı.");
        OnPropertyChanged(nameof(CanUndoRemove));
        FocusSearchRequested?.Invoke();
    }

    // ---------------------------------------------------------------- indirim
    private bool CanDiscount()
    {
        // Without a session, permission is refused.
        if (Session?.Can(Permission.Discount) ?? false) return true;
        Notify("İndirim yetkiniz yok. Yetkili kullanıcı gerekli.", true);
        return false;
    }

    [RelayCommand]
    private void LineDiscount(CartItemVM i)
    {
        if (!CanDiscount()) return;
        // The line discount dialog works from the line's gross amount and shows its current
        // discount and reason.
        var d = _dialogs.AskDiscount("Satır indirimi — " + i.Name, i.Gross, i.Discount, i.DiscountReason);
        if (d is not null) { i.Discount = d.Value.amount; i.DiscountReason = d.Value.reason; }
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private void CartDiscountDialog()
    {
        if (Items.Count == 0 || !CanDiscount()) return;
        // The cart discount dialog works from line totals after line discounts.
        var d = _dialogs.AskDiscount("Sepet indirimi", Items.Sum(i => i.LineTotal), CartDiscount, CartDiscountReason);
        if (d is not null) { CartDiscountReason = d.Value.reason; CartDiscount = d.Value.amount; }
        FocusSearchRequested?.Invoke();
    }

    // ---------------------------------------------------------------- sepeti iptal
    [RelayCommand]
    private void CancelSale()
    {
        if (Items.Count == 0) return;
        if (!_dialogs.Confirm("Sepet iptal edilsin mi?", "Sepetteki tüm ürünler silinecek."))
        { FocusSearchRequested?.Invoke(); return; }
        // Clearing empties the cart through Recalc; the selected customer is kept.
        Items.Clear();
        Notify("Sepet iptal edildi");
        Sound(Application.SoundEvent.Cancelled);
        FocusSearchRequested?.Invoke();
    }

    // ---------------------------------------------------------------- bekleme
    [RelayCommand]
    private async Task HoldAsync()
    {
        if (Items.Count == 0 || Session is null) return;
        // The suggested label numbers held carts from the current count. Example: with 2 held
        // carts it suggests "Müşteri 3".
        var label = _dialogs.Prompt("Sepeti beklet", "Açıklama veya müşteri adı:", $"Müşteri {HeldCount + 1}");
        if (label is null) { FocusSearchRequested?.Invoke(); return; }
        await HoldCoreAsync(label);
        Notify("Sepet bekletildi: " + label);
        FocusSearchRequested?.Invoke();
    }

    /// <summary>Personel değişiminden önce açık sepeti otomatik BEKLETİR; sonraki
    /// personel boş sepetle başlar.
    /// Dönüş: bekletilen sepetin etiketi, sepet boşsa null.</summary>
    public async Task<string?> AutoHoldAsync()
    {
        if (Items.Count == 0 || Session is null) return null;
        // The label names the outgoing staff member and the time of the switch.
        var label = $"{Session.DisplayName} · {DateTime.Now:HH:mm} (personel değişimi)";
        await HoldCoreAsync(label);
        return label;
    }

    private async Task HoldCoreAsync(string label)
    {
        if (Session is null) return;
        // The owner is the original creator of a resumed cart, or else the current user. A held
        // line keeps product, name, quantity, unit price, VAT, discount and serial ids with their
        // texts, and the capped cart discount is sent.
        await _held.HoldAsync(label, _cartCreatedBy ?? Session.Id,
            Items.Select(i => new HeldLine(i.ProductId, i.Name, i.Quantity, i.UnitPrice, i.VatRate, i.Discount, i.DiscountReason, i.TrackSerial ? i.Serials.Select(s => s.Id).ToList() : null, i.TrackSerial ? i.Serials.Select(s => s.Serial).ToList() : null)).ToList(), EffectiveCartDiscount, CartDiscountReason);
        Items.Clear();
        // Clearing the customer after the cart makes its repricing pass work on an empty cart.
        Customer = null;
        // The count is read again from the service rather than incremented.
        HeldCount = (await _held.ListAsync()).Count;
    }

    [RelayCommand]
    private async Task ShowHeldAsync()
    {
        if (Session is null) return;
        var held = await _held.ListAsync();
        if (held.Count == 0) { Notify("Bekleyen sepet yok."); FocusSearchRequested?.Invoke(); return; }
        var chosen = _dialogs.PickHeldCart(held);
        if (chosen is null) { FocusSearchRequested?.Invoke(); return; }
        // The picker returns a cart id and whether the user chose to delete it.
        if (chosen.Value.delete)
        {
            if (_dialogs.Confirm("Bekleyen sepet silinsin mi?", "Bu sepet satışa dönüştürülmeden silinecek."))
                await _held.DeleteAsync(chosen.Value.id, Session.Id);
        }
        else
        {
            // A cart is resumed only into an empty cart, so held lines never mix with current
            // ones.
            if (Items.Count > 0)
            {
                Notify("Önce mevcut sepeti tamamlayın veya bekletin.", true);
                FocusSearchRequested?.Invoke();
                return;
            }
            try
            {
                var r = await _held.ResumeAsync(chosen.Value.id, Session.Id);
                foreach (var l in r.Lines)
                {
                    var serial = l.SerialIds is { Count: > 0 };
                    // The product is read for its unit and category; a missing product gives Piece
                    // and no category.
                    var product = await _catalog.GetProductAsync(l.ProductId);
                    var line = new CartItemVM { ProductId = l.ProductId, Name = l.Name, UnitPrice = l.UnitPrice, VatRate = l.VatRate,
                        TrackSerial = serial, Quantity = l.Quantity, Unit = product?.Unit ?? UnitType.Piece, CategoryId = product?.CategoryId, Changed = OnItemChanged };
                    if (serial)
                        line.SetSerials(l.SerialIds!.Select((id, k) => new SerialPick(id, l.Serials is { } s && k < s.Count ? s[k] : "?", default)).ToList());
                    line.Discount = l.Discount; line.DiscountReason = l.DiscountReason;
                    // Each Add recalculates, and reprices when a customer is selected.
                    Items.Add(line);
                }
                CartDiscountReason = r.CartDiscountReason; CartDiscount = r.CartDiscount;
                // An empty Guid from the service is stored as null.
                _cartCreatedBy = r.CreatedByUserId == Guid.Empty ? null : r.CreatedByUserId;
                _heldCartId = r.HeldCartId == Guid.Empty ? null : r.HeldCartId;
                // The owner text appears only when someone other than the current user created the
                // cart.
                CartOwnerText = _cartCreatedBy is { } o && o != Session.Id ? "Sepeti oluşturan: " + r.CreatedBy : "";
                if (r.Warnings.Count > 0) _dialogs.Info("Sepet geri getirildi. Dikkat:\n\n• " + string.Join("\n• ", r.Warnings));
                Notify("Bekleyen sepet geri getirildi.");
            }
            catch (PosException ex) { Notify(ex.Message, true); }
        }
        // The held count is refreshed after delete, resume, a declined delete or a failed resume.
        var remaining = await _held.ListAsync();
        HeldCount = remaining.Count;
        FocusSearchRequested?.Invoke();
    }

    // ---------------------------------------------------------------- müşteri satışı

    [RelayCommand]
    private void PickCustomer()
    {
        if (Session is null) return;
        var a = _dialogs.PickAccount(Session);
        // Setting Customer reprices the cart through OnCustomerChanged.
        if (a is not null) { Customer = a; Notify("Müşteri: " + a.Name); }
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private void ClearCustomer() { Customer = null; FocusSearchRequested?.Invoke(); }

    // ---------------------------------------------------------------- ödeme
    [RelayCommand]
    private async Task PayAsync(string? method)
    {
        // A sale already in progress blocks a second Pay press.
        if (IsBusy) return; // ödeme/yazdırma bekliyor
        if (Items.Count == 0 || Session is null) return;
        // Kampanya kuralları ödeme anına göre yeniden yüklenir.
        await ReloadCampaignsAsync();
        var cfg = await _settings.GetAsync();
        bool fiscal = cfg.FiscalEnabled;

        // Sonucu belirsiz mali işlem varsa kullanıcıya sorulur.
        if (fiscal
            && (await _fiscal.ListAsync(openOnly: true)).Count > 0
            && !_dialogs.Confirm("Sonucu belirsiz mali işlem var", "Önceki bir yazarkasa işleminin sonucu belirsiz. O müşteriden ödeme alınmış olabilir. Bu satış FARKLI bir müşteriye aitse devam edin; aynı müşteriyse önce Ayarlar > Mali işlemler'den sorgulayın. Devam edilsin mi?"))
        { FocusSearchRequested?.Invoke(); return; }

        // The license check gets the cart start time, and the service's own reason is shown when
        // the sale is blocked.
        if (!_license.CanCompleteSale(_cartStartedUtc))
        {
            Notify(_license.SaleBlockedReason!, true);
            return;
        }
        // The payment sound plays before any permission check or dialog.
        Sound(method switch { "Card" => SoundEvent.PayCard, "Account" => SoundEvent.PayAccount, "Split" => SoundEvent.PaySplit, _ => SoundEvent.PayCash });
        IReadOnlyList<CheckoutPayment>? pays;
        if (method == "Account")
        {
            if (!Session.Can(Permission.AccountSale))
            {
                Notify("Cariye (veresiye) satış yetkiniz yok. Yetkili kullanıcı gerekli.", true);
                return;
            }
            if (fiscal)
            {
                Notify("Yazarkasa entegrasyonu açıkken veresiye satış yapılamaz: mali belge cihazdan nakit veya kart ödemeyle düzenlenir.", true);
                return;
            }
            // Müşteri seçilmediyse seçim açılır; seçilen hesap yeniden okunarak doğrulanır.
            if (Customer is null) PickCustomer();
            if (Customer is not { } sc)
            { Notify("Veresiye satış için müşteri seçin.", true); return; }
            // The account is read again from the service, so the credit dialog sees its current
            // balance and limit.
            var a = (await _accounts.ListAsync(null, true, false, false)).FirstOrDefault(x => x.Id == sc.Id);
            if (a is null) { Customer = null; Notify("Müşteri bulunamadı.", true); return; }
            Customer = a;
            var creditAnswer = _dialogs.AskCreditSale(a, Total);
            if (creditAnswer is null) { FocusSearchRequested?.Invoke(); return; }
            // A zero total sends no payment lines.
            pays = Total == 0 ? Array.Empty<CheckoutPayment>() : CreditPayments(Total, creditAnswer.DownPayment, creditAnswer.DownMethod);
        }
        else
        {
            // Card here means an externally handled card payment; the payment dialog also receives
            // whether fiscal mode is on.
            pays = Total == 0 ? Array.Empty<CheckoutPayment>() : await _dialogs.PayAsync(Total, method == "Card" ? PaymentMethod.CardExternalManual : PaymentMethod.Cash, fiscal);
        }
        // A null payment list means the dialog was cancelled.
        if (pays is null) { FocusSearchRequested?.Invoke(); return; }
        await CompleteSaleAsync(pays, cfg);
    }

    /// <summary>Veresiye satışın ödeme kalemleri: varsa peşinat (nakit veya kart), kalanı cariye.</summary>
    public static IReadOnlyList<CheckoutPayment> CreditPayments(decimal total, decimal down, PaymentMethod downMethod)
    {
        // The down payment is limited to between 0 and the total. Example: total 100 with 30 cash
        // down gives Cash 30 and Account 70; a down payment of 150 gives Cash 100 only; a negative
        // one gives Account 100 only.
        down = Money.Round(Math.Clamp(down, 0, total));
        var rest = Money.Round(total - down);
        var list = new List<CheckoutPayment>();
        if (down > 0)
            list.Add(downMethod == PaymentMethod.Cash
                ? new CheckoutPayment(PaymentMethod.Cash, down, down, null)
                : new CheckoutPayment(PaymentMethod.CardExternalManual, down, 0, null));
        if (rest > 0) list.Add(new CheckoutPayment(PaymentMethod.Account, rest, 0, null));
        return list;
    }

    /// <summary>
    /// Ödemesi alınmış sepeti satışa çevirir: yazarkasa entegrasyonu açıksa cihaz üzerinden
    /// (entegre akış), değilse standart akışla. Stok yetersizse yetkili onayı istenir ve aynı istek
    /// onayla yeniden gönderilir. Başarıda sepet boşalır, nakit ödemede çekmece açılır ve fiş
    /// kuyruğu işlenir. Dönüş: kaydedilen satış; vazgeçilir veya hata olursa null (sepet korunur).
    /// </summary>
    public async Task<CheckoutResult?> CompleteSaleAsync(IReadOnlyList<CheckoutPayment> pays, PosSettings? cfg = null)
    {
        // Nothing happens without lines or a session; by is the staff user who completes the sale.
        if (Items.Count == 0 || Session is not { } by) return null;
        cfg ??= await _settings.GetAsync();
        // The request id belongs to this cart as it stands (Recalc renews it on every change, the
        // campaign reload of each Pay press included), so only a resend of this same request, as
        // after a stock approval, is recorded once.
        var req = new CheckoutRequest(_requestId, by.Id,
            Items.Select(i => new CheckoutLine(i.ProductId, i.Name, i.Quantity, i.UnitPrice, i.VatRate, i.ManualDiscount, i.DiscountReason,
                i.LabelTotal, i.TrackSerial ? i.Serials.Select(s => s.Id).ToList() : null, i.Weighing)).ToList(),
            pays, _cartStartedUtc, EffectiveCartDiscount, CartDiscountReason, Customer?.Id, _cartCreatedBy, _heldCartId);
        // IsBusy stays true until finally, which blocks PayAsync while the sale or the approval is
        // in progress.
        IsBusy = true;
        try
        {
            CheckoutResult r;
            // The loop repeats only for a stock-approval exception. Any other PosException reaches
            // the outer catch, which keeps the cart.
            while (true)
            {
                try
                {
                    r = cfg.FiscalEnabled ? await _fiscal.CompleteAsync(req) : await _checkout.CompleteAsync(req);
                    break;
                }
                catch (PosException ex) when (ex.Message.Contains(StockPolicies.ApprovalMarker))
                {
                    var token = await AskStockApprovalAsync(req.ClientRequestId, ex.Message);
                    if (token is null) { Notify("Stok onayı verilmedi; satış tamamlanmadı.", true); return null; }
                    // The resend keeps the same request id and adds the approval token.
                    req = req with { StockApproval = token };
                }
            }
            // Clearing the cart also makes a new request id through Recalc.
            Items.Clear();
            Customer = null;
            // The receipt number is padded to six digits, so 42 shows as 000042. Change is shown
            // only when it is positive.
            var done = $"Satış tamamlandı · Fiş #{r.ReceiptSeq:D6}" + (r.Change > 0 ? " · Para üstü " + Fmt.M(r.Change) : "");
            Notify(done);
            Sound(SoundEvent.PaymentDone);
            // Nakit ödemede çekmece açılır; ayarda kapalıysa servis açmaz. Açılması gerekirken
            // açılamadıysa uyarı ekranda kalır.
            if (pays.Any(p => p.Method == PaymentMethod.Cash))
            {
                // The sale is saved by now: a drawer or drawer-log failure only warns.
                try
                {
                    var d = await _drawer.OpenAsync($"Nakit satış #{r.ReceiptSeq:D6}", by, manual: false);
                    // The warning appears only when the settings ask for the drawer to open on
                    // cash.
                    if (!d.Opened && cfg.OpenDrawerOnCash) Notify(done + " · Çekmece açılamadı: " + d.Message, true);
                }
                catch (PosException ex) { Notify(done + " · Çekmece açılamadı: " + ex.Message, true); }
            }
            // The print queue runs on the thread pool without being awaited, so the sale returns
            // at once.
            _ = Task.Run(ProcessPrintQueueAsync);
            return r;
        }
        catch (PosException ex)
        {
            // On failure the cart, customer and request id stay as they were, so the sale can be
            // tried again.
            Notify(ex.Message, true);
            Sound(SoundEvent.PaymentFailed);
            return null;
        }
        finally
        {
            IsBusy = false;
            FocusSearchRequested?.Invoke();
        }
    }

    /// <summary>
    /// Yetkili onayı: onaylayan ve PIN/şifresi sorulur, servis tek-kullanımlık onay belirteci verir.
    /// Hatalı girişte aynı pencere hata metniyle yeniden açılır. Vazgeçilirse null.
    /// </summary>
    private async Task<Guid?> AskStockApprovalAsync(Guid requestId, string reason)
    {
        string? error = null;
        while (true)
        {
            // A previous failure's text is shown in the reopened dialog. A cancel returns null and
            // ends the loop.
            var a = _dialogs.AskStockApproval(reason, error);
            if (a is null) return null;
            // Approval always goes through the standard checkout service, even when the sale uses
            // the fiscal service.
            try { return await _checkout.ApproveStockAsync(requestId, a.Value.user, a.Value.secret); }
            catch (PosException ex) { error = ex.Message; }
        }
    }

    private async Task ProcessPrintQueueAsync()
    {
        await _print.ProcessPendingAsync();
        // This method runs on the thread pool, so the event is raised on the UI dispatcher for the
        // screen handlers.
        System.Windows.Application.Current.Dispatcher.Invoke(() => SaleCompleted?.Invoke());
    }
}
