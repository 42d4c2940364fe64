using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

public sealed partial class CartItemVM : ObservableObject
{
    public Guid ProductId { get; init; }
    public string Name { get; init; } = "";
    [ObservableProperty] private decimal quantity;

    /// <summary>Birim fiyat — müşteriye özel fiyat uygulanınca değişir, liste fiyatı ayrıca saklanır.</summary>
    public decimal UnitPrice { get; set; }
    private decimal? _listPrice;
    /// <summary>Müşteriye özel (veya kanal) fiyatı varsa liste fiyatı buradadır; yoksa UnitPrice ile aynı.</summary>
    public decimal ListPrice => _listPrice ?? UnitPrice;
    /// <summary>Bu satırdaki fiyatın nereden geldiği — kasiyer doğruyu görsün.</summary>
    public string? PriceSource { get; private set; }
    /// <summary>Müşteriye özel fiyat uygulandı mı.</summary>
    public bool CustomerPriced => PriceSource is "özel fiyat" or "özel indirim";
    public string PriceNote => CustomerPriced ? $"Müşteri fiyatı · liste {Fmt.M(ListPrice)}" : "";

    /// <summary>
    /// A line priced from a scale label keeps its label total whatever price arrives. A null price
    /// restores the stored list price and clears the source.
    /// </summary>
    public void ApplyPrice(decimal? price, string source)
    {
        if (LabelTotal.HasValue) return; // etiket tutarı kesin, fiyattan oynanamaz
        if (price is null)
        {
            if (_listPrice.HasValue) { UnitPrice = _listPrice.Value; _listPrice = null; }
            PriceSource = null;
        }
        else
        {
            // ??= keeps the first list price, so a second customer price never overwrites it with
            // the previous customer price.
            _listPrice ??= UnitPrice;
            UnitPrice = price.Value;
            PriceSource = source;
        }
        // A lower price can push the discount above the new gross. For example, 2 × 15 with a
        // discount of 25 repriced to 10 gives a gross of 20, and the discount becomes 20.
        if (Discount > Gross) Discount = Gross;
        foreach (var n in new[] { nameof(UnitPrice), nameof(UnitPriceText), nameof(PriceNote), nameof(CustomerPriced), nameof(ListPrice) }) OnPropertyChanged(n);
        Raise();
    }
    public decimal VatRate { get; init; }
    public UnitType Unit { get; init; }
    public Guid? CategoryId { get; init; }
    [ObservableProperty] private decimal discount;
    /// <summary>Satıra yazılan indirim gerekçesi.</summary>
    [ObservableProperty] private string? discountReason;
    public Action? Changed { get; set; }

    /// <summary>Bu satıra uygulanan kampanya indirimi — elle verilen indirimle karışmasın diye ayrı tutulur.</summary>
    public Application.CampaignHit? Campaign { get; private set; }
    public decimal CampaignDiscount => Campaign?.Discount ?? 0m;
    /// <summary>Ölçülerek (kg/g/lt) satılan ürün — adet değil, miktar satılır.</summary>
    public bool Weighed => Unit is UnitType.Kilogram or UnitType.Gram or UnitType.Litre;

    /// <summary>Satıra yazılabilir (en fazla) indirim — kampanya payı düşülmüş hâliyle.</summary>
    public decimal ManualDiscount => Math.Min(Discount, Gross - CampaignDiscount);
    public void SetCampaign(Application.CampaignHit? h)
    {
        // Same campaign with the same amount, including both null, raises nothing. Changed is not
        // invoked from this method.
        if (h?.CampaignId == Campaign?.CampaignId && h?.Discount == Campaign?.Discount) return;
        Campaign = h;
        foreach (var n in new[] { nameof(Campaign), nameof(CampaignDiscount), nameof(LineTotal), nameof(LineTotalText), nameof(HasDiscount), nameof(DiscountText) }) OnPropertyChanged(n);
    }
    public bool FromScale { get; init; }
    /// <summary>Etikette yazan toplam — varsa satır tutarı olarak doğrudan kullanılır.</summary>
    public decimal? LabelTotal { get; init; }
    /// <summary>Tartılarak gelen satırda: ham gramaj ve birim fiyatı — faturada göstermek için.</summary>
    public Application.LineWeighing? Weighing { get; init; }
    /// <summary>Simülatörden gelen tartı — faturada "deneme" olduğu belirtilir.</summary>
    public bool FromSimulator => Weighing?.Source == Domain.WeighSource.Simulator;
    /// <summary>Teraziden gelen satırda miktar elle düzenlenmez.</summary>
    public bool QtyEditable => !FromScale;
    /// <summary>Fatura satırında: tartıyla mı yoksa etiket/simülatörle mi geldiği.</summary>
    public string WeighText => Weighing?.Source switch
    {
        Domain.WeighSource.LiveScale => "Teraziden tartıldı",
        Domain.WeighSource.Simulator => "Teraziden · SİMÜLATÖR (deneme)",
        Domain.WeighSource.ScaleLabel => "Terazi etiketi",
        _ => FromScale ? "Terazi etiketi" : ""
    };

