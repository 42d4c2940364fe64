/*
 * Builds a window that lists expired lots and lots expiring within a chosen number of days, and
 * lets each expired lot be written off. The constructor lays out the fixed parts once.
 * RefreshAsync runs on Loaded, after each day-filter click and after each successful write-off; it
 * queries ILotService and rebuilds both lists from scratch. _days is shared between the filter
 * buttons and RefreshAsync, so the near-expiry query and its heading use the same day count.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using CalleLix.Application;

namespace CalleLix.Desktop.Views;

/// Son kullanma tarihi raporu: süresi geçmiş lotlar ve seçilen gün aralığında
/// süresi dolacak lotlar. Süresi geçmiş lot fire olarak stoktan düşülür.
public sealed class LotReportWindow : Window
{
    readonly ILotService _lots;
    readonly Guid? _user;
    /// <summary>
    /// Look-ahead starts at 30 days until a filter button replaces it; the buttons can only set 7,
    /// 15, 30 or 60.
    /// </summary>
    int _days = 30;
    readonly StackPanel _expired = new(), _near = new(), _filters = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
    /// <summary>
    /// The reason text is read at each write-off click, so edits apply to the next write-off
    /// without a refresh.
    /// </summary>
    readonly TextBox _reason = new() { Text = "Son kullanma tarihi geçti", MaxLength = 120 };
    readonly TextBlock _status = Ui.Text("");
    readonly TextBlock _nearTitle = Ui.Text("", 15, bold: true);
    readonly TextBlock _expTitle = Ui.Text("", 15, bold: true);

    public LotReportWindow(ILotService lots, Guid? user)
    {
        _lots = lots; _user = user;
        Ui.Base(this, "Son kullanma tarihi raporu", 780);

        var p = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        p.Children.Add(Ui.Text("Son kullanma tarihi raporu", 20, bold: true));
        p.Children.Add(_expTitle);
        ((FrameworkElement)p.Children[^1]).Margin = new Thickness(0, 14, 0, 4);
        p.Children.Add(_expired);
        p.Children.Add(Pane.Field("Fire nedeni", _reason, 42));
        p.Children.Add(_nearTitle);
        ((FrameworkElement)p.Children[^1]).Margin = new Thickness(0, 16, 0, 4);

        // Each iteration's d is a fresh variable, so every button's handler keeps its own day
        // count rather than the last one (60).
        foreach (int d in new[] { 7, 15, 30, 60 })
        {
            var b = Ui.Btn($"{d} gün", "GhostBtn");
            b.MinWidth = 80; b.MinHeight = 40;
            b.Margin = new Thickness(0, 0, 8, 0);
            AutomationProperties.SetName(b, $"{d} gün içinde");
            b.Click += async (_, _) => { _days = d; await RefreshAsync(); };
            _filters.Children.Add(b);
        }
        p.Children.Add(_filters);
        p.Children.Add(_near);
        p.Children.Add(_status);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var close = Ui.Btn("Kapat");
        close.Click += (_, _) => Pane.Finish(this, true);
        actions.Children.Add(close);
        p.Children.Add(actions);

        var sc = new ScrollViewer { Content = p, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 700 };
        Content = sc;
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Builds one five-column lot row. fire is set only when withFire is true, so callers that pass
    /// true can dereference it with the null-forgiving operator. The expiry cell is "Danger" for
    /// expired lots and "Amber" otherwise, and a lot with no expiry date gets an empty cell.
    /// Without a button, column 4 gets a 4-wide Border placeholder.
    /// </summary>
    static System.Windows.Controls.Grid Row(LotInfo l, bool withFire, out System.Windows.Controls.Button? fire)
    {
        var row = Pane.Cols(3.2, 1.6, 1.6, 1.2, -1);
        fire = null;
        Pane.At(row, 0, Pane.Cell(l.ProductName, 14, true));
        Pane.At(row, 1, Pane.Cell($"Lot {l.LotNo}", 14));
        Pane.At(row, 2, Pane.Cell(l.ExpiryDate?.ToString("dd.MM.yyyy", Pane.Tr) ?? "", 14, true, l.Expired ? "Danger" : "Amber"));
        Pane.At(row, 3, Pane.Cell(Pane.N(l.Remaining) + " adet", 14, align: TextAlignment.Right));
        if (withFire)
        {
            fire = Pane.Small("Fire", "GhostBtn");
            fire.Width = 70;
            AutomationProperties.SetName(fire, $"{l.ProductName} lot {l.LotNo} fire");
            Pane.At(row, 4, fire);
        }
        else Pane.At(row, 4, new Border { Width = 4 });
        return row;
    }

    async Task RefreshAsync()
    {
        // Both queries finish before any child is cleared, so the old lists stay on screen until
        // new data arrives.
        var expired = await _lots.ExpiredAsync();
        var near = await _lots.NearExpiryAsync(_days);
        _expTitle.Text = $"Süresi geçenler ({expired.Count})";
        _nearTitle.Text = $"Önümüzdeki {_days} gün içinde dolacaklar ({near.Count})";

        _expired.Children.Clear();
        _near.Children.Clear();
        if (expired.Count == 0)
            _expired.Children.Add(Pane.RowBorder(Ui.Text("Süresi geçmiş lot yok.", 13.5, brush: "InkSoft"), false));
        foreach (var l in expired)
        {
            var row = Row(l, true, out var fire);
            // The handler captures this row's lot l. On success it shows the returned quantity in
            // green and calls RefreshAsync, which rebuilds both lists and discards this button.
            // Only PosException is caught and shown in red.
            fire!.Click += async (_, _) =>
            {
                try
                {
                    var qty = await _lots.WriteOffExpiredAsync(l.LotId, _reason.Text, _user);
                    _status.Text = $"{l.ProductName} lot {l.LotNo}: {Pane.N(qty)} fire düşüldü.";
                    _status.Foreground = Ui.Res<Brush>("CashGreen");
                    await RefreshAsync();
                }
                catch (PosException ex) { _status.Text = ex.Message; _status.Foreground = Ui.Res<Brush>("Danger"); }
            };
            _expired.Children.Add(Pane.RowBorder(row, false, "DangerSoft"));
        }

        if (near.Count == 0)
            _near.Children.Add(Pane.RowBorder(Ui.Text("Bu aralıkta süresi dolacak lot yok.", 13.5, brush: "InkSoft"), false));
        foreach (var l in near)
        {
            // Near-expiry rows get no write-off button, so the out value, which is null here, is
            // discarded.
            _near.Children.Add(Pane.RowBorder(Row(l, false, out _), false));
        }
    }
}
