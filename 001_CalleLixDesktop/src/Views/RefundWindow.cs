/*
 * Builds a modal refund dialog for one sale, with a quantity box for each refundable line. For
 * serialised lines that box is filled from a serial picker. A running total is recomputed whenever
 * a quantity changes. The user also chooses restocking, a refund method and a required reason. The
 * confirm handler checks every non-blank quantity, gathers the positive ones into
 * RefundLineRequest items, then sets Result and closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CalleLix.Application;
using CalleLix.Desktop.Controls;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

public sealed class RefundWindow : Window
{
    /// <summary>
    /// Null unless confirmation succeeds; each successful confirm builds it with a fresh Guid.
    /// </summary>
    public RefundRequest? Result { get; private set; }

    public RefundWindow(Sale sale, IReadOnlyList<RefundableLine> lines, decimal paidOnAccount)
    {
        Ui.Base(this, "İade", 620);

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Ui.Text($"İade — satış #{sale.ReceiptSeq:D6}", 19, true));
        panel.Children.Add(Ui.Text("İade edilecek miktarları girin. Satış kaydı silinmez; iade ayrı bir işlem olarak saklanır.", 12.5, false, "InkSoft"));

        var boxes = new List<(RefundableLine Line, TextBox Qty)>();
        // Keyed by SaleLineId; holds the latest serial selection per serialised line and is read
        // back when the request is built.
        var serialPicks = new Dictionary<Guid, IReadOnlyList<SerialPick>>();
        var total = Ui.Text("", 16, true, "Brand");
        // Sums only quantities that parse and lie in (0, RefundableQty]; out-of-range entries are
        // left out of the preview silently but rejected on confirm.
        void Recalc()
        {
            decimal sum = 0;
            foreach (var (l, q) in boxes)
            {
                if (!Fmt.TryDec(q.Text, out var qty) || qty <= 0 || qty > l.RefundableQty) continue;
                // Refunding the whole remaining quantity pays LineTotal minus what was already
                // refunded, so rounding of earlier partial refunds is absorbed: with LineTotal 100
                // and SoldQty 3, refunding 1 gives Money.Round(100*1/3); if RefundedAmount is then
                // 33.33, refunding the other 2 gives 66.67.
                sum += qty == l.RefundableQty ? l.LineTotal - l.RefundedAmount : Money.Round(l.LineTotal * qty / l.SoldQty);
            }
            total.Text = $"İade tutarı: {Fmt.M(sum)}";
        }

        var rows = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var l in lines)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(Ui.Text(l.Name, 14.5, true));
            info.Children.Add(Ui.Text($"Satılan {l.SoldQty.ToString("0.###", Fmt.Tr)} · iade edilebilir {l.RefundableQty.ToString("0.###", Fmt.Tr)} · {Fmt.M(l.LineTotal)}", 12.5, false, "InkSoft"));

            // Lines with nothing left to refund get a disabled box and button.
            var qty = new TextBox { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.SemiBold, Tag = "0", IsEnabled = l.RefundableQty > 0 };
            Grid.SetColumn(qty, 1);
            var maxBtn = new Button
            {
                Content = l.IsSerial ? "Seri seç" : "Tümü",
                Style = Ui.Res<Style>("GhostBtn"), MinHeight = 44,
                Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(6, 0, 6, 0), Focusable = false,
                IsEnabled = l.RefundableQty > 0
            };
            Grid.SetColumn(maxBtn, 2);
            if (l.IsSerial)
            {
                // A serialised line's quantity comes only from the picker, so typing is blocked.
                qty.IsReadOnly = true; qty.Focusable = false;
                var chosen = Ui.Text("", 12.5, true, "Brand");
                info.Children.Add(chosen);
                maxBtn.Click += (_, _) =>
                {
                    var picker = new SerialPickerWindow($"{l.Name} — iade edilecek seriler",
                        l.Serials, 0) { Owner = this };
                    // Cancelling the picker keeps any earlier selection and quantity.
                    if (picker.ShowDialog() != true || picker.Selected is null) return;
                    serialPicks[l.SaleLineId] = picker.Selected;
                    chosen.Text = "Seri no: " + string.Join(", ", picker.Selected.Select(s => s.Serial));
                    // Setting the text fires TextChanged, which refreshes the total.
                    qty.Text = picker.Selected.Count.ToString();
                };
            }
            else maxBtn.Click += (_, _) => qty.Text = l.RefundableQty.ToString("0.###", Fmt.Tr);
            qty.TextChanged += (_, _) => Recalc();

            grid.Children.Add(info);
            grid.Children.Add(qty);
            grid.Children.Add(maxBtn);
            rows.Children.Add(grid);
            boxes.Add((l, qty));
        }
        panel.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = System.Windows.Controls.PanningMode.VerticalOnly });

        var restock = new CheckBox { Content = "Ürünleri stoka geri al (hasarlı/satılamaz ürünlerde işareti kaldırın)", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(restock);

        panel.Children.Add(new TextBlock { Text = "İade şekli", Style = Ui.Res<Style>("FieldLabel") });
        // Defaults to Account when part of the sale was on credit, otherwise Cash.
        PaymentMethod method = paidOnAccount > 0 ? PaymentMethod.Account : PaymentMethod.Cash;
        var methods = new UniformGrid { Rows = 1 };
        var buttons = new List<(PaymentMethod M, Button B)>();
        void Select(PaymentMethod m)
        {
            method = m;
            foreach (var (mm, b) in buttons) b.Style = Ui.Res<Style>(mm == m ? "Btn" : "GhostBtn");
        }
        foreach (var (m, label) in new[] { (PaymentMethod.Cash, "Nakit"), (PaymentMethod.CardExternalManual, "Kart (harici)"), (PaymentMethod.Account, "Cari hesaba") })
        {
            // The account option is offered only when something was paid on account.
            if (m == PaymentMethod.Account && paidOnAccount <= 0) continue;
            var b = new Button { Content = label, Focusable = false, Margin = new Thickness(0, 0, 6, 0) };
            b.Click += (_, _) => Select(m);
            buttons.Add((m, b)); methods.Children.Add(b);
        }
        panel.Children.Add(methods);
        // Highlights the default method once all buttons exist.
        Select(method);
        if (paidOnAccount > 0)
            panel.Children.Add(Ui.Text($"Bu satışın {Fmt.M(paidOnAccount)} tutarı veresiyedir; o kısım cari hesaba iade edilir (müşterinin borcu düşer).", 12.5, false, "InkSoft"));

        var reason = Form.Field(panel, "İade nedeni (zorunlu)", "", "ör. hasarlı ürün, müşteri vazgeçti");
        total.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(total);
        var err = Ui.Text("", 13, true, "Danger");
        panel.Children.Add(err);
        // Any edit to the reason clears the previous error message.
        reason.TextChanged += (_, _) => err.Text = "";
        Form.Buttons(panel, "İadeyi tamamla").Item2.Click += (_, _) =>
        {
            var added = new List<RefundLineRequest>();
            foreach (var (l, q) in boxes)
            {
                // A blank box means the line is not refunded.
                if (string.IsNullOrWhiteSpace(q.Text)) continue;
                // Negative or over-limit values abort the whole confirm with a per-line message;
                // zero passes but adds nothing.
                if (!Fmt.TryDec(q.Text, out var qty) || qty < 0 || qty > l.RefundableQty)
                {
                    err.Text = $"“{l.Name}” için en fazla {l.RefundableQty.ToString("0.###", Fmt.Tr)} iade edilebilir."; return;
                }
                // The restock checkbox applies to all lines alike; serial ids go only with
                // serialised lines and are null if no pick was made.
                if (qty > 0) added.Add(new RefundLineRequest(l.SaleLineId, qty, restock.IsChecked == true,
                    l.IsSerial ? serialPicks.GetValueOrDefault(l.SaleLineId)?.Select(s => s.Id).ToList() : null));
            }
            // Quantity is checked before the reason, so an empty form reports the missing quantity
            // first.
            if (added.Count == 0) { err.Text = "İade edilecek miktarı girin."; return; }
            if (string.IsNullOrWhiteSpace(reason.Text)) { err.Text = "İade nedeni gerekli."; reason.Focus(); return; }
            Result = new RefundRequest(Guid.NewGuid(), sale.Id, added, method, reason.Text.Trim());
            DialogResult = true;
        };
        Content = panel;
        Recalc();
    }
}
