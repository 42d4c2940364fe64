/*
 * Builds a modal form for creating a product whose variants are every colour × size combination,
 * and hands the form's values to IVariantService in one call. Typing in the name, colour or size
 * boxes refreshes a live preview of how many products will be made. Pressing create parses the
 * prices, builds a VariantPlan and awaits the service. On success the returned matrix is stored in
 * Result before DialogResult closes the window, so the caller reads Result afterwards. A
 * PosException from planning or creation is shown in the status line and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

// Varyant oluşturma: ortak alanlar + renk/beden listeleri.
public sealed class VariantCreateWindow : Window
{
    private readonly IVariantService _svc;
    private readonly Guid? _user;
    private readonly TextBox _name = new() { MaxLength = 100 };
    private readonly TextBox _brand = new() { MaxLength = 120 };
    private readonly TextBox _model = new() { MaxLength = 120 };
    /// <summary>
    /// Prices start as text with a comma decimal, matching the Turkish-format parse in CreateAsync.
    /// </summary>
    private readonly TextBox _price = new() { Text = "0,00" };
    private readonly TextBox _cost = new() { Text = "0,00" };
    private readonly TextBox _colors = new() { AcceptsReturn = false };
    private readonly TextBox _sizes = new() { AcceptsReturn = false };
    /// <summary>
    /// VAT choices are boxed decimals; the default 20m is selected by value equality with the list
    /// item.
    /// </summary>
    private readonly ComboBox _vat = new() { ItemsSource = new decimal[] { 0m, 1m, 10m, 20m }, SelectedItem = 20m };
    /// <summary>
    /// SelectedValue yields the category's Id, which CreateAsync reads as a nullable Guid (null
    /// when nothing is chosen).
    /// </summary>
    private readonly ComboBox _cat = new() { DisplayMemberPath = nameof(Category.Name), SelectedValuePath = nameof(Category.Id) };
    private readonly TextBlock _preview = Ui.Text("", 13, false, "InkSoft");
    private readonly TextBlock _status = Ui.Text("", 13, false, null);

    public VariantMatrix? Result { get; private set; }

    public VariantCreateWindow(IVariantService svc, IReadOnlyList<Category> categories,
                               string sizeLabel, Guid? user)
    {
        _svc = svc; _user = user;
        Ui.Base(this, "Varyantlı ürün oluştur", 640);
        _cat.ItemsSource = categories;

        // Each input gets a spoken name for screen readers; the size box uses the caller's
        // sizeLabel.
        foreach (var (tb, label) in new[] { (_name, "Ürün adı"), (_brand, "Marka"), (_model, "Model"),
            (_price, "Satış fiyatı"), (_cost, "Alış fiyatı"), (_colors, "Renkler"), (_sizes, sizeLabel) })
            System.Windows.Automation.AutomationProperties.SetName(tb, label);
        System.Windows.Automation.AutomationProperties.SetName(_cat, "Kategori");
        System.Windows.Automation.AutomationProperties.SetName(_vat, "KDV oranı");

        var p = new StackPanel { Margin = new Thickness(24) };
        p.Children.Add(Ui.Text("Varyantlı ürün", 20, true));
        p.Children.Add(Ui.Text($"Her renk × {sizeLabel.ToLowerInvariant()} kombinasyonu ayrı barkodlu, ayrı stoklu " +
            "bir ürün olur. Barkodlar mağaza içi (20 önekli) EAN-13 olarak üretilir; sonradan ürün kartından " +
            "değiştirilebilir. Stoklar 0 ile başlar.", 13, false, "InkSoft"));
        p.Children.Add(Field("Ürün adı (ör. Spor Ayakkabı A101)", _name));
        var g = new Grid { Margin = new Thickness(0) };
        for (int i = 0; i < 3; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        Add(g, 0, Field("Marka", _brand)); Add(g, 1, Field("Model", _model)); Add(g, 2, Field("Kategori", _cat));
        p.Children.Add(g);
        var g2 = new Grid();
        for (int i = 0; i < 3; i++) g2.ColumnDefinitions.Add(new ColumnDefinition());
        Add(g2, 0, Field("Satış fiyatı", _price)); Add(g2, 1, Field("Alış fiyatı", _cost)); Add(g2, 2, Field("KDV %", _vat));
        p.Children.Add(g2);
        p.Children.Add(Field("Renkler (virgülle ayırın: Siyah, Beyaz, Lacivert)", _colors));
        p.Children.Add(Field(sizeLabel + " değerleri (virgülle ayırın: 38, 39, 40 veya S, M, L)", _sizes));
        p.Children.Add(_preview);
        p.Children.Add(_status);

        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var cancel = Ui.Btn("Vazgeç", "GhostBtn"); cancel.Click += (_, _) => DialogResult = false;
        var ok = Ui.Btn("Oluştur", "Btn"); ok.Click += async (_, _) => await CreateAsync();
        bar.Children.Add(cancel); bar.Children.Add(ok);
        p.Children.Add(bar);

        var scroll = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 760 };
        Content = scroll;

        // Only the fields shown in the preview text trigger a refresh; Preview() runs once now so
        // the label is filled before first input.
        foreach (var t in new[] { _name, _colors, _sizes }) t.TextChanged += (_, _) => Preview();
        Loaded += (_, _) => _name.Focus();
        Preview();
    }

    private static void Add(Grid g, int col, UIElement e)
    {
        Grid.SetColumn(e, col);
        // Outer columns lose their outer margin, so three columns get 12 px gutters (6 + 6) and
        // stay flush with the panel edges.
        if (e is FrameworkElement fe) fe.Margin = new Thickness(col == 0 ? 0 : 6, 0, col == 2 ? 0 : 6, 0);
        g.Children.Add(e);
    }
    private static StackPanel Field(string label, Control c)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        sp.Children.Add(Ui.Text(label, 12.5, false, "InkSoft"));
        // Every field control gets the same minimum height, whatever its type.
        c.MinHeight = 38;
        sp.Children.Add(c);
        return sp;
    }

    /// <summary>
    /// Accepts comma, semicolon or newline as separators, trims each piece and drops empties, so "
    /// Siyah, ,Beyaz;" gives ["Siyah", "Beyaz"].
    /// </summary>
    private static string[] Split(string s) => s.Split(new[] { ',', ';', '\n' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

    private void Preview()
    {
        try
        {
            // Lists are cleaned through VariantRules before counting, so the preview counts what
            // the rules would keep.
            var colors = VariantRules.Clean(Split(_colors.Text));
            var sizes = VariantRules.Clean(Split(_sizes.Text));
            // The product count is the cross product, e.g. 3 colours and 4 sizes give 12.
            var n = colors.Length * sizes.Length;
            // The prompt appears only when both cleaned lists are a single empty string; otherwise
            // the first colour and size build a sample name, and over 200 a warning quoting
            // VariantRules.MaxCombinations is appended.
            _preview.Text = colors.Length == 1 && colors[0] == "" && sizes.Length == 1 && sizes[0] == ""
                ? "Renk veya beden/numara girin."
                : $"{n} ürün oluşturulacak. Örnek: {VariantRules.Name(_name.Text, colors[0], sizes[0])}" +
                  (n > 200 ? $" — en fazla {VariantRules.MaxCombinations}!" : "");
        }
        catch (PosException e) { _preview.Text = e.Message; }
    }

    private async Task CreateAsync()
    {
        _status.Text = "";
        // Status is pre-coloured as an error because every message this method writes is a
        // failure.
        _status.Foreground = Ui.Res<System.Windows.Media.Brush>("Danger");
        // Both prices must parse with the Fmt.Tr format, e.g. "1.299,90" as the hint shows; one
        // failure stops before any service call.
        if (!decimal.TryParse(_price.Text, NumberStyles.Number, Fmt.Tr, out var price) ||
            !decimal.TryParse(_cost.Text, NumberStyles.Number, Fmt.Tr, out var cost))
        { _status.Text = "Fiyatları sayı olarak girin (ör. 1.299,90)."; return; }
        try
        {
            // The raw split lists, not the cleaned preview lists, go into the plan; VAT falls back
            // to 20 if nothing is selected.
            var plan = new VariantPlan(_name.Text, _cat.SelectedValue as Guid?, price, cost,
                (decimal)(_vat.SelectedItem ?? 20m), Split(_colors.Text), Split(_sizes.Text), _brand.Text, _model.Text);
            Result = await _svc.CreateAsync(plan, _user);
            // Setting DialogResult closes the modal window; it is reached only after Result is
            // assigned.
            DialogResult = true;
        }
        catch (PosException e) { _status.Text = e.Message; }
    }
}
