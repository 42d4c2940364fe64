/*
 * View model for the campaign screen, built on the MVVM toolkit's generated properties and
 * commands. LoadAsync fills the product and category pickers, then fetches campaigns from the
 * service into a cached list. Apply filters that cache by search text into Items. Picking an item
 * copies its row into the edit form, and New clears the form. SaveAsync parses the text fields,
 * validates them through CampaignEngine, saves, then reloads with the saved campaign kept
 * selected; ToggleAsync flips the active flag the same way.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Satışta otomatik uygulanan kampanyalar: yüzde indirim, adet başı indirim ve X al Y öde.
/// </summary>
public sealed partial class CampaignsViewModel(ICampaignService service, ICatalogService catalog, ICategoryService categories) : ObservableObject
{
    /// <summary>
    /// CanEdit reads this, and SaveAsync and ToggleAsync return silently while it is null, so it
    /// must be set before those commands do anything.
    /// </summary>
    public SessionUser? Session { get; set; }

    public ObservableCollection<CampaignListItem> Items { get; } = new();
    public ObservableCollection<Choice<Guid>> Products { get; } = new();
    public ObservableCollection<Choice<Guid>> Categories { get; } = new();
    public IReadOnlyList<Choice<CampaignKind>> Kinds { get; } =
    [
        new(CampaignKind.PercentOff, "Yüzde indirim (%)"),
        new(CampaignKind.AmountOffPerUnit, "Adet başı indirim (₺)"),
        new(CampaignKind.BuyXPayY, "X al Y öde"),
    ];

    /// <summary>
    /// X al Y öde'de yüzde/tutar kutusu yok; adetler ayrı alanlarda girilir.
    /// </summary>
    public bool IsBuyX => Kind == CampaignKind.BuyXPayY;
    /// <summary>
    /// Both flags are computed from Kind, so OnKindChanged raises them by hand.
    /// </summary>
    public bool HasValue => !IsBuyX;

    [ObservableProperty] private CampaignListItem? selected;
    [ObservableProperty] private string search = "";
    [ObservableProperty] private bool showInactive;
    [ObservableProperty] private bool isEmpty;
    [ObservableProperty] private string emptyTitle = "";

    // ---------------- Düzenleme formu ----------------

    [ObservableProperty] private Guid? editingId;
    [ObservableProperty] private string name = "";
    [ObservableProperty] private CampaignKind kind = CampaignKind.PercentOff;

    /// <summary>Ürüne ya da kategoriye verilmiş seçeneği; aynı anda ikisi olmaz.</summary>
    [ObservableProperty] private bool forCategory;
    [ObservableProperty] private Guid? productId;
    [ObservableProperty] private Guid? categoryId;
    [ObservableProperty] private string value = "";
    [ObservableProperty] private string buyQty = "3";
    [ObservableProperty] private string payQty = "2";
    [ObservableProperty] private DateTime startsOn = DateTime.Today;
    [ObservableProperty] private DateTime endsOn = DateTime.Today.AddDays(7);
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;

    /// <summary>
    /// The setter acts only on true; setting false is ignored, and ForCategory then stays as it
    /// was.
    /// </summary>
    public bool ForProduct { get => !ForCategory; set { if (value) ForCategory = false; } }

    /// <summary>
    /// Alan etiketi türe göre değişir: yüzde indiriminde indirim yüzdesi, diğer türlerde adet başına indirim tutarı.
    /// </summary>
    public string ValueLabel => Kind switch { CampaignKind.PercentOff => "İndirim yüzdesi (%)", _ => "Adet başına indirim (₺)" };
    public string FormTitle => EditingId == null ? "Yeni kampanya" : "Kampanyayı düzenle";
    public bool CanEdit => Session?.Can(Permission.ChangePrice) == true;
    public bool HasSelection => Selected is not null;
    /// <summary>
    /// With nothing selected the comparison sees null rather than false, so the text reads
    /// "Durdur".
    /// </summary>
    public string ToggleText => Selected?.Row.IsActive == false ? "Etkinleştir" : "Durdur";

    private void Say(string s, bool err = false) { Status = s; StatusError = err; }

    public async Task LoadAsync()
    {
        // Session raises no change notice, so the computed CanEdit is refreshed here on every
        // load.
        OnPropertyChanged(nameof(CanEdit));

        // Ürün listesi yalnızca “hangi ürüne?” seçiminde gerekir.
        var products = await catalog.GetProductsAsync(new ProductFilter(null, null, false, false, false, 5000));
        Products.Clear();
        // Sorted case-insensitively with a comparer built on the Fmt.Tr culture.
        foreach (var p in products.OrderBy(p => p.Name, StringComparer.Create(Fmt.Tr, ignoreCase: true)))
            Products.Add(new Choice<Guid>(p.Id, p.Name));

        // Kategoriler her girişte yeniden okunur; çalışırken eklenen bir kategori de listede görünür.
        Categories.Clear();
        foreach (var c in (await categories.ListAsync()).Where(c => c.IsActive))
            Categories.Add(new Choice<Guid>(c.Id, c.Name));

        // The current selection's id is passed so the same campaign stays selected after the
        // reload; if it is no longer listed, Selected becomes null.
        await ReloadAsync(Selected?.Row.Id);
    }

    private async Task ReloadAsync(Guid? keep)
    {
        // ShowInactive is sent to the service, so changing it fetches again, while search text
        // only filters this cached list.
        _all = await service.ListAsync(ShowInactive);
        Apply();
        // Setting Selected runs OnSelectedChanged, which refills the form from the found row.
        Selected = Items.FirstOrDefault(i => i.Row.Id == keep);
    }

    partial void OnSearchChanged(string value) => Apply();
    /// <summary>
    /// The reload is started without awaiting it, because partial change hooks cannot be async.
    /// </summary>
    partial void OnShowInactiveChanged(bool value) => _ = ReloadAsync(Selected?.Row.Id);

    private List<CampaignRow> _all = new();

    private void Apply()
    {
        // An empty key matches every row; name and target are joined with a space so one search
        // can hit either.
        string key = TextNormalizer.Normalize(Search);
        Items.Clear();
        foreach (var c in _all.Where(r => key.Length == 0 || TextNormalizer.Normalize(r.Name + " " + r.Target).Contains(key)))
            Items.Add(new CampaignListItem(c));

        IsEmpty = Items.Count == 0;
        // This separates "nothing stored" from "nothing matches the search".
        EmptyTitle = _all.Count == 0
            ? (ShowInactive ? "Henüz kampanya yok" : "Etkin kampanya yok")
            : "Bu aramaya uyan kampanya yok";
    }

    partial void OnEditingIdChanged(Guid? value) => OnPropertyChanged(nameof(FormTitle));

    [RelayCommand]
    private void New()
    {
        Selected = null;
        EditingId = null;
        Name = "";
        Kind = CampaignKind.PercentOff;
        ForCategory = false;
        ProductId = null;
        CategoryId = null;
        Value = "";
        BuyQty = "3";
        PayQty = "2";
        StartsOn = DateTime.Today;
        EndsOn = DateTime.Today.AddDays(7);
        IsActive = true;
        Say("");
    }

    partial void OnKindChanged(CampaignKind value)
    {
        OnPropertyChanged(nameof(IsBuyX));
        OnPropertyChanged(nameof(HasValue));
        OnPropertyChanged(nameof(ValueLabel));
    }

    partial void OnForCategoryChanged(bool value) => OnPropertyChanged(nameof(ForProduct));

    /// <summary>A picked campaign opens in the form; clearing the pick leaves the form to New.</summary>
    partial void OnSelectedChanged(CampaignListItem? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ToggleText));
        // A cleared selection only refreshes the flags and leaves the form fields as they are.
        if (value?.Row is not { } r) return;
        EditingId = r.Id;
        Name = r.Name;
        Kind = r.Kind;
        ForCategory = r.CategoryId is not null;
        ProductId = r.ProductId;
        CategoryId = r.CategoryId;
        // "0.##" drops trailing zeros, so 10 shows as "10" and 12.5 keeps one decimal.
        Value = r.Value.ToString("0.##", Fmt.Tr);
        BuyQty = r.BuyQty.ToString();
        PayQty = r.PayQty.ToString();
        StartsOn = r.StartsOn;
        EndsOn = r.EndsOn;
        IsActive = r.IsActive;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (Session is not { } s) return;

        // For BuyXPayY val stays 0, and for other kinds buy and pay stay 0, so the input always
        // carries all three.
        decimal val = 0;
        if (HasValue && !Fmt.TryDec(Value, out val))
        {
            Say(Kind == CampaignKind.PercentOff ? "İndirim yüzdesini girin (ör. 10)." : "Adet başı indirim tutarını girin (ör. 5,00).", err: true);
            return;
        }

        int buy = 0, pay = 0;
        // If BuyQty fails, PayQty is not parsed because of short-circuit evaluation; either
        // failure gives the same message.
        if (IsBuyX && (!int.TryParse(BuyQty, out buy) || !int.TryParse(PayQty, out pay)))
        {
            Say("X ve Y adetlerini tam sayı olarak girin (ör. 3 al 2 öde).", err: true);
            return;
        }

        // Only the target matching ForCategory is sent, so a stale pick in the hidden picker is
        // dropped.
        var input = new CampaignInput(Name, Kind, ForCategory ? null : ProductId, ForCategory ? CategoryId : null,
            val, buy, pay, StartsOn, EndsOn, IsActive);
        // Validate returns an error text or null; the service is reached only when it returns
        // null.
        if (CampaignEngine.Validate(input) is { } msg) { Say(msg, err: true); return; }

        try
        {
            var id = await service.SaveAsync(EditingId, input, s);
            // This must be read before ReloadAsync, because the reload can set Selected and,
            // through OnSelectedChanged, EditingId.
            bool wasNew = EditingId is null;
            await ReloadAsync(id);
            // When the saved row is not listed, for example because the search hides it, EditingId
            // is set by hand so the next save updates it instead of creating another.
            if (Selected is null) EditingId = id;
            Say(wasNew ? $"“{Name.Trim()}” kampanyası kaydedildi; satış ekranında otomatik uygulanır."
                       : "Kampanya güncellendi.");
        }
        catch (PosException ex) { Say(ex.Message, err: true); }
    }

    [RelayCommand]
    private async Task ToggleAsync()
    {
        // r is captured before the reload, so the message below still sees the old state: true
        // means it was just stopped.
        if (Session is not { } s || Selected?.Row is not { } r) return;
        try
        {
            await service.SetActiveAsync(r.Id, !r.IsActive, s);
            await ReloadAsync(r.Id);
            Say(r.IsActive ? $"“{r.Name}” durduruldu; yeni satışlarda uygulanmaz." : $"“{r.Name}” etkinleştirildi.");
        }
        catch (PosException ex) { Say(ex.Message, err: true); }
    }
}
