/*
 * Backs a product list with search, filters, sorting and paging, next to a single product edit
 * card. Filter changes and the paging and sort commands call ReloadAsync, which queries
 * ICatalogService with the current filters, sort and page offset, then refills Rows and the
 * summary and paging text. Selecting a row loads that product into the card through FillAsync.
 * Edits to form fields set IsDirty, so switching rows or starting a new card asks for confirmation
 * first. The _loading, _filling, _reverting and _convertGuard flags mute the change handlers while
 * the code writes properties itself. SaveAsync sends the card as a Product and then refills both
 * the card and the list from the service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;
namespace CalleLix.Desktop.ViewModels;

public sealed partial class ProductsViewModel : ObservableObject
{
    /// <summary>
    /// Rows requested per query. It is also the step for Prev and Next and the total above which
    /// paging controls appear.
    /// </summary>
    public const int PageSize = 200;

    private readonly ICatalogService _catalog;

    private readonly IDialogs _dialogs;

    private readonly ICategoryService _categories;

    /// <summary>
    /// Backing list for Rows. ReloadAsync clears and refills it on every completed query.
    /// </summary>
    private readonly ObservableCollection<ProductRow> _rows = new ObservableCollection<ProductRow>();

    /// <summary>
    /// Full category list as returned by GetCategoriesAsync(true), exposed as Categories, including
    /// entries that are not active.
    /// </summary>
    private readonly ObservableCollection<Category> _categoriesOptions = new ObservableCollection<Category>();

    /// <summary>
    /// Filter choices for the list. The first entry is Guid.Empty for all categories, followed only
    /// by active categories from LoadAsync, plus any category added through AddCategoryAsync.
    /// </summary>
    private readonly ObservableCollection<Choice<Guid>> _categoryOptions = new ObservableCollection<Choice<Guid>>();

    /// <summary>
    /// Guid.Empty means no category filter, and ReloadAsync then sends null in the query.
    /// </summary>
    [ObservableProperty]
    private Guid categoryFilter;

    [ObservableProperty]
    private ProductStockFilter stockFilter;

    [ObservableProperty]
    private ProductStateFilter stateFilter;

    [ObservableProperty]
    private ProductRow? selected;

    [ObservableProperty]
    private bool hasPages;

    [ObservableProperty]
    private bool canPrev;

    [ObservableProperty]
    private bool canNext;

    [ObservableProperty]
    private bool isEmpty;

    [ObservableProperty]
    private bool statusError;

    /// <summary>
    /// Offset of the first row on the current page. Prev and Next move it in PageSize steps, and a
    /// reload without keepPage resets it to 0.
    /// </summary>
    private int _skip;

    /// <summary>
    /// Total match count from the last completed query. Next uses it to decide whether another page
    /// exists.
    /// </summary>
    private int _total;

    /// <summary>
    /// Incremented by each ReloadAsync. A query that returns after a newer one has started is
    /// dropped, so only the latest request fills Rows.
    /// </summary>
    private int _version;

    /// <summary>
    /// While true, the filter change handlers skip reloading and OnSelectedChanged ignores
    /// selection changes. This keeps programmatic writes from starting reloads or card loads.
    /// </summary>
    private bool _loading;

    private ProductSort _sort;

    private bool _desc;

    /// <summary>
    /// While true, form property changes do not set IsDirty, and the NoStockTracking handler skips
    /// its conversion logic.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Set while the previous selection is restored after the user declines to leave a dirty card,
    /// so OnSelectedChanged does not prompt again.
    /// </summary>
    private bool _reverting;

    /// <summary>
    /// Set while the NoStockTracking handler resets the flag to false, so the nested change
    /// notification returns early instead of recursing.
    /// </summary>
    private bool _convertGuard;

    [ObservableProperty]
    private bool isDirty;

    /// <summary>
    /// Its Id is passed to save, convert and activate calls. AddCategoryAsync does nothing while it
    /// is null.
    /// </summary>
    public SessionUser? Session { get; set; }

    /// <summary>
    /// Names of card fields whose change marks the card dirty. IsActive and VariantGroupId are not
    /// listed, so changing them alone leaves IsDirty unchanged.
    /// </summary>
    private static readonly HashSet<string> FormProps = new HashSet<string>
    {
        "Name", "Barcode", "StockCode", "Brand", "Model", "Variant", "Size", "Color", "Description", "Plu",
        "CategoryId", "PurchasePrice", "SalePrice", "VatRate", "Unit", "Stock", "CriticalStock", "ImagePath", "IsFavorite", "ShowInQuickSale",
        "TrackSerial", "NoStockTracking", "TrackWarranty", "WarrantyMonths"
    };

    public static Option<UnitType>[] Units { get; } = new Option<UnitType>[4]
    {
        new Option<UnitType>(UnitType.Piece, "Adet"),
        new Option<UnitType>(UnitType.Kilogram, "Kilogram"),
        new Option<UnitType>(UnitType.Gram, "Gram"),
        new Option<UnitType>(UnitType.Litre, "Litre")
    };

    public static decimal[] VatRates { get; } = new decimal[4]
    {
        0m,
        1m,
        10m,
        20m
    };

    /// <summary>
    /// Values are months. FillAsync uses 24 when a stored product has no positive value, and New
    /// starts new cards at 24.
    /// </summary>
    public static Option<int>[] WarrantyOptions { get; } = new Option<int>[5]
    {
        new Option<int>(6, "6 ay"),
        new Option<int>(12, "12 ay (1 yıl)"),
        new Option<int>(24, "24 ay (2 yıl)"),
        new Option<int>(36, "36 ay (3 yıl)"),
        new Option<int>(60, "60 ay (5 yıl)")
    };

    public bool SerialLicensed { get; set; } = true;


    public bool WarrantyLicensed { get; set; } = true;


    /// <summary>
    /// True when any filter differs from its default: empty search, all categories, all stock
    /// states, or active products only.
    /// </summary>
    public bool HasFilters => Search.Length > 0 || CategoryFilter != Guid.Empty || StockFilter != ProductStockFilter.All || StateFilter != ProductStateFilter.Active;

    /// <summary>
    /// True only for a stored product that belongs to a variant group.
    /// </summary>
    public bool HasVariants => VariantGroupId.HasValue && IsExisting;

    public bool IsNew => _isNew;

    public bool IsExisting => !_isNew;

    /// <summary>
    /// Null for an unsaved card, whose _id was generated locally and is not yet known to the
    /// catalog.
    /// </summary>
    public Guid? CurrentId => !_isNew ? _id : null;

    public string StockLabel
    {
        // The checks run in order, so an untracked product shows the untracked label even if it is
        // also new.
        get
        {
            if (NoStockTracking)
            {
                return "Stok (tutulmaz)";
            }
            if (TrackSerial)
            {
                return "Stok (seri ile girilir)";
            }
            if (!_isNew)
            {
                return "Mevcut stok";
            }
            return "Açılış stoku";
        }
    }

    public string StockTip
    {
        get
        {
            if (NoStockTracking)
            {
                return "Stoksuz satış: bu ürün için stok tutulmaz, stok sıfır olsa da sınırsız satılır.";
            }
            if (TrackSerial)
            {
                return "Seri takipli üründe stok, Seri / Garanti ekranından seri numarası girilerek artar.";
            }
            if (!_isNew)
            {
                return "Stok, Stok ekranındaki hareketlerle değişir.";
            }
            return "Ürün ilk kez kaydedilirken girilen stok.";
        }
    }

    /// <summary>
    /// Opening stock can be typed only on a new card that tracks neither serials nor is untracked.
    /// </summary>
    public bool StockEditable => _isNew && !TrackSerial && !NoStockTracking;

    public string FormTitle
    {
        get
        {
            if (!_isNew)
            {
                return "Ürünü düzenle";
            }
            return "Yeni ürün";
        }
    }

    public string ToggleActiveText
    {
        get
        {
            if (!IsActive)
            {
                return "Aktifleştir";
            }
            return "Pasife al";
        }
    }

    public ObservableCollection<ProductRow> Rows => _rows;

    public ObservableCollection<Category> Categories => _categoriesOptions;

    public ObservableCollection<Choice<Guid>> CategoryOptions => _categoryOptions;

    public IReadOnlyList<Choice<ProductStockFilter>> StockOptions { get; } =
    [
        new Choice<ProductStockFilter>(ProductStockFilter.All, "Tüm stok durumları"),
        new Choice<ProductStockFilter>(ProductStockFilter.Low, "Kritik stokta"),
        new Choice<ProductStockFilter>(ProductStockFilter.Out, "Tükenen"),
        new Choice<ProductStockFilter>(ProductStockFilter.InStock, "Stokta olan")
    ];


    public IReadOnlyList<Choice<ProductStateFilter>> StateOptions { get; } =
    [
        new Choice<ProductStateFilter>(ProductStateFilter.Active, "Aktif ürünler"),
        new Choice<ProductStateFilter>(ProductStateFilter.Passive, "Pasif ürünler"),
        new Choice<ProductStateFilter>(ProductStateFilter.All, "Aktif ve pasif")
    ];


    [ObservableProperty]
    private string search = "";

    [ObservableProperty]
    private string summary = "";

    [ObservableProperty]
    private string pageText = "";

    [ObservableProperty]
    private string emptyTitle = "";

    [ObservableProperty]
    private string emptyHint = "";

    [ObservableProperty]
    private string status = "";

    /// <summary>
    /// Generated at construction and by New, and replaced with the stored id by FillAsync.
    /// PickImage also uses it to name the copied image file.
    /// </summary>
    private Guid _id = Guid.NewGuid();

    /// <summary>
    /// True until FillAsync loads a stored product, and set true again by New.
    /// </summary>
    private bool _isNew = true;

    [ObservableProperty]
    private string name = "";

    [ObservableProperty]
    private string barcode = "";

    [ObservableProperty]
    private string stockCode = "";

    [ObservableProperty]
    private string brand = "";

    [ObservableProperty]
    private string model = "";

    [ObservableProperty]
    private string variant = "";

    [ObservableProperty]
    private string size = "";

    [ObservableProperty]
    private string sizeLabel = "Beden / ölçü";

    [ObservableProperty]
    private bool showLabelFields;

    [ObservableProperty]
    private Guid? variantGroupId;

    [ObservableProperty]
    private string color = "";

    [ObservableProperty]
    private string description = "";

    [ObservableProperty]
    private string plu = "";

    [ObservableProperty]
    private Guid? categoryId;

    /// <summary>
    /// Prices and stock are kept as text for editing. SaveAsync parses them with Fmt.TryDec, and
    /// FillAsync formats them with Fmt.Tr.
    /// </summary>
    [ObservableProperty]
    private string purchasePrice = "0";

    [ObservableProperty]
    private string salePrice = "0";

    [ObservableProperty]
    private decimal vatRate = 10m;

    [ObservableProperty]
    private UnitType unit = UnitType.Piece;

    [ObservableProperty]
    private string stock = "0";

    [ObservableProperty]
    private string criticalStock = "0";

    [ObservableProperty]
    private string? imagePath;

    [ObservableProperty]
    private bool isActive = true;

    [ObservableProperty]
    private bool isFavorite;

    [ObservableProperty]
    private bool showInQuickSale = true;

    [ObservableProperty]
    private bool trackSerial;

    [ObservableProperty]
    private bool noStockTracking;

    [ObservableProperty]
    private bool trackWarranty;

    [ObservableProperty]
    private int warrantyMonths = 24;

    /// <summary>
    /// Reloaded through ImageLoader on every read. OnImagePathChanged raises change notifications
    /// for it.
    /// </summary>
    public ImageSource? Preview => ImageLoader.Load(ImagePath);

    public bool HasImage => !string.IsNullOrEmpty(ImagePath);

    public ProductsViewModel(ICatalogService c, IDialogs d, ICategoryService categories)
    {
        _catalog = c;
        _dialogs = d;
        _categories = categories;
    }

    /// <summary>
    /// Every property notification passes through here, including the generated ones. IsDirty is
    /// not in FormProps, so setting it here does not re-enter the dirty check.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (!_filling && e.PropertyName != null && FormProps.Contains(e.PropertyName))
        {
            IsDirty = true;
        }
    }

    /// <summary>
    /// Runs deferred from OnNoStockTrackingChanged with the stock amount read at that time. It
    /// refuses serial-tracked products, then asks for confirmation with a cost estimate and
    /// requires a reason. Only after that does it ask the service to convert, then refreshes the
    /// card and the list.
    /// </summary>
    private async Task ConvertWithApprovalAsync(decimal current)
    {
        if (TrackSerial)
        {
            Say("Seri takipli ürün stoksuz yapılamaz. Önce seri takibini kapatın.", err: true);
            return;
        }
        // Approximate cost value of the stock being cleared. For example, 12 units at a purchase
        // price of 7.50 gives 90.00. An unparseable purchase price gives 0.
        decimal value = (Fmt.TryDec(PurchasePrice, out var cost) ? (current * cost) : 0m);
        if (!_dialogs.Confirm("Stoğu sıfırla ve stoksuz yap?", $"“{Name}” ürününde {current.ToString("0.###", Fmt.Tr)} adet stok kaydı var (maliyet değeri yaklaşık {value.ToString("N2", Fmt.Tr)} ₺).\n\nStoksuz satışa geçmek bu stok kaydını SIFIRLAR. Bir stok düzeltme hareketi yazılır; eski hareketler silinmez veya değişmez. Yalnızca yetkili kullanıcı yapabilir ve gerekçe istenir.\n\nDevam edilsin mi?"))
        {
            return;
        }
        string reason = _dialogs.Prompt("Gerekçe (zorunlu)", "Stok neden sıfırlanıyor? (ör. hizmet kalemi, stok artık tutulmayacak)", "");
        // Cancelling or leaving the reason blank aborts. NoStockTracking stays false, because the
        // change handler already reset it.
        if (string.IsNullOrWhiteSpace(reason))
        {
            Say("Gerekçe girilmediği için stok değiştirilmedi.", err: true);
            return;
        }
        try
        {
            await _catalog.ConvertToUntrackedAsync(_id, reason, true, Session?.Id);
            // FillAsync writes the stored flags under _filling, so the refreshed NoStockTracking
            // value does not start another conversion.
            await FillAsync(_id);
            await ReloadAsync(keepPage: true);
            Say($"“{Name}” stoksuz satışa alındı; {current.ToString("0.###", Fmt.Tr)} adetlik stok düzeltme hareketiyle sıfırlandı.");
        }
        catch (PosException ex)
        {
            Say(ex.Message, err: true);
        }
    }

    /// <summary>
    /// Sets the single status line. Because err defaults to false, Say("") also clears any error
    /// styling.
    /// </summary>
    private void Say(string s, bool err = false)
    {
        Status = s;
        StatusError = err;
    }

    public async Task LoadAsync()
    {
        // Category lists are rebuilt under _loading, so resetting CategoryFilter below does not
        // trigger its own reload. One reload runs after the finally block.
        _loading = true;
        try
        {
            var cats = await _catalog.GetCategoriesAsync(true);
            Categories.Clear();
            foreach (Category c in cats)
            {
                Categories.Add(c);
            }
            Guid keep = CategoryFilter;
            CategoryOptions.Clear();
            CategoryOptions.Add(new Choice<Guid>(Guid.Empty, "Tüm kategoriler"));
            foreach (Category item in cats.Where((Category c) => c.IsActive))
            {
                CategoryOptions.Add(new Choice<Guid>(item.Id, item.Name));
            }
            // Keeps the chosen filter only if that category is still offered. A category that is
            // gone or inactive falls back to all categories.
            CategoryFilter = (CategoryOptions.Any((Choice<Guid> o) => o.Value == keep) ? keep : Guid.Empty);
        }
        finally
        {
            _loading = false;
        }
        await ReloadAsync(keepPage: true);
    }

    public async Task ReloadAsync(bool keepPage = false)
    {
        // The version is captured before the await, so a response can be compared with whatever
        // reload started last.
        int v = ++_version;
        if (!keepPage)
        {
            _skip = 0;
        }
        // Search is trimmed only to test for emptiness. Non-blank text is sent exactly as typed.
        ProductPage page = await _catalog.SearchProductsAsync(new ProductQuery((Search.Trim().Length == 0) ? null : Search, CategoryFilter == Guid.Empty ? null : CategoryFilter, StockFilter, StateFilter, _sort, _desc, _skip, PageSize));
        if (v != _version)
        {
            return;
        }
        // The current offset can point past the results, for example on page 201–400 after a
        // filter cuts the total to 150. In that case the list restarts from the first page with a
        // fresh reload.
        if (page.Rows.Count == 0 && _skip > 0)
        {
            _skip = 0;
            ReloadAsync();
            return;
        }
        _total = page.Total;
        // Marks the list as loading while it is cleared and refilled. Selection changes from that,
        // and the Selected assignment below, therefore do not load a product into the card.
        _loading = true;
        try
        {
            Rows.Clear();
            foreach (ProductRow row in page.Rows)
            {
                Rows.Add(row);
            }
            // Reselects the row of the product currently in the card if it is on this page. A new
            // card leaves no row selected.
            Selected = (IsNew ? null : Rows.FirstOrDefault((ProductRow r) => r.Id == _id));
        }
        finally
        {
            _loading = false;
        }
        Summary = $"{page.Total:N0} ürün" + ((page.LowCount > 0) ? $" · {page.LowCount} kritik stokta" : "");
        // For example, with a total of 450, an offset of 200 and 200 rows returned: CanPrev is
        // true, CanNext is true because 400 < 450, and PageText reads 201–400 / 450.
        HasPages = page.Total > PageSize;
        CanPrev = _skip > 0;
        CanNext = _skip + PageSize < page.Total;
        PageText = (HasPages ? $"{_skip + 1:N0}–{_skip + page.Rows.Count:N0} / {page.Total:N0}" : "");
        IsEmpty = page.Rows.Count == 0;
        if (IsEmpty)
        {
            // The empty message tells apart results hidden by filters from a catalog with no
            // products.
            EmptyTitle = (HasFilters ? "Bu aramaya uyan ürün yok" : "Henüz ürün eklenmemiş");
            EmptyHint = (HasFilters ? "Arama metnini kısaltın veya süzgeçleri temizleyin." : "Sağdaki karttan ilk ürününüzü ekleyin: ad ve satış fiyatı yeterli.");
        }
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Resets all four filters under _loading so their handlers do not each start a reload.
        // HasFilters is then raised once and a single reload starts from the first page.
        _loading = true;
        Search = "";
        CategoryFilter = Guid.Empty;
        StockFilter = ProductStockFilter.All;
        StateFilter = ProductStateFilter.Active;
        _loading = false;
        OnPropertyChanged("HasFilters");
        ReloadAsync();
    }

    [RelayCommand]
    private void Sort(string arg)
    {
        // The argument is "Column" or "Column:desc". For example, "Stock:desc" sorts by stock
        // descending, "SalePrice" sorts by price ascending, and any other column sorts by name.
        string[] parts = arg.Split(':');
        _sort = parts[0] switch
        {
            "SalePrice" => ProductSort.Price,
            "Stock" => ProductSort.Stock,
            _ => ProductSort.Name,
        };
        _desc = parts.Length > 1 && parts[1] == "desc";
        // Reloads without keepPage, so a new sort order starts from the first page.
        ReloadAsync();
    }

    [RelayCommand]
    private void Prev()
    {
        if (_skip != 0)
        {
            // Steps back one page, clamped at 0.
            _skip = Math.Max(0, _skip - PageSize);
            ReloadAsync(keepPage: true);
        }
    }

    [RelayCommand]
    private void Next()
    {
        // Advances only while rows remain beyond the current page, according to the last known
        // total.
        if (_skip + PageSize < _total)
        {
            _skip += PageSize;
            ReloadAsync(keepPage: true);
        }
    }

    private void RaiseFormState()
    {
        // These properties depend on _isNew, which is a plain field and raises no notifications on
        // its own.
        string[] obj = new string[6] { "IsNew", "IsExisting", "StockLabel", "StockTip", "StockEditable", "FormTitle" };
        foreach (string p in obj)
        {
            OnPropertyChanged(p);
        }
    }

    /// <summary>
    /// Loads a stored product into the card. A null result leaves the card unchanged. All writes
    /// happen under _filling, so they neither mark the card dirty nor start a stock conversion.
    /// </summary>
    private async Task FillAsync(Guid id)
    {
        Product p = await _catalog.GetProductAsync(id);
        if (p != null)
        {
            _filling = true;
            try
            {
                _id = p.Id;
                // _isNew is cleared before the fields are set, so the TrackSerial handler does not
                // zero the loaded stock.
                _isNew = false;
                Name = p.Name;
                Barcode = p.Barcode ?? "";
                StockCode = p.StockCode ?? "";
                int? plu = p.Plu;
                Plu = plu?.ToString() ?? "";
                CategoryId = p.CategoryId;
                Brand = p.Brand ?? "";
                Model = p.Model ?? "";
                Variant = p.Variant ?? "";
                Size = p.Size ?? "";
                Color = p.Color ?? "";
                Description = p.Description ?? "";
                PurchasePrice = p.PurchasePrice.ToString("0.00", Fmt.Tr);
                SalePrice = p.SalePrice.ToString("0.00", Fmt.Tr);
                VatRate = p.VatRate;
                Unit = p.Unit;
                Stock = p.Stock.ToString("0.###", Fmt.Tr);
                CriticalStock = p.CriticalStock.ToString("0.###", Fmt.Tr);
                ImagePath = p.ImagePath;
                IsActive = p.IsActive;
                IsFavorite = p.IsFavorite;
                ShowInQuickSale = p.ShowInQuickSale;
                TrackSerial = p.TrackSerial;
                NoStockTracking = p.NoStockTracking;
                TrackWarranty = p.TrackWarranty;
                // A stored warranty of 0 or less shows as the 24-month default.
                WarrantyMonths = ((p.WarrantyMonths > 0) ? p.WarrantyMonths : 24);
                VariantGroupId = p.VariantGroupId;
            }
            finally
            {
                _filling = false;
            }
            IsDirty = false;
            RaiseFormState();
            Say("");
        }
    }

    [RelayCommand]
    private void New()
    {
        if (IsDirty && !_dialogs.Confirm("Kaydedilmemiş değişiklik var", "Karttaki değişiklikler kaydedilmedi. Vazgeçip yeni ürün kartı açılsın mı?"))
        {
            return;
        }
        _filling = true;
        try
        {
            _id = Guid.NewGuid();
            _isNew = true;
            VariantGroupId = null;
            // The selection is cleared under _loading so OnSelectedChanged does not load a
            // product.
            _loading = true;
            Selected = null;
            _loading = false;
            Name = "";
            Barcode = "";
            StockCode = "";
            Brand = "";
            Model = "";
            Variant = "";
            Size = "";
            Color = "";
            Description = "";
            Plu = "";
            CategoryId = null;
            PurchasePrice = "0";
            SalePrice = "0";
            VatRate = 10m;
            Unit = UnitType.Piece;
            Stock = "0";
            CriticalStock = "0";
            ImagePath = null;
            IsActive = true;
            IsFavorite = false;
            ShowInQuickSale = true;
            TrackSerial = false;
            NoStockTracking = false;
            TrackWarranty = false;
            WarrantyMonths = 24;
        }
        finally
        {
            _filling = false;
        }
        IsDirty = false;
        RaiseFormState();
        Say("");
    }

    [RelayCommand]
    private void PickImage()
    {
        string path = _dialogs.PickImage();
        if (path == null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(AppPaths.ImagesDir);
            string dest = Path.Combine(AppPaths.ImagesDir, $"{_id:N}{Path.GetExtension(path).ToLowerInvariant()}");
            File.Copy(path, dest, overwrite: true);
            ImagePath = dest;
        }
        catch (Exception ex)
        {
            Say("Görsel kopyalanamadı: " + ex.Message, err: true);
        }
    }

    [RelayCommand]
    private void ClearImage()
    {
        ImagePath = null;
    }

    [RelayCommand]
    private async Task AddCategoryAsync()
    {
        SessionUser? session = Session;
        if (session == null)
        {
            return;
        }
        string name = _dialogs.Prompt("Yeni kategori", "Kategori adı:", "");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        Guid id;
        try
        {
            id = await _categories.SaveAsync(null, name, session);
            List<Category> cats = await _catalog.GetCategoriesAsync(true);
            // Form property changes raised while the category list is cleared and refilled do not
            // mark the card dirty.
            _filling = true;
            try
            {
                Categories.Clear();
                foreach (Category c in cats)
                {
                    Categories.Add(c);
                }
            }
            finally
            {
                _filling = false;
            }
            if (!CategoryOptions.Any((Choice<Guid> o) => o.Value == id))
            {
                CategoryOptions.Add(new Choice<Guid>(id, name.Trim()));
            }
            CategoryId = id;
            Say("“" + name.Trim() + "” kategorisi eklendi ve seçildi.");
        }
        catch (PosException ex)
        {
            Say(ex.Message, err: true);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            Say("Ürün adı gerekli.", err: true);
            return;
        }
        if (!Fmt.TryDec(SalePrice, out var sale) || !Fmt.TryDec(PurchasePrice, out var purchase) || !Fmt.TryDec(Stock, out var stock) || !Fmt.TryDec(CriticalStock, out var critical))
        {
            Say("Fiyat ve stok alanlarında geçersiz sayı var.", err: true);
            return;
        }
        // True when the list row shows an existing product as untracked. After saving, this adds a
        // note if the stored product tracks stock again.
        bool reactivating = !_isNew && (Selected?.NoStockTracking ?? false);
        try
        {
            // Stock is sent only for new products, and existing ones always send 0 here. Plu is
            // kept only when it is a positive integer, a blank stock code becomes null, and
            // warranty months are 0 when warranty tracking is off.
            Product p = await _catalog.SaveProductAsync(new Product
            {
                Id = _id,
                Name = Name.Trim(),
                Barcode = Barcode,
                StockCode = (string.IsNullOrWhiteSpace(StockCode) ? null : StockCode.Trim()),
                Plu = ((int.TryParse(Plu, out var plu) && plu > 0) ? plu : null),
                CategoryId = CategoryId,
                PurchasePrice = purchase,
                SalePrice = sale,
                VatRate = VatRate,
                Unit = Unit,
                Stock = (_isNew ? stock : 0m),
                CriticalStock = critical,
                ImagePath = ImagePath,
                IsActive = IsActive,
                IsFavorite = IsFavorite,
                ShowInQuickSale = ShowInQuickSale,
                Brand = Brand,
                Model = Model,
                Variant = Variant,
                Size = Size,
                Color = Color,
                Description = Description,
                TrackSerial = TrackSerial,
                NoStockTracking = NoStockTracking,
                TrackWarranty = TrackWarranty,
                WarrantyMonths = (TrackWarranty ? WarrantyMonths : 0)
            }, Session?.Id);
            // The card is refilled from the product the service returned, then the list is
            // reloaded on the same page.
            IsDirty = false;
            await FillAsync(p.Id);
            await ReloadAsync(keepPage: true);
            // Adds a hint for a serial-tracked product saved with zero stock, and a note when
            // stock tracking restarts on a formerly untracked product.
            Say(string.Concat("“", p.Name, "” kaydedildi.", (p.TrackSerial && p.Stock == 0m) ? " Stok girişi için Seri / Garanti ekranında seri numaralarını girin." : "", (reactivating && !p.NoStockTracking) ? " Stok takibi yeniden başladı: stok 0'dan başlar; mevcut adedi Stok ekranından giriş/sayımla girin." : ""));
        }
        catch (PosException ex)
        {
            Say(ex.Message, err: true);
        }
    }

    [RelayCommand]
    private async Task ToggleActiveAsync()
    {
        if (!_isNew)
        {
            if (IsActive && !_dialogs.Confirm("Ürün pasife alınsın mı?", "“" + Name + "” satış ekranında ve aramada görünmez olur. Geçmiş satışlar ve stok kayıtları korunur; ürünü istediğiniz zaman yeniden aktifleştirebilirsiniz."))
            {
                return;
            }
            try
            {
                await _catalog.SetActiveAsync(_id, !IsActive, Session?.Id);
                _filling = true;
                IsActive = !IsActive;
                _filling = false;
                await ReloadAsync(keepPage: true);
                Say(IsActive ? "Ürün aktifleştirildi." : "Ürün pasife alındı. Listede görmek için durum süzgecinden “Pasif ürünler”i seçin.");
            }
            catch (PosException ex)
            {
                Say(ex.Message, err: true);
            }
        }
    }

    /// <summary>
    /// Each filter handler raises HasFilters and, unless muted by _loading, reloads from the first
    /// page.
    /// </summary>
    partial void OnSearchChanged(string value)
    {
        base.OnPropertyChanged("HasFilters");
        if (!_loading)
        {
            ReloadAsync();
        }
    }

    partial void OnCategoryFilterChanged(Guid value)
    {
        base.OnPropertyChanged("HasFilters");
        if (!_loading)
        {
            ReloadAsync();
        }
    }

    partial void OnStockFilterChanged(ProductStockFilter value)
    {
        base.OnPropertyChanged("HasFilters");
        if (!_loading)
        {
            ReloadAsync();
        }
    }

    partial void OnStateFilterChanged(ProductStateFilter value)
    {
        base.OnPropertyChanged("HasFilters");
        if (!_loading)
        {
            ReloadAsync();
        }
    }

    partial void OnSelectedChanged(ProductRow? oldValue, ProductRow? newValue)
    {
        // Ignores changes made during a revert or a load, a cleared selection, and reselecting the
        // product already shown in a clean card.
        if (_reverting || _loading || newValue == null || (newValue.Id == _id && !_isNew && !IsDirty))
        {
            return;
        }
        if (IsDirty)
        {
            if (oldValue?.Id != newValue.Id)
            {
                // The confirmation is queued through the dispatcher rather than shown inside the
                // change notification. Declining restores the previous row under _reverting.
                System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)delegate
                {
                    if (_dialogs.Confirm("Kaydedilmemiş değişiklik var", "“" + ((Name.Length > 0) ? Name : "Yeni ürün") + "” kartındaki değişiklikler kaydedilmedi. Vazgeçip seçtiğiniz ürüne geçilsin mi?"))
                    {
                        FillAsync(newValue.Id);
                    }
                    else
                    {
                        _reverting = true;
                        Selected = oldValue;
                        _reverting = false;
                    }
                });
                return;
            }
        }
        FillAsync(newValue.Id);
    }

    partial void OnVariantGroupIdChanged(Guid? value)
    {
        base.OnPropertyChanged("HasVariants");
    }

    partial void OnImagePathChanged(string? value)
    {
        base.OnPropertyChanged("Preview");
        base.OnPropertyChanged("HasImage");
    }

    partial void OnIsActiveChanged(bool value)
    {
        base.OnPropertyChanged("ToggleActiveText");
    }

    /// <summary>
    /// Turning serial tracking on zeroes the opening stock of a new card and turns off untracked
    /// stock, so the two modes never stay on together.
    /// </summary>
    partial void OnTrackSerialChanged(bool value)
    {
        string[] obj = new string[3] { "StockLabel", "StockTip", "StockEditable" };
        foreach (string p in obj)
        {
            OnPropertyChanged(p);
        }
        if (value && _isNew)
        {
            Stock = "0";
        }
        if (value && NoStockTracking)
        {
            NoStockTracking = false;
        }
    }

    /// <summary>
    /// Labels are refreshed first. Changes made under the guard or during FillAsync stop there.
    /// </summary>
    partial void OnNoStockTrackingChanged(bool value)
    {
        string[] obj = new string[3] { "StockLabel", "StockTip", "StockEditable" };
        foreach (string p in obj)
        {
            OnPropertyChanged(p);
        }
        if (_convertGuard || _filling)
        {
            return;
        }
        // For a stored product with nonzero stock, such as "5", the box is switched back off at
        // once. The conversion dialog is then queued and runs only if the same stored product is
        // still in the card.
        if (value && !_isNew && Fmt.TryDec(Stock, out var cur) && cur != 0m)
        {
            _convertGuard = true;
            try
            {
                NoStockTracking = false;
            }
            finally
            {
                _convertGuard = false;
            }
            Guid id = _id;
            System.Windows.Application.Current.Dispatcher.BeginInvoke((Action)delegate
            {
                if (_id == id && !_isNew)
                {
                    ConvertWithApprovalAsync(cur);
                }
            });
        }
        else if (value)
        {
            if (TrackSerial)
            {
                TrackSerial = false;
            }
            if (_isNew)
            {
                Stock = "0";
            }
            CriticalStock = "0";
        }
    }
}