    /// <summary>Seri no olan ürün — sepetteki adet, satıra atanan seri sayısına bağlıdır.</summary>
    public bool TrackSerial { get; init; }
    public List<Application.SerialPick> Serials { get; } = [];
    public bool HasSerials => Serials.Count > 0;
    /// <summary>Satırın altında (fatura satırında) seriler: SN: 12345, 67890.</summary>
    public string SerialText => Serials.Count == 0 ? "" : "Seri no: " + string.Join(", ", Serials.Select(s => s.Serial));

    public void SetSerials(IEnumerable<Application.SerialPick> serials)
    {
        // Copied before Clear, so passing Serials itself or a lazy query over it still yields the
        // items.
        var list = serials.ToList();
        Serials.Clear();
        Serials.AddRange(list);
        OnPropertyChanged(nameof(HasSerials));
        OnPropertyChanged(nameof(SerialText));
        // Adet seri sayısına eşitlensin.
        if (Quantity != Serials.Count) Quantity = Serials.Count; // kendi Raise'ini zaten tetikler
        else Raise();
    }
    /// <summary>
    /// Assigning Quantity here re-enters this method with the serial count, which then clamps and
    /// raises once; return avoids a second Raise.
    /// </summary>
    partial void OnQuantityChanged(decimal value)
    {
        // Seri takipli satırda adet seri sayısına bağlıdır — elle değiştirmek seri-adet eşleşmesini bozar.
        if (TrackSerial && Serials.Count > 0 && value != Serials.Count)
        {
            Quantity = Serials.Count;
            return;
        }
        if (Discount > Gross) Discount = Gross;
        Raise();
    }
    partial void OnDiscountChanged(decimal value) => Raise();
    partial void OnDiscountReasonChanged(string? value) => OnPropertyChanged(nameof(DiscountText));
    /// <summary>
    /// A label total replaces quantity × price entirely, so quantity and price changes leave the
    /// gross unchanged.
    /// </summary>
    public decimal Gross => LabelTotal ?? Money.Round(Quantity * UnitPrice);
    // Kampanya indirimi ile kasiyerin elle verdiği indirim ayrı ayrı tutulur — yoksa geri alınamaz ve neyin nereye gittiği belli olmaz.
    public decimal LineTotal => Gross - CampaignDiscount - ManualDiscount;
    public string LineTotalText => Fmt.M(LineTotal);
    public string UnitPriceText => Fmt.M(UnitPrice) + " / " + UnitLabel;
    public string UnitLabel => Unit switch { UnitType.Kilogram => "kg", UnitType.Gram => "g", UnitType.Litre => "lt", _ => "adet" };
    /// <summary>
    /// Every measured unit, including gram, steps by 0.25.
    /// </summary>
    public decimal Step => Unit == UnitType.Piece ? 1m : 0.25m;
    /// <summary>
    /// Uses the raw Discount, not the capped ManualDiscount.
    /// </summary>
    public bool HasDiscount => Discount > 0 || CampaignDiscount > 0;
    public string DiscountText =>
        string.Join(" · ", new[]
        {
            Campaign is { } c ? $"Kampanya −{Fmt.M(c.Discount)} · {c.Label}" : "",
            // Elle verilen indirim varsa gerekçesiyle birlikte göster.
            ManualDiscount > 0 ? $"−{Fmt.M(ManualDiscount)} indirim" + (string.IsNullOrWhiteSpace(DiscountReason) ? "" : $" · {DiscountReason}") : ""
        }.Where(s => s.Length > 0));
    private void Raise()
    {
        foreach (var n in new[] { nameof(Gross), nameof(LineTotal), nameof(LineTotalText), nameof(HasDiscount), nameof(DiscountText) }) OnPropertyChanged(n);
        Changed?.Invoke();
    }
}

/// <summary>Kategori filtre zinciri için seçilebilir bir düğme (POS'taki satır chip'leri gibi).</summary>
public sealed partial class CategoryChip(Guid? id, string name, Action<CategoryChip> onSelected) : ObservableObject
{
    [ObservableProperty] private bool isSelected;
    /// <summary>
    /// Fires only on selection; deselection calls nothing.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) { if (value) onSelected(this); }
    public Guid? Id { get; } = id;   // null = Tümü
    public string Name { get; } = name;
}

public sealed class ProductTile(Product p)
{
    public Product Product { get; } = p;
    public string Name => Product.Name;
    public string PriceText => Fmt.M(Product.SalePrice);
    public string UnitText => Product.Unit switch { UnitType.Kilogram => "/ kg", UnitType.Gram => "/ g", UnitType.Litre => "/ lt", _ => "" };
    /// <summary>
    /// A critical level of 0 turns the warning off. A stock equal to the level counts as low.
    /// </summary>
    public bool LowStock => !Product.NoStockTracking && Product.CriticalStock > 0 && Product.Stock <= Product.CriticalStock;
    public string StockText => "Stok " + Product.Stock.ToString("0.###", Fmt.Tr);
    private bool _loaded;
    private ImageSource? _img;
    /// <summary>
    /// The load runs once even when it yields null, so a missing file is not checked again on every
    /// binding read.
    /// </summary>
    public ImageSource? Image { get { if (!_loaded) { _img = ImageLoader.Load(Product.ImagePath); _loaded = true; } return _img; } }
    /// <summary>
    /// An empty path short-circuits before Image triggers a disk load.
    /// </summary>
    public bool HasImage => !string.IsNullOrWhiteSpace(Product.ImagePath) && Image is not null;
    public bool NoImage => !HasImage;
}
