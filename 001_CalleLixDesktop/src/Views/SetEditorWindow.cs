using System.Windows;
using System.Windows.Controls;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

/// <summary>
/// Set (bileşenli ürün) düzenleyici: bileşen ürünler ve set başına miktarları. Set satılınca
/// bileşenlerin stoğu düşer. Yeni sette önce set ürün kartı (ad, barkod, satış fiyatı) açılır.
/// Set maliyeti bileşen alış fiyatları × miktarların toplamıdır; satılabilir set sayısı servisin
/// hesabıdır (en kısıtlı bileşen).
/// </summary>
public sealed class SetEditorWindow : Window
{
    private readonly IBundleService _bundles;
    private readonly ICatalogService _cat;
    private readonly Guid? _user;
    private Product? _set;

    private sealed class Line
    {
        public required Product Product { get; init; }
        public decimal Quantity { get; set; }
    }

    private readonly List<Line> _lines = [];
    private readonly TextBox _name = new();
    private readonly TextBox _barcode = new();
    private readonly TextBox _price = new();
    private readonly TextBox _find = new();
    private readonly StackPanel _rows = new();
    private readonly TextBlock _cost = Ui.Text("", 14, true);
    private readonly TextBlock _available = Ui.Text("", 13.5, false, "InkSoft");
    private readonly TextBlock _status = Ui.Text("", 13, true, "Danger");

    public SetEditorWindow(IBundleService bundles, ICatalogService cat, Product? set, Guid? user)
    {
        _bundles = bundles; _cat = cat; _set = set; _user = user;
        Ui.Base(this, set is null ? "Yeni set" : "Set bileşenleri", 640);
        MaxHeight = 760;

        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(Ui.Text(set is null ? "Yeni set" : set.Name, 19, true));
        root.Children.Add(Ui.Text("Set satıldığında her bileşenin stoğundan set başına miktarı kadar düşülür.", 13, false, "InkSoft"));

        if (set is null)
        {
            var g = Form.Columns(root, 2, 1, 1);
            g.Margin = new Thickness(0, 8, 0, 0);
            Form.Cell(g, 0).Children.Add(Pane.Field("Set adı", _name));
            Form.Cell(g, 1).Children.Add(Pane.Field("Barkod", _barcode));
            Form.Cell(g, 2).Children.Add(Pane.Field("Satış fiyatı (₺)", _price));
        }

        root.Children.Add(new TextBlock { Text = "Bileşen ekle (barkod veya ad, Enter)", Style = Ui.Res<Style>("FieldLabel") });
        _find.MinHeight = 38;
        System.Windows.Automation.AutomationProperties.SetName(_find, "Bileşen ara");
        _find.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await AddAsync(); };
        root.Children.Add(_find);

        root.Children.Add(new ScrollViewer { Content = _rows, MaxHeight = 320, Margin = new Thickness(0, 10, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _cost.Margin = new Thickness(0, 10, 0, 0);
        root.Children.Add(_cost);
        root.Children.Add(_available);
        _status.Margin = new Thickness(0, 8, 0, 0);
        root.Children.Add(_status);

        var (_, save) = Form.Buttons(root, "Kaydet");
        save.Click += async (_, _) => await SaveAsync();
        Content = root;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_set is not null)
        {
            foreach (var c in await _bundles.ItemsAsync(_set.Id))
                if (await _cat.GetProductAsync(c.ProductId) is { } p)
                    _lines.Add(new Line { Product = p, Quantity = c.Quantity });
        }
        await RenderAsync();
        _find.Focus();
    }

    /// <summary>Barkodla tam eşleşme, yoksa adla ilk eşleşen ürün bileşen olarak eklenir (varsa miktarı artar).</summary>
    private async Task AddAsync()
    {
        var text = _find.Text.Trim();
        if (text.Length == 0) return;
        _status.Text = "";
        var p = await _cat.FindByBarcodeAsync(text)
                ?? (await _cat.GetProductsAsync(new ProductFilter(text, Take: 1))).FirstOrDefault();
        if (p is null) { _status.Text = "Ürün bulunamadı: " + text; return; }
        if (p.Id == _set?.Id) { _status.Text = "Set kendi içinde yer alamaz."; return; }
        if (_lines.FirstOrDefault(l => l.Product.Id == p.Id) is { } existing) existing.Quantity += 1;
        else _lines.Add(new Line { Product = p, Quantity = 1 });
        _find.Clear();
        await RenderAsync();
    }

    private async Task RenderAsync()
    {
        _rows.Children.Clear();
        if (_lines.Count == 0)
            _rows.Children.Add(Pane.RowBorder(Ui.Text("Henüz bileşen yok.", 13.5, false, "InkSoft")));
        foreach (var l in _lines)
        {
            var g = Pane.Cols(3, 1, 1, -1);
            Pane.At(g, 0, Pane.Cell(l.Product.Name, 14, true));
            var qty = new TextBox { Text = Pane.N(l.Quantity), MinWidth = 60, Margin = new Thickness(6, 0, 6, 0) };
            System.Windows.Automation.AutomationProperties.SetName(qty, l.Product.Name + " miktarı");
            qty.LostFocus += async (_, _) =>
            {
                if (Pane.Dec(qty.Text, out var v) && v > 0) { l.Quantity = v; await RenderAsync(); }
                else qty.Text = Pane.N(l.Quantity);
            };
            Pane.At(g, 1, qty);
            Pane.At(g, 2, Pane.Cell(l.Product.NoStockTracking ? "stoksuz" : "stok " + Pane.N(l.Product.Stock), 13, false, "InkSoft"));
            var remove = Pane.Small("Çıkar");
            remove.Click += async (_, _) => { _lines.Remove(l); await RenderAsync(); };
            Pane.At(g, 3, remove);
            _rows.Children.Add(Pane.RowBorder(g));
        }
        var cost = _lines.Sum(l => l.Product.PurchasePrice * l.Quantity);
        _cost.Text = "Set maliyeti: " + Fmt.M(cost);
        _available.Text = _set is { } s && _lines.Count > 0 && await _bundles.AvailableAsync(s.Id) is { } n
            ? "Satılabilir set: " + Pane.N(n)
            : _lines.Count == 0 ? "" : "Satılabilir set: kaydedince hesaplanır";
    }

    private async Task SaveAsync()
    {
        _status.Text = "";
        try
        {
            if (_set is null)
            {
                if (string.IsNullOrWhiteSpace(_name.Text)) { _status.Text = "Set adını girin."; _name.Focus(); return; }
                if (!Pane.Dec(_price.Text, out var price) || price < 0) { _status.Text = "Geçerli bir satış fiyatı girin."; _price.Focus(); return; }
                // The set itself holds no stock: selling it draws on the components.
                _set = await _cat.SaveProductAsync(new Product
                {
                    Name = _name.Text.Trim(),
                    Barcode = string.IsNullOrWhiteSpace(_barcode.Text) ? null : _barcode.Text.Trim(),
                    SalePrice = price, VatRate = 20, Unit = UnitType.Piece,
                    NoStockTracking = true, IsActive = true, ShowInQuickSale = true,
                }, _user);
            }
            await _bundles.SetItemsAsync(_set.Id, _lines.Select(l => new BundleLine(l.Product.Id, l.Quantity)).ToList(), _user);
            DialogResult = true;
        }
        catch (PosException ex) { _status.Text = ex.Message; }
    }
}
