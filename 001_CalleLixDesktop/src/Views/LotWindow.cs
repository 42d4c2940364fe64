/*
 * Shows one product's lots with remaining quantity, days left and a status, and lets the user
 * receive a new lot, view a lot's movements and write off expired lots. The constructor builds a
 * fixed header and an entry form. RefreshAsync reloads the lots from ILotService and rebuilds the
 * rows; it runs on Loaded and after each successful receive or write-off. Those later calls pass
 * the affected lot's id so its movement list is drawn again after the rebuild. Say reports each
 * outcome of those actions in the shared _status line.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

/// Ürünün sahip olduğu lotlar, kalan miktarları ve son kullanma tarihleri.
/// Yeni lot girilir; süresi geçmiş lotlar fire olarak düşülür.
public sealed class LotWindow : Window
{
    readonly ILotService _lots;
    readonly Product _p;
    readonly Guid? _user;
    readonly TextBox _no = new() { MaxLength = 40 };
    /// <summary>
    /// Quantity starts at "1" and is reset to it after a successful receive; AddAsync parses it
    /// with Pane.Dec.
    /// </summary>
    readonly TextBox _qty = new() { Text = "1" };
    readonly TextBox _reason = new() { Text = "Son kullanma tarihi geçti", MaxLength = 120 };
    readonly DatePicker _exp = new() { SelectedDateFormat = DatePickerFormat.Short };
    readonly StackPanel _rows = new();
    readonly StackPanel _moves = new();
    readonly TextBlock _status = Ui.Text("");
    readonly TextBlock _title = Ui.Text("", 20, bold: true);

    public LotWindow(ILotService lots, Product p, Guid? user)
    {
        _lots = lots; _p = p; _user = user;
        Ui.Base(this, "Lot ve son kullanma tarihi", 860);
        AutomationProperties.SetName(_no, "Lot numarası");
        AutomationProperties.SetName(_qty, "Lot miktarı");
        AutomationProperties.SetName(_exp, "Son kullanma tarihi");

        var p1 = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        p1.Children.Add(_title);
        p1.Children.Add(Ui.Text(
            "Satışta en erken bitecek lot önce düşer. Süresi geçmiş lot satılmaz; fire olarak düşülür.",
            13, brush: "InkSoft"));

        // The header uses the same column ratios as each lot row in RefreshAsync, so headings line
        // up with their cells; the 200-wide Border in column 5 matches the width of each row's
        // action panel.
        var head = Pane.Cols(1.7, 1.9, 1.1, 1.2, 2.2, -1);
        string[] hh = ["Lot", "Son kullanma", "Kalan", "Kalan gün", "Durum"];
        for (int i = 0; i < 5; i++)
        {
            // Columns 2 and 3 (remaining, days left) are right-aligned with a right margin of 16,
            // the same as their data cells.
            var t = Pane.Cell(hh[i], 12.5, true, "InkSoft", i is 2 or 3 ? TextAlignment.Right : TextAlignment.Left);
            if (i is 2 or 3) t.Margin = new Thickness(0, 0, 16, 0);
            if (i == 4) t.Margin = new Thickness(8, 0, 0, 0);
            Pane.At(head, i, t);
        }
        Pane.At(head, 5, new Border { Width = 200 });
        p1.Children.Add(Pane.RowBorder(head, true, "SurfaceAlt"));
        p1.Children.Add(_rows);

        p1.Children.Add(Ui.Text("Lot girişi", 15, bold: true));
        ((FrameworkElement)p1.Children[^1]).Margin = new Thickness(0, 16, 0, 0);
        var form = Pane.Cols(2, 2, 1.3, -1);
        Pane.At(form, 0, Pane.Field("Lot numarası", _no, 42));
        Pane.At(form, 1, Pane.Field("Son kullanma tarihi (isteğe bağlı)", _exp, 42));
        Pane.At(form, 2, Pane.Field("Miktar", _qty, 42));
        var add = Ui.Btn("Lot ekle");
        add.VerticalAlignment = VerticalAlignment.Bottom;
        add.MinHeight = 42;
        add.Margin = new Thickness(8, 0, 0, 0);
        Pane.At(form, 3, add);
        // Gives each form field an 8-unit gap on the right; the add button is skipped because it
        // already has its own left margin.
        foreach (UIElement c in form.Children)
            if (c is FrameworkElement f && c != add) f.Margin = new Thickness(0, 0, 8, 0);
        p1.Children.Add(form);
        add.Click += async (_, _) => await AddAsync();
        p1.Children.Add(Pane.Field("Fire nedeni (süresi geçmiş lotu düşerken yazılır)", _reason, 42));

        p1.Children.Add(Ui.Text("Seçili lotun hareketleri", 15, bold: true));
        ((FrameworkElement)p1.Children[^1]).Margin = new Thickness(0, 16, 0, 4);
        p1.Children.Add(_moves);
        p1.Children.Add(_status);

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var close = Ui.Btn("Kapat");
        close.Click += (_, _) => Pane.Finish(this, true);
        actions.Children.Add(close);
        p1.Children.Add(actions);

        var sc = new ScrollViewer { Content = p1, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 700 };
        Content = sc;
        // Focus moves to the lot number box only after the first load finishes.
        Loaded += async (_, _) => { await RefreshAsync(); _no.Focus(); };
    }

    void Say(string s, bool err) { _status.Text = s; _status.Foreground = Ui.Res<Brush>(err ? "Danger" : "CashGreen"); }

    /// <summary>
    /// show is the id of a lot whose movements should be drawn after the rebuild. If it is null or
    /// not in the reloaded list, _moves is left as it was, because this method never clears it.
    /// </summary>
    async Task RefreshAsync(Guid? show = null)
    {
        var lots = await _lots.LotsAsync(_p.Id);
        _title.Text = $"{_p.Name} — lotlar";
        _rows.Children.Clear();
        if (lots.Count == 0)
        {
            // The message depends on TrackLots of the Product passed to the constructor; that
            // instance is not reloaded here.
            _rows.Children.Add(Pane.RowBorder(Ui.Text(
                _p.TrackLots ? "Stokta lot kalmadı." : "Bu ürün için lot kaydı yok. İlk lot girişiyle ürün lot takipli olur.",
                13.5, brush: "InkSoft"), false));
        }
        foreach (var l in lots)
        {
            var row = Pane.Cols(1.7, 1.9, 1.1, 1.2, 2.2, -1);
            Pane.At(row, 0, Pane.Cell(l.LotNo, 14, true));
            Pane.At(row, 1, Pane.Cell(l.ExpiryDate?.ToString("dd.MM.yyyy", Pane.Tr) ?? "SKT yok", 14));
            var rem = Pane.Cell(Pane.N(l.Remaining), 14, true, align: TextAlignment.Right);
            rem.Margin = new Thickness(0, 0, 16, 0);
            Pane.At(row, 2, rem);
            var days = Pane.Cell(l.DaysLeft?.ToString() ?? "—", 14, align: TextAlignment.Right);
            days.Margin = new Thickness(0, 0, 16, 0);
            Pane.At(row, 3, days);
            string status;
            string? tone;
            // Expired comes first. Otherwise a missing DaysLeft or more than 30 days gives
            // "Uygun", and 30 or fewer gives "Yaklaşıyor". For example, DaysLeft 31 gives green,
            // 30 gives amber and null gives green.
            if (l.Expired) { status = "Süresi geçti"; tone = "Danger"; }
            else if (l.DaysLeft is null or > 30) { status = "Uygun"; tone = "CashGreen"; }
            else { status = "Yaklaşıyor"; tone = "Amber"; }
            var st = Pane.Cell(status, 13.5, true, tone);
            st.Margin = new Thickness(8, 0, 0, 0);
            Pane.At(row, 4, st);
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Width = 200 };
            var hist = Pane.Small("Hareketler", "GhostBtn");
            hist.Width = 112;
            AutomationProperties.SetName(hist, $"Lot {l.LotNo} hareketleri");
            hist.Click += async (_, _) => await ShowMovesAsync(l);
            actions.Children.Add(hist);
            // Only expired lots get a write-off button.
            if (l.Expired)
            {
                var fire = Pane.Small("Fire", "GhostBtn");
                fire.Width = 70;
                AutomationProperties.SetName(fire, $"Lot {l.LotNo} fire");
                fire.Click += async (_, _) => await WriteOffAsync(l);
                actions.Children.Add(fire);
            }
            Pane.At(row, 5, actions);
            _rows.Children.Add(Pane.RowBorder(row, false, l.Expired ? "DangerSoft" : null));
        }
        if (show is { } id && lots.FirstOrDefault(x => x.LotId == id) is { } sl) await ShowMovesAsync(sl);
    }

    /// <summary>
    /// Clears and rebuilds the movement list for one lot. Positive quantities get an explicit "+";
    /// zero and negative values get no added prefix, so their text is whatever Pane.N returns.
    /// </summary>
    async Task ShowMovesAsync(LotInfo l)
    {
        _moves.Children.Clear();
        _moves.Children.Add(Ui.Text($"Lot {l.LotNo}", 13.5, true));
        foreach (var m in await _lots.MovementsAsync(l.LotId))
            _moves.Children.Add(Ui.Text(
                $"{m.At:dd.MM.yyyy HH:mm}  ·  {m.Kind}  ·  {(m.Quantity > 0 ? "+" : "")}{Pane.N(m.Quantity)}  ·  {m.Detail}",
                13, brush: "InkSoft"));
    }

    async Task AddAsync()
    {
        try
        {
            // An unparsable or non-positive quantity stops here with an error, before any service
            // call.
            if (!Pane.Dec(_qty.Text, out var q) || q <= 0) { Say("Miktar sıfırdan büyük olmalı.", true); return; }
            var lot = await _lots.ReceiveAsync(new LotReceipt(_p.Id, _no.Text, _exp.SelectedDate, q), _user);
            Say($"Lot {lot.LotNo} eklendi: {Pane.N(q)} adet.", false);
            // Fields are reset only after ReceiveAsync succeeds; on PosException they keep the
            // user's input for correction.
            _no.Text = "";
            _qty.Text = "1";
            _exp.SelectedDate = null;
            // Passing the new lot's id makes RefreshAsync show its movements right after the rows
            // are rebuilt.
            await RefreshAsync(lot.LotId);
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    async Task WriteOffAsync(LotInfo l)
    {
        try
        {
            // The reason text is read at click time, and the message reports the quantity the
            // service returns.
            var qty = await _lots.WriteOffExpiredAsync(l.LotId, _reason.Text, _user);
            Say($"Lot {l.LotNo}: {Pane.N(qty)} fire olarak stoktan düşüldü.", false);
            // Refreshing with the same lot id reloads that lot's movements after the write-off.
            await RefreshAsync(l.LotId);
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }
}
