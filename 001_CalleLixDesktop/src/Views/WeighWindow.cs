/*
 * A WPF dialog, with its layout built in code, that watches a weighing session and lets the user
 * add the reading or back out. The constructor builds the layout and wires the events. On Loaded
 * the window polls once, then a 300 ms DispatcherTimer keeps calling TickAsync, which awaits the
 * session's PollAsync and passes the returned WeighState to Show for repainting. The _busy flag
 * keeps polls from overlapping. Confirming calls the session's Commit and stores the outcome in
 * Result. Closing without a stored result cancels the session, so each way out ends in either a
 * commit or a cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

/// <summary>The weighing window. It polls the scale of the weighing session and shows the live
/// weight; the price is repainted on every poll, and the confirm button is live ONLY when the
/// session says the reading can be added. ESC cancels.</summary>
/// <remarks>The weight is shown in a monospace face.</remarks>
public sealed class WeighWindow : Window
{
    private readonly WeighingSession _s;
    private readonly TextBlock _weight, _stable, _conn, _total, _msg;
    private readonly Border _connDot, _stableChip;
    private readonly Button _ok;
    /// <summary>
    /// Each tick starts a poll. The timer runs from the first Loaded poll until the window closes.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Set while a poll is being awaited, so a tick that fires during that await returns at once
    /// instead of starting a second PollAsync.
    /// </summary>
    private bool _busy;

    /// <summary>The committed weighing, or <c>null</c> if the dialog was cancelled.</summary>
    public WeighResult? Result { get; private set; }

    /// <param name="session">A weighing session for the chosen product.</param>
    public WeighWindow(WeighingSession session)
    {
        _s = session;
        var p = session.Product;
        Ui.Base(this, "Tartım", width: 480);

        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 22) };
        root.Children.Add(Ui.Text("Tartım", 19, true));
        var nameText = Ui.Text(p.Name, 15);
        nameText.Margin = new Thickness(0, 2, 0, 0);
        root.Children.Add(nameText);

        // connection state — never mistaken for a zero weight
        var connRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        _connDot = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center, Background = Ui.Res<Brush>("InkSoft") };
        _conn = Ui.Text("Terazi okunuyor…", 12.5, brush: "InkSoft");
        _conn.Margin = new Thickness(8, 0, 0, 0);
        _conn.TextWrapping = TextWrapping.NoWrap;
        _conn.TextTrimming = TextTrimming.CharacterEllipsis;
        connRow.Children.Add(_connDot);
        connRow.Children.Add(_conn);
        root.Children.Add(connRow);

        // the weight — the hero, in the monospace face
        var card = new Border
        {
            Background = Ui.Res<Brush>("SurfaceAlt"), BorderBrush = Ui.Res<Brush>("Line"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 12, 18, 14), Margin = new Thickness(0, 10, 0, 0),
        };
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _weight = new TextBlock
        {
            Text = "—", FontSize = 50, FontWeight = FontWeights.SemiBold,
            FontFamily = new FontFamily("Consolas"), Foreground = Ui.Res<Brush>("Ink"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _stableChip = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center, Background = Ui.Res<Brush>("AmberSoft"),
        };
        _stable = new TextBlock { Text = "BEKLENİYOR", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Ui.Res<Brush>("Amber") };
        _stableChip.Child = _stable;
        Grid.SetColumn(_stableChip, 1);
        g.Children.Add(_weight);
        g.Children.Add(_stableChip);
        card.Child = g;
        root.Children.Add(card);

        // per-unit price and total
        var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition());
        // Only gram products read "g"; every other unit is labelled and priced per kilogram.
        var unitWord = p.Unit == UnitType.Gram ? "g" : "kg";
        var priceCol = new StackPanel();
        priceCol.Children.Add(Ui.Text(unitWord == "g" ? "Gram fiyatı" : "Kilogram fiyatı", 12, brush: "InkSoft"));
        priceCol.Children.Add(Ui.Text(Fmt.M(p.SalePrice) + " / " + unitWord, 18, true));
        var totalCol = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        totalCol.Children.Add(new TextBlock { Text = "Tutar", FontSize = 12, Foreground = Ui.Res<Brush>("InkSoft"), HorizontalAlignment = HorizontalAlignment.Right });
        _total = new TextBlock { Text = "—", FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = Ui.Res<Brush>("Brand"), HorizontalAlignment = HorizontalAlignment.Right };
        totalCol.Children.Add(_total);
        Grid.SetColumn(totalCol, 1);
        row.Children.Add(priceCol);
        row.Children.Add(totalCol);
        root.Children.Add(row);

        // the status line, below the numbers
        _msg = Ui.Text("", 13, true, "InkSoft");
        _msg.Margin = new Thickness(0, 12, 0, 0);
        _msg.MinHeight = 36;
        root.Children.Add(_msg);

        // Checked once, at construction, so the simulator warning stays for the whole dialog.
        if (session.Scale.IsSimulator)
        {
            var sim = Ui.Text("SİMÜLATÖR — gerçek ağırlık değildir; yalnızca deneme ve eğitim içindir.", 12, true, "Amber");
            sim.Margin = new Thickness(0, 4, 0, 0);
            root.Children.Add(sim);
        }

        var btns = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        btns.ColumnDefinitions.Add(new ColumnDefinition());
        btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        // The cancel button takes one star, a fixed 10-pixel gap follows, and the confirm button
        // gets 1.4 stars, so it is the wider of the two.
        btns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });

        var cancel = new Button { Content = "Vazgeç", Style = Ui.Res<Style>("GhostBtn"), MinHeight = 56, FontSize = 16, IsCancel = true };
        // Setting DialogResult closes the window. The Closed handler then finds Result still null
        // and calls Cancel on the session once more.
        cancel.Click += (_, _) => { _s.Cancel(); DialogResult = false; };

        // Starts disabled and only Show turns it on. Because IsDefault is set, Enter triggers it,
        // but only while it is enabled.
        _ok = new Button { Content = "Sepete ekle", Style = Ui.Res<Style>("CashBtn"), MinHeight = 56, FontSize = 17, IsEnabled = false, IsDefault = true };
        System.Windows.Automation.AutomationProperties.SetName(_ok, "Sepete ekle");
        Grid.SetColumn(_ok, 2);
        _ok.Click += (_, _) =>
        {
            // When Commit returns null the window stays open and Result stays null, so polling
            // continues.
            var res = _s.Commit();
            if (res is not null) { Result = res; DialogResult = true; }
        };

        btns.Children.Add(cancel);
        btns.Children.Add(_ok);
        root.Children.Add(btns);

        Content = root;

        _timer.Tick += async (_, _) => await TickAsync();
        // Polling right away paints a real state on first display instead of leaving the dashes
        // for 300 ms. The timer starts only after that first poll.
        Loaded += async (_, _) => { await TickAsync(); _timer.Start(); };
        // Covers every way the window can close, including ESC, the title-bar close button and a
        // cancel click. Unless a commit stored a result, the session is cancelled.
        Closed += (_, _) => { _timer.Stop(); if (Result is null) _s.Cancel(); };
    }

    /// <summary>One poll of the scale, repainted on the dispatcher thread.</summary>
    private async Task TickAsync()
    {
        // Skips the tick while an earlier poll is still pending or after the session has been
        // cancelled.
        if (_busy || _s.Cancelled) return;
        _busy = true;
        try
        {
            var st = await _s.PollAsync();
            Show(st);
        }
        finally { _busy = false; }
    }

    /// <summary>Repaints the window from a weighing-session state.</summary>
    private void Show(WeighState st)
    {
        var p = _s.Product;
        // Green means a connected real scale, amber a connected simulator, and the danger colour
        // no connection.
        _connDot.Background = Ui.Res<Brush>(st.Connected
            ? (_s.Scale.IsSimulator ? "Amber" : "CashGreen")
            : "Danger");
        _conn.Text = (st.Connected ? "Bağlı · " : "Bağlantı yok · ") + _s.Scale.Name;
        _conn.Foreground = Ui.Res<Brush>(st.Connected ? "InkSoft" : "Danger");

        // A null Kg shows a dash. Otherwise the value has three decimals, so 1.25 becomes 1.250
        // with Fmt.Tr's separator, then " kg".
        _weight.Text = st.Kg is { } kg ? kg.ToString("0.000", Fmt.Tr) + " kg" : "—";
        _weight.Foreground = Ui.Res<Brush>(st.Connected ? "Ink" : "InkSoft");

        // the stable chip is a STATE, not a colour decoration
        var (chipBg, chipFg, word) = !st.Connected
            ? ("DangerSoft", "Danger", "BAĞLANTI YOK")
            : st.CanAdd
                ? ("BrandSoft", "CashGreen", "KARARLI")
                : st.Stable && st.Quantity is not null
                    ? ("AmberSoft", "Amber", "OTURUYOR")
                    : st.Kg is { } raw && raw >= 0.005m && !st.Stable
                        ? ("AmberSoft", "Amber", "KARARSIZ")
                        : ("AmberSoft", "Amber", "BEKLENİYOR");
        _stableChip.Background = Ui.Res<Brush>(chipBg);
        _stable.Foreground = Ui.Res<Brush>(chipFg);
        _stable.Text = word;

        _total.Text = st.Total is { } t ? Fmt.M(t) : "—";
        _msg.Text = st.Message;
        // An error colours the message red even when CanAdd is also true.
        _msg.Foreground = Ui.Res<Brush>(st.Error ? "Danger" : st.CanAdd ? "CashGreen" : "InkSoft");

        _ok.IsEnabled = st.CanAdd;
        // The quantity is added to the label only while adding is allowed. A gram product with a
        // quantity of 250 reads "Sepete ekle · 250 g", and a kilogram product with 0.5 reads
        // "Sepete ekle · 0.500 kg", using Fmt.Tr's decimal separator.
        _ok.Content = st.CanAdd && st.Quantity is { } q
            ? "Sepete ekle · " + q.ToString(p.Unit == UnitType.Gram ? "0" : "0.000", Fmt.Tr)
                + " " + (p.Unit == UnitType.Gram ? "g" : "kg")
            : "Sepete ekle";
    }
}
