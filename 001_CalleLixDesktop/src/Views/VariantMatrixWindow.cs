/*
 * Shows an existing variant group as a colour-by-size grid of stock and barcode, lets the user add
 * colours or sizes to it, and can request labels for its products. The matrix is loaded from
 * IVariantService when the window is Loaded and kept in _m, which Render turns into grid cells.
 * AddAsync sends the new values to the service, replaces _m with the returned matrix and
 * re-renders. Until the load finishes _m is null, so printing does nothing and Render shows a
 * not-found title. Printing only collects product ids into PrintRequested and closes with
 * DialogResult true; the caller prints after the window is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CalleLix.Application;

namespace CalleLix.Desktop.Views;

// Varyant tablosu: renkler satırlarda, bedenler sütunlarda. Hücre = stok +
// barkod; eksik kombinasyon "yok" olarak görünür.
public sealed class VariantMatrixWindow : Window
{
    private readonly IVariantService _svc;
    private readonly Guid _group;
    private readonly Guid? _user;
    private readonly string _sizeLabel;
    /// <summary>
    /// Current matrix; null before loading completes, and after a load that returns null.
    /// </summary>
    private VariantMatrix? _m;
    private readonly Grid _grid = new() { Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock _title = Ui.Text("", 20, true);
    private readonly TextBlock _sum = Ui.Text("", 13, false, "InkSoft");
    private readonly TextBlock _status = Ui.Text("", 13, false, null);
    private readonly TextBox _addColors = new() { MinWidth = 180, MinHeight = 36 };
    private readonly TextBox _addSizes = new() { MinWidth = 140, MinHeight = 36 };

    // Kullanıcı etiket basmayı istediyse ürün kimlikleri; pencere kapandıktan
    // sonra çağıran basar (modal pencereden yazıcı diyaloğu açılmaz).
    public List<Guid> PrintRequested { get; } = new();

    public VariantMatrixWindow(IVariantService svc, Guid groupId, string sizeLabel,
                               Guid? user, bool canPrintLabels)
    {
        _svc = svc; _group = groupId; _user = user; _sizeLabel = sizeLabel;
        Ui.Base(this, "Varyant tablosu", 920);
        System.Windows.Automation.AutomationProperties.SetName(_addColors, "Eklenecek renkler");
        System.Windows.Automation.AutomationProperties.SetName(_addSizes, "Eklenecek bedenler");

        var p = new StackPanel { Margin = new Thickness(24) };
        p.Children.Add(_title);
        p.Children.Add(_sum);
        // The grid scrolls both ways so many sizes or colours stay inside the 460 px area.
        p.Children.Add(new ScrollViewer
        {
            Content = _grid,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 460
        });

        var add = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        add.Children.Add(Ui.Text("Yeni renk: ", 13));
        add.Children.Add(_addColors);
        add.Children.Add(Ui.Text("  Yeni " + sizeLabel.ToLowerInvariant() + ": ", 13));
        add.Children.Add(_addSizes);
        var addBtn = Ui.Btn("Ekle", "GhostBtn");
        addBtn.Click += async (_, _) => await AddAsync();
        add.Children.Add(addBtn);
        p.Children.Add(add);
        p.Children.Add(_status);

        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var printBtn = Ui.Btn("Tüm varyantların etiketini yazdır", "GhostBtn");
        // Without label capability the button is disabled and its tooltip names the module it
        // needs.
        printBtn.IsEnabled = canPrintLabels;
        printBtn.ToolTip = canPrintLabels ? "Her varyant kendi barkoduyla basılır"
                                          : "Barkod ve Etiket Tasarımcısı ek modülü gerekir";
        printBtn.Click += (_, _) =>
        {
            if (_m is not null)
            {
                // Only active cells are queued, and the dialog closes only when a matrix is
                // loaded; before that the click is ignored.
                PrintRequested.AddRange(_m.Cells.Where(c => c.IsActive).Select(c => c.ProductId));
                DialogResult = true;
            }
        };
        var close = Ui.Btn("Kapat", "Btn");
        close.Click += (_, _) => DialogResult = false;
        bar.Children.Add(printBtn); bar.Children.Add(close);
        p.Children.Add(bar);

        Content = p;
        // The service is called after the window is shown, then the grid is drawn from its result.
        Loaded += async (_, _) => { _m = await _svc.MatrixAsync(_group); Render(); };
    }

    private void Render()
    {
        // Rows, columns and children are cleared first, so repeated renders after AddAsync never
        // stack old cells.
        _grid.Children.Clear(); _grid.RowDefinitions.Clear(); _grid.ColumnDefinitions.Clear();
        if (_m is null) { _title.Text = "Varyant grubu bulunamadı"; return; }

        _title.Text = _m.BaseName;
        // Stock uses "0.###": up to three decimals with trailing zeros dropped, so 5.000 shows as
        // 5.
        _sum.Text = $"{_m.Cells.Count} kombinasyon · toplam stok {_m.TotalStock:0.###} · satırlar renk, sütunlar {_sizeLabel.ToLowerInvariant()}";

        // Column 0 holds colour headers; each size gets a star column at least 118 px wide.
        _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        foreach (var _ in _m.Sizes)
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 118 });

        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 holds size headers shifted one column right; an empty size name shows as a dash.
        for (int c = 0; c < _m.Sizes.Length; c++)
            Put(Head(_m.Sizes[c].Length == 0 ? "—" : _m.Sizes[c]), 0, c + 1);

        // Colour r goes to grid row r + 1 and size c to column c + 1, so 2 colours × 3 sizes give
        // 3 rows and 4 columns.
        for (int r = 0; r < _m.Colors.Length; r++)
        {
            _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Put(Head(_m.Colors[r].Length == 0 ? "—" : _m.Colors[r]), r + 1, 0);
            for (int c = 0; c < _m.Sizes.Length; c++)
            {
                // A missing combination comes back as null and is drawn as "yok" on the Paper
                // background.
                var cell = _m.At(_m.Colors[r], _m.Sizes[c]);
                var border = new Border
                {
                    BorderBrush = Ui.Res<System.Windows.Media.Brush>("Line"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(3),
                    Background = cell is null ? Ui.Res<System.Windows.Media.Brush>("Paper")
                                 : cell.Stock <= 0 ? Ui.Res<System.Windows.Media.Brush>("AmberSoft")
                                 : System.Windows.Media.Brushes.White
                };
                var sp = new StackPanel();
                if (cell is null)
                {
                    sp.Children.Add(Ui.Text("yok", 12, false, "InkSoft"));
                }
                else
                {
                    sp.Children.Add(Ui.Text($"Stok {cell.Stock:0.###}", 14, true));
                    sp.Children.Add(new TextBlock
                    {
                        Text = cell.Barcode ?? "barkod yok",
                        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                        FontSize = 11.5, Foreground = Ui.Res<System.Windows.Media.Brush>("InkSoft")
                    });
                    // Inactive variants stay visible but are marked, and they are left out of
                    // label printing.
                    if (!cell.IsActive) sp.Children.Add(Ui.Text("pasif", 11, false, "InkSoft"));
                    // The screen-reader name is set only for existing cells, combining colour,
                    // size and stock.
                    System.Windows.Automation.AutomationProperties.SetName(border, $"{cell.Color} {cell.Size} stok {cell.Stock:0.###}");
                }
                border.Child = sp;
                Put(border, r + 1, c + 1);
            }
        }
    }

    private static TextBlock Head(string s) => new()
    {
        Text = s, FontWeight = System.Windows.FontWeights.SemiBold,
        Margin = new Thickness(6, 4, 10, 4), VerticalAlignment = System.Windows.VerticalAlignment.Center
    };
    private void Put(UIElement e, int r, int c) { Grid.SetRow(e, r); Grid.SetColumn(e, c); _grid.Children.Add(e); }

    private async Task AddAsync()
    {
        _status.Text = "";
        // Status starts in the error colour; only the success path switches it to InkSoft.
        _status.Foreground = Ui.Res<System.Windows.Media.Brush>("Danger");
        try
        {
            // Cell count before the call, 0 if nothing is loaded, used to report how many
            // combinations the service added.
            var before = _m?.Cells.Count ?? 0;
            // Unlike creation, the split here uses only comma and semicolon as separators.
            _m = await _svc.AddAsync(_group,
                _addColors.Text.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries),
                _addSizes.Text.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries), _user);
            // Inputs are cleared only on success; after a PosException they keep the text for
            // correction.
            _addColors.Text = _addSizes.Text = "";
            Render();
            _status.Foreground = Ui.Res<System.Windows.Media.Brush>("InkSoft");
            // The added count is the difference in cells, e.g. 6 cells plus one colour over 3
            // sizes gives 9, reported as 3.
            _status.Text = $"{_m.Cells.Count - before} yeni kombinasyon eklendi; mevcut stoklar değişmedi.";
        }
        catch (PosException e) { _status.Text = e.Message; }
    }
}
