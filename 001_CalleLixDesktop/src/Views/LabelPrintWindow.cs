/*
 * A WPF window builds a list of products to print barcode labels for, each with a copy count from
 * 0 to 999, and either sends them to a chosen label printer profile or saves them as a PDF. The
 * constructor lays out all controls in code, and the Loaded handler fills the templates, the
 * printers and the starting products from the label service. Every change to rows, counts,
 * template or printer goes through BuildList, which recreates the row controls from _rows, and
 * then Refresh, which updates the totals, the print button and the preview of the focused row.
 * Printing runs a precheck, asks for confirmation, sends through the transport and then logs the
 * result. The PDF path renders the pages locally, writes the file and opens it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

/// <summary>
/// Etiket baskı listesi: ürünleri barkod okutarak veya adından aratıp ekle, her satırın adedini ayarla
/// (0 = basılmaz), şablon ve yazıcıyı seç, PDF önizle ya da gönder. Yazıcı bağlantısı burada yapılmaz —
/// başka bir pencerede (<see cref="LabelPrintersWindow"/>) tanımlanır.
/// </summary>
public sealed class LabelPrintWindow : Window
{
    /// <summary>
    /// One list entry. Product, discounted price, lot and expiry come from ProductsForPrintAsync
    /// and never change afterwards. Only Copies is edited, and 0 keeps the row in the list but
    /// leaves it out of Items.
    /// </summary>
    private sealed class Row
    {
        public required Product Product { get; init; }
        public decimal? Discounted { get; init; }
        public string? Lot { get; init; }
        public DateTime? Expiry { get; init; }
        public int Copies { get; set; } = 1;
    }

    private readonly ILabelService _svc;
    private readonly ICatalogService _cat;
    private readonly ILicenseGate _gate;
    private readonly IPrinterTransport _transport;
    private readonly SessionUser? _user;
    private readonly string _company;
    private readonly ObservableCollection<Row> _rows = [];
    private readonly ComboBox _tplBox = new() { MinWidth = 220 };
    private readonly ComboBox _prnBox = new() { MinWidth = 260 };
    private readonly StackPanel _list = new();
    private readonly Image _preview = new() { Stretch = Stretch.Uniform, MaxHeight = 260, MaxWidth = 380 };
    private readonly TextBlock _sum = new() { FontSize = 15, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBox _search = new() { MinWidth = 240, Tag = "barkod okutun veya ürün adı yazın" };
    private readonly Button _print;
    private List<LabelTemplate> _templates = [];
    /// <summary>
    /// Row that is highlighted and shown in the preview, compared by reference. It is null only
    /// while the list is empty.
    /// </summary>
    private Row? _focus;

    public LabelPrintWindow(ILabelService svc, ICatalogService cat, ILicenseGate gate, IPrinterTransport transport, SessionUser? user, string company,
        IReadOnlyCollection<Guid> productIds)
    {
        _svc = svc; _cat = cat; _gate = gate; _transport = transport; _user = user; _company = company;
        Title = "Barkod Etiketi Yazdır"; Width = 1060; Height = 720; MinWidth = 860; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        Background = Ui.Res<Brush>("Paper");
        FontFamily = Ui.Res<FontFamily>("UiFont"); Foreground = Ui.Res<Brush>("Ink");
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/quadano.ico"));
        RenderOptions.SetBitmapScalingMode(_preview, BitmapScalingMode.NearestNeighbor);

        var grid = new DockPanel { Margin = new Thickness(20, 16, 20, 16) };

        // Üst: şablon, yazıcı, arama
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        top.Children.Add(Ui.Text("Barkod Etiketi Yazdır", 20, true));

        var pick = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        pick.Children.Add(Caption("Şablon")); pick.Children.Add(_tplBox);
        pick.Children.Add(Caption("   Yazıcı")); pick.Children.Add(_prnBox);
        var printerSettings = new Button { Content = "Yazıcı ayarları", Style = Ui.Res<Style>("LinkBtn"), Margin = new Thickness(8, 0, 0, 0) };
        // After the printer dialog closes, the printer list is reloaded with the old selection
        // kept where possible. Refresh then updates the print button and preview, since the DPI or
        // printer availability may have changed.
        printerSettings.Click += (_, _) => { new LabelPrintersWindow(_transport, _gate) { Owner = this }.ShowDialog(); LoadPrinters(); Refresh(); };
        pick.Children.Add(printerSettings);
        AutomationProperties.SetName(_tplBox, "Etiket şablonu");
        AutomationProperties.SetName(_prnBox, "Etiket yazıcısı");
        top.Children.Add(pick);

        var searchRow = new WrapPanel { Margin = new Thickness(0, 10, 0, 6) };
        searchRow.Children.Add(_search);
        var add = new Button { Content = "Ekle", Style = Ui.Res<Style>("ToolBtn"), MinHeight = 34, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(12, 0, 12, 0) };
        add.Click += async (_, _) => await AddSearchAsync();
        searchRow.Children.Add(add);
        searchRow.Children.Add(Caption("     Tümüne adet"));
        var all = new TextBox { Width = 88, Text = "1" };
        searchRow.Children.Add(all);
        var apply = new Button { Content = "Uygula", Style = Ui.Res<Style>("ToolBtn"), MinHeight = 34, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 0, 10, 0) };
        apply.Click += (_, _) =>
        {
            // Uses the same 0–999 range as each row's quantity box, so 0 can be applied to switch
            // every row off at once.
            if (int.TryParse(all.Text, out var n) && n >= 0 && n <= 999)
            {
                foreach (var r in _rows) r.Copies = n;
                // BuildList is needed here because the existing quantity boxes still show the old
                // Copies values.
                BuildList(); Refresh();
            }
            else Say("Adet 0–999 arasında olmalı.", true);
        };
        searchRow.Children.Add(apply);
        var stokla = new Button { Content = "Stok adedi kadar", Style = Ui.Res<Style>("ToolBtn"), MinHeight = 34, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 0, 10, 0),
            ToolTip = "Adetli ürünlerde eldeki stok kadar etiket (en fazla 999); tartılı ve stoksuz ürünlerde 1" };
        stokla.Click += (_, _) =>
        {
            // Example: a piece product with stock 12.7 gets 12, stock −3 is clamped to 0 and stock
            // 1500 to 999. Weighed products and products without stock tracking always get 1.
            foreach (var r in _rows)
                r.Copies = r.Product.Unit == UnitType.Piece && !r.Product.NoStockTracking
                    ? (int)Math.Clamp(Math.Floor(r.Product.Stock), 0m, 999m) : 1;
            BuildList(); Refresh();
        };
        searchRow.Children.Add(stokla);
        // Pressing Enter in the search box does the same as the Ekle button, which suits a scanner
        // that ends each barcode with Enter. Handled stops the key from being processed further.
        _search.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { await AddSearchAsync(); e.Handled = true; } };
        top.Children.Add(searchRow);
        grid.Children.Add(top);

        // Alt: düğmeler + durum/özet
        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        var kapat = Ui.Btn("Kapat", "GhostBtn"); kapat.Click += (_, _) => Close();
        DockPanel.SetDock(kapat, Dock.Right); bottom.Children.Add(kapat);
        _print = Ui.Btn("Yazdır", "Btn"); _print.MinWidth = 150;
        _print.Click += async (_, _) => await PrintAsync();
        DockPanel.SetDock(_print, Dock.Right); bottom.Children.Add(_print);
        var pdf = Ui.Btn("PDF önizleme", "GhostBtn"); pdf.Click += (_, _) => Pdf();
        DockPanel.SetDock(pdf, Dock.Right); bottom.Children.Add(pdf);
        AutomationProperties.SetName(_print, "Yazdır");
        var info = new StackPanel();
        info.Children.Add(_sum);
        info.Children.Add(_status);
        bottom.Children.Add(info);
        grid.Children.Add(bottom);

        // Sağda önizleme, ortada liste
        var side = new Border
        {
            Width = 400, Margin = new Thickness(16, 0, 0, 0), Padding = new Thickness(10),
            Background = Ui.Res<Brush>("SurfaceAlt"), BorderBrush = Ui.Res<Brush>("Line"), BorderThickness = new Thickness(1),
        };
        DockPanel.SetDock(side, Dock.Right);
        var sp = new StackPanel();
        sp.Children.Add(Ui.Text("Önizleme (yazıcıya gidecek görüntü)", 13, true, "InkSoft"));
        sp.Children.Add(new Border { Background = Brushes.White, Margin = new Thickness(0, 10, 0, 0), Child = _preview, HorizontalAlignment = HorizontalAlignment.Center, BorderBrush = Ui.Res<Brush>("Line"), BorderThickness = new Thickness(1) });
        side.Child = sp;
        grid.Children.Add(side);

        grid.Children.Add(new Border { BorderBrush = Ui.Res<Brush>("Line"), BorderThickness = new Thickness(1), Child = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });

        Content = grid;

        // A change of template or printer rebuilds the rows, because each row's validation message
        // depends on both the template and the printer DPI.
        _tplBox.SelectionChanged += (_, _) => { BuildList(); Refresh(); };
        _prnBox.SelectionChanged += (_, _) => { BuildList(); Refresh(); };
        Loaded += async (_, _) =>
        {
            // Archived templates are listed too, so they can still be chosen for printing.
            _templates = await _svc.TemplatesAsync(includeArchived: true);
            foreach (var t in _templates)
                _tplBox.Items.Add(new ComboBoxItem { Content = $"{t.Name}  ({t.WidthMm:0.#}×{t.HeightMm:0.#} mm)", Tag = t });
            if (_tplBox.Items.Count == 0) Say("Henüz etiket şablonu yok. Önce Etiket Tasarımcısı'nda bir şablon oluşturun.", true);
            LoadPrinters();
            // The preferred template is the default printer profile's DefaultTemplateId. When
            // there is no default profile or no matching Id, the first template is chosen instead.
            var keep = LabelPrinting.DefaultProfile()?.DefaultTemplateId;
            // Setting SelectedItem fires SelectionChanged while _rows is still empty. The rows are
            // loaded below and then rebuilt explicitly.
            _tplBox.SelectedItem = _tplBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is LabelTemplate t && t.Id == keep) ?? _tplBox.Items.OfType<ComboBoxItem>().FirstOrDefault();

            foreach (var row in await _svc.ProductsForPrintAsync(productIds.ToList()))
                _rows.Add(new Row { Product = row.Product, Discounted = row.Discounted, Lot = row.Lot, Expiry = row.Expiry });
            _focus = _rows.FirstOrDefault();
            BuildList();
            Refresh();
            _search.Focus();
        };
    }

    /// <summary>Yazıcı listesini tazeler; seçim kaydı okunaklı kalsın diye eski yazıcı yoksa varsayılan.</summary>
    private void LoadPrinters()
    {
        // The current profile is captured before Clear, because clearing the items also drops the
        // selection.
        var keep = (_prnBox.SelectedItem as ComboBoxItem)?.Tag as LabelPrinterProfile;
        _prnBox.Items.Clear();
        foreach (var p in LabelPrinting.Profiles())
            _prnBox.Items.Add(new ComboBoxItem { Content = p.Name + (p.IsDefault ? " (varsayılan)" : ""), Tag = p, ToolTip = p.Describe() });
        // Selection order: the profile with the previously selected Id, then the default profile,
        // then the first one. It ends as null when no profiles exist, which disables printing in
        // Refresh.
        _prnBox.SelectedItem = _prnBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is LabelPrinterProfile p && p.Id == keep?.Id)
            ?? _prnBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag is LabelPrinterProfile p && p.IsDefault)
            ?? _prnBox.Items.OfType<ComboBoxItem>().FirstOrDefault();
    }

    /// <summary>
    /// Template and printer are read from the Tag of the selected combo item, and each is null when
    /// nothing is selected.
    /// </summary>
    private LabelTemplate? Tpl => (_tplBox.SelectedItem as ComboBoxItem)?.Tag as LabelTemplate;
    private LabelPrinterProfile? Prn => (_prnBox.SelectedItem as ComboBoxItem)?.Tag as LabelPrinterProfile;

    private LabelData DataOf(Row r) => LabelData.FromProduct(r.Product, _company, r.Discounted, r.Lot, r.Expiry, null);

    private async Task AddSearchAsync()
    {
        // Surrounding whitespace from a scanner or typing is trimmed, and empty input is ignored.
        var q = _search.Text.Trim();
        if (q.Length == 0) return;
        // An exact barcode match is tried first. If none is found, a catalog search with the same
        // text is run and its first result is taken.
        var p = await _cat.FindByBarcodeAsync(q)
            ?? (await _cat.GetProductsAsync(new ProductFilter(q, null, false, false, false, 2))).FirstOrDefault();
        if (p is null) { Say($"“{q}” ile ürün bulunamadı.", true); return; }
        // Adding a product that is already listed raises its copies by one, up to 999, instead of
        // creating a duplicate row.
        var existing = _rows.FirstOrDefault(r => r.Product.Id == p.Id);
        if (existing is not null)
        {
            existing.Copies = Math.Min(999, existing.Copies + 1);
            _focus = existing;
        }
        else
        {
            // New products are fetched again through ProductsForPrintAsync so they get the same
            // discount, lot and expiry data as the starting rows. If nothing comes back, the
            // method returns and leaves the search text in place.
            var row = (await _svc.ProductsForPrintAsync([p.Id])).FirstOrDefault();
            if (row is null) return;
            var added = new Row { Product = row.Product, Discounted = row.Discounted, Lot = row.Lot, Expiry = row.Expiry };
            _rows.Add(added);
            _focus = added;
        }
        _search.Clear();
        BuildList(); Refresh();
        _search.Focus();
    }

    private void BuildList()
    {
        // The list is rebuilt in full on every call, and each row's handlers close over that row.
        _list.Children.Clear();
        if (_rows.Count == 0)
        {
            _list.Children.Add(new TextBlock { Text = "Listeye ürün ekleyin: barkod okutun veya ürün adını yazıp Enter'a basın.", Margin = new Thickness(16), Foreground = Ui.Res<Brush>("InkSoft"), TextWrapping = TextWrapping.Wrap });
            return;
        }
        foreach (var r in _rows)
        {
            var g = new Grid { Margin = new Thickness(0) };
            g.Background = ReferenceEquals(r, _focus) ? Ui.Res<Brush>("BrandSoft") : Brushes.Transparent;
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { Margin = new Thickness(12, 8, 8, 8), Cursor = Cursors.Hand };
            left.Children.Add(Ui.Text(r.Product.Name, 14, true));
            var data = DataOf(r);
            // The info line joins the barcode (or "barkod yok"), the label price with the old
            // price when discounted, and the stock for tracked piece products. The null stock
            // entry is dropped by Where.
            var info = string.Join(" · ", new[]
            {
                r.Product.Barcode is { Length: > 0 } b ? b : "barkod yok",
                data[LabelField.Price] + (r.Discounted is not null ? " (eski " + data[LabelField.OldPrice] + ")" : ""),
                r.Product.Unit == UnitType.Piece && !r.Product.NoStockTracking ? $"stok {r.Product.Stock:0.##}" : null,
            }.Where(x => x is not null));
            left.Children.Add(Ui.Text(info, 12.5, false, "InkSoft"));
            // Validation runs only when both a template and a printer are selected, because the
            // checks use the printer's DPI. The first blocking problem is shown ahead of any
            // warning, and only one message is shown per row.
            if (Tpl is { } tp && Prn is { } pr)
            {
                var probs = LabelValidation.Check(LabelDesign.From(tp), data, pr.Dpi);
                var block = probs.FirstOrDefault(p => p.Blocking);
                if (block is not null)
                    left.Children.Add(Ui.Text("✗ " + block.Message, 12, true, "Danger"));
                else
                {
                    var warn = probs.FirstOrDefault();
                    if (warn is not null) left.Children.Add(Ui.Text("⚠ " + warn.Message, 12, false, "Amber"));
                }
            }
            var rr = r;
            // Clicking the row text moves the highlight and the preview to that row.
            left.MouseLeftButtonDown += (_, _) => { _focus = rr; BuildList(); Refresh(); };
            g.Children.Add(left); Grid.SetColumn(left, 0);

            var qty = new TextBox
            {
                Text = r.Copies.ToString(), Width = 88, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right,
                Margin = new Thickness(0, 0, 8, 0)
            };
            AutomationProperties.SetName(qty, r.Product.Name + " etiket adedi");
            // The count is saved when the box loses focus, not on each keystroke. Invalid text
            // falls back to the current Copies. Only Refresh runs, because the other row controls
            // do not need to change.
            qty.LostFocus += (_, _) =>
            {
                if (int.TryParse(qty.Text, out var n) && n >= 0 && n <= 999) { rr.Copies = n; Refresh(); }
                else { qty.Text = rr.Copies.ToString(); Say("Adet 0–999 arasında olmalı.", true); }
            };
            // Enter moves focus to the next control, which raises LostFocus and so saves the
            // value.
            qty.KeyDown += (_, e) => { if (e.Key == Key.Enter) qty.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); };
            Grid.SetColumn(qty, 1); g.Children.Add(qty);

            var sil = new Button { Content = "Kaldır", Style = Ui.Res<Style>("LinkBtn"), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            // When the focused row is removed, focus moves to the first remaining row, or to null
            // if the list is now empty.
            sil.Click += (_, _) => { _rows.Remove(rr); if (ReferenceEquals(_focus, rr)) _focus = _rows.FirstOrDefault(); BuildList(); Refresh(); };
            Grid.SetColumn(sil, 2); g.Children.Add(sil);

            _list.Children.Add(new Border { BorderBrush = Ui.Res<Brush>("RowLine"), BorderThickness = new Thickness(0, 0, 0, 1), Child = g });
        }
    }

    private void Refresh()
    {
        // Rows with 0 copies add nothing to the label total and are also left out of the product
        // count.
        var toplam = _rows.Sum(r => r.Copies);
        _sum.Text = $"{_rows.Count(r => r.Copies > 0)} ürün · {toplam} etiket";
        // Printing is enabled only with at least one label, a selected template and a selected
        // printer.
        _print.IsEnabled = toplam > 0 && Tpl is not null && Prn is not null;
        // This message replaces any earlier status text each time Refresh runs without a printer.
        if (Prn is null) Say("Etiket yazıcısı tanımlı değil: “Yazıcı ayarları” ile ekleyin (Ayarlar → Cihazlar → Barkod Etiket Yazıcıları).", true);

        var tp = Tpl;
        if (tp is not null)
        {
            var r = _focus ?? _rows.FirstOrDefault();
            if (r is not null)
            {
                // Rendering uses the printer's DPI, or 203 when no printer is selected, so the
                // preview matches what would be sent.
                var bmp = LabelRenderer.Render(LabelDesign.From(tp), DataOf(r), Prn?.Dpi ?? 203).Bitmap;
                _preview.Source = LabelRenderer.ToBitmapSource(bmp);
                // Example: a 50×30 mm template shows at 350×210. A 100×50 mm template would be 700
                // wide, so it is capped to 380 and its height scaled to 190.
                _preview.Width = Math.Min(380, tp.WidthMm * 7);
                _preview.Height = _preview.Width * tp.HeightMm / tp.WidthMm;
                return;
            }
        }
        // The preview is cleared when there is no template or the list has no rows.
        _preview.Source = null;
    }

    /// <summary>
    /// Builds the print list in row order, leaving out rows with 0 copies. Each item carries its
    /// label data, copy count and product name.
    /// </summary>
    private List<LabelPrinting.Item> Items()
        => _rows.Where(r => r.Copies > 0).Select(r => new LabelPrinting.Item(DataOf(r), r.Copies, r.Product.Name)).ToList();

    private async Task PrintAsync()
    {
        if (Tpl is not { } t || Prn is not { } p) return;
        var d = LabelDesign.From(t);
        var items = Items();
        // The precheck, which includes the license gate, returns an error message or null. A
        // message stops the print before any confirmation dialog is shown.
        var hata = LabelPrinting.Precheck(_gate, d, items, p);
        if (hata is not null) { Say(hata, true); return; }
        var toplam = items.Sum(i => i.Copies);
        // Only an explicit false result from the dialog cancels the print.
        if (new PromptWindow("Yazdırmayı onayla", $"{items.Count} ürün için toplam {toplam} etiket “{p.Name}” yazıcısına gönderilecek.\n" +
            $"Şablon: {t.Name} ({t.WidthMm:0.#}×{t.HeightMm:0.#} mm) · {p.Dpi} DPI\n\nOnaylıyor musunuz?") { Owner = this }.ShowDialog() == false) return;

        // The button stays disabled while sending, so a second click cannot start another job.
        _print.IsEnabled = false;
        Say("Gönderiliyor…", false);
        var sonuc = await LabelPrinting.PrintAsync(p, d, items, _transport);
        Say(sonuc.Message, !sonuc.Sent);
        // The log records the label count reported by the send result. On failure it records the
        // result's message. An exception while logging is swallowed, so it does not change the
        // reported print result.
        try { await _svc.LogPrintAsync(_user?.Id, t.Name, p.Name, items.Count, sonuc.Labels, sonuc.Sent, sonuc.Sent ? "gönderildi" : sonuc.Message); }
        catch { /* günlük yazılamasa da baskı sonucu geçerli */ }
        _print.IsEnabled = true;
    }

    private void Pdf()
    {
        // A PDF needs only a template. Without a printer it renders at 203 DPI.
        if (Tpl is not { } t) return;
        var items = Items();
        if (items.Count == 0) return;
        var d = LabelDesign.From(t);
        var dpi = Prn?.Dpi ?? 203;
        var sayfalar = new List<MonoBitmap>();
        foreach (var it in items)
        {
            var bmp = LabelRenderer.Render(d, it.Data, dpi).Bitmap;
            // Each copy adds the same bitmap again, and the page total is capped at 500 across all
            // items. Example: items with 300 and 400 copies give 300 + 200 pages.
            for (var i = 0; i < it.Copies && sayfalar.Count < 500; i++) sayfalar.Add(bmp);
        }
        // Files go to a folder under My Documents, which is created if it does not exist yet.
        var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CalleLix Etiketleri");
        Directory.CreateDirectory(klasor);
        // The file name carries a timestamp to the second, so separate exports do not overwrite
        // each other.
        var yol = Path.Combine(klasor, $"etiketler-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
        File.WriteAllBytes(yol, LabelPdf.Build(d.WidthMm, d.HeightMm, sayfalar));
        Say($"PDF kaydedildi ({sayfalar.Count} sayfa{(sayfalar.Count == 500 ? ", ilk 500 etiket" : "")}): {yol}", false);
        // The file is opened with the shell's default PDF handler. Any failure is ignored, since
        // the file is already saved and its path is shown.
        try { Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Shows a status message, coloured as an error when err is true and as muted text otherwise.
    /// </summary>
    private void Say(string s, bool err) { _status.Text = s; _status.Foreground = Ui.Res<Brush>(err ? "Danger" : "InkSoft"); }

    private static TextBlock Caption(string s) => new() { Text = s, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Foreground = Ui.Res<Brush>("InkSoft") };
}
