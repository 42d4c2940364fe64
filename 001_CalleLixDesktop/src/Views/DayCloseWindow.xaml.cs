/*
 * Builds the end-of-day close confirmation dialog in code. It shows a read-only summary from the
 * DayReport: sale count, net sales split by cash, card and account, refunds, account collections,
 * and expected versus counted cash with the difference. Any warnings appear in an amber box.
 * Nothing is validated here; confirming only stores the optional note in Note and sets
 * DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

public sealed class DayCloseWindow : Window
{
    public string? Note { get; private set; }

    public DayCloseWindow(DayReport r)
    {
        Ui.Base(this, "Gün sonu kapanışı", 520);
        var sp = new StackPanel { Margin = new Thickness(24) };
        sp.Children.Add(Ui.Text("Gün sonu kapanışı", 19, bold: true));
        sp.Children.Add(Ui.Text($"{r.BusinessName} · {r.PeriodText}", 13.5, brush: "InkSoft"));
        sp.Children.Add(new Border { Height = 1, Background = Ui.Res<Brush>("Line"), Margin = new Thickness(0, 12, 0, 4) });

        // İş günü özeti: neyi kapattığınızı okuyarak görün.
        void Row(string label, string value, bool strong = false, string? brush = null)
        {
            // The value is docked right and added before the label, so the label, as the last
            // child, fills the remaining width on the left.
            var row = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
            var v = Ui.Text(value, strong ? 17 : 14.5, bold: strong, brush: brush);
            DockPanel.SetDock(v, Dock.Right);
            row.Children.Add(v);
            row.Children.Add(Ui.Text(label, 13.5, bold: strong, brush: strong ? null : "InkSoft"));
            sp.Children.Add(row);
        }
        Row("Tamamlanan satış", r.SaleCount.ToString());
        Row("Net satış", Fmt.M(r.NetSales), strong: true);
        Row("  nakit / kart / veresiye", $"{Fmt.M(r.CashSales)} / {Fmt.M(r.CardSales)} / {Fmt.M(r.AccountSales)}");
        Row("İadeler", Fmt.M(r.RefundTotal));
        // Cash and card collections are shown as one sum on a line kept apart from sales.
        Row("Cari tahsilat (satış değildir)", Fmt.M(r.CashCollections + r.CardCollections));
        sp.Children.Add(new Border { Height = 1, Background = Ui.Res<Brush>("Line"), Margin = new Thickness(0, 10, 0, 4) });
        Row("Beklenen kapanış nakdi", Fmt.M(r.ExpectedCash), strong: true);
        // A missing count (null CountedCash) is shown as text instead of as zero.
        Row("Sayılan nakit", r.CountedCash is decimal cc ? Fmt.M(cc) : "sayım eksik");
        // Only a negative difference is drawn in the Danger colour; a surplus uses the default
        // brush.
        Row("Kasa farkı", r.CashDifference is decimal cd ? Fmt.M(cd) : "—",
            brush: r.CashDifference is decimal x && x < 0 ? "Danger" : null);
        // The warning box is added only when there is at least one warning.
        if (r.Warnings.Count > 0)
        {
            var warn = new Border { Background = Ui.Res<Brush>("AmberSoft"), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 12, 0, 0) };
            var ws = new StackPanel();
            foreach (var w in r.Warnings)
                ws.Children.Add(Ui.Text("• " + w, 12.5, bold: true));
            warn.Child = ws;
            sp.Children.Add(warn);
        }
        var note = Form.Field(sp, "Kapanış notu (isteğe bağlı)", hint: "ör. gün sorunsuz kapandı");
        sp.Children.Add(Ui.Text(
            "Bir iş günü yalnızca bir kez kapatılır. Kapanış kaydı sonradan değiştirilemez; " +
            "bu güne sonradan düşen işlemler raporda ayrıca bildirilir.",
            12, brush: "InkSoft"));
        Form.Buttons(sp, "Günü kapat").Item2.Click += (_, _) =>
        {
            // A blank note becomes null; otherwise it is trimmed.
            Note = string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim();
            DialogResult = true;
        };
        Content = sp;
    }
}
