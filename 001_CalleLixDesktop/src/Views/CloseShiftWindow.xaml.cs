/*
 * Builds, in code, the dialog for closing a cashier's shift. It shows the expected cash from the
 * ShiftSummary and takes the counted amount, and each keystroke updates a coloured difference
 * line. Confirming requires a valid amount, plus a note when the difference is not zero. Counted
 * and Note are set, and DialogResult becomes true, only on that success path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

public sealed class CloseShiftWindow : Window
{
    /// <summary>
    /// A sentinel for text that is not empty but is unparsable or negative. It keeps that case
    /// apart from null, which means the box is empty.
    /// </summary>
    private const decimal Invalid = decimal.MinValue;

    public decimal Counted { get; private set; }
    public string? Note { get; private set; }

    public CloseShiftWindow(ShiftSummary s)
    {
        Ui.Base(this, "Kasayı kapat", 460);
        var sp = new StackPanel { Margin = new Thickness(24) };
        sp.Children.Add(Ui.Text("Kasayı kapat", 19, bold: true));
        // SpecifyKind only relabels OpenedAt as UTC without shifting it, so ToLocalTime then shows
        // it in local time.
        sp.Children.Add(Ui.Text($"{s.Cashier} · açılış {DateTime.SpecifyKind(s.OpenedAt, DateTimeKind.Utc).ToLocalTime():dd.MM.yyyy HH:mm}",
            13.5, brush: "InkSoft"));

        var grid = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var expected = Ui.Text(Fmt.M(s.ExpectedCash), 22, bold: true);
        DockPanel.SetDock(expected, Dock.Right);
        grid.Children.Add(expected);
        grid.Children.Add(Ui.Text("Kasada olması gereken nakit", 14, brush: "InkSoft"));
        sp.Children.Add(grid);

        var box = Pad.Amount(sp, "Sayılan nakit (₺)");
        sp.Children.Add(Pad.Numeric(box));
        var diff = Ui.Text("Kasadaki nakdi sayıp girin.", 15, bold: true, brush: "InkSoft");
        diff.Margin = new Thickness(0, 12, 0, 0);
        sp.Children.Add(diff);
        var note = Form.Field(sp, "Açıklama (fark varsa zorunlu)", hint: "ör. 10 TL para üstü hatası");
        var err = Ui.Text("", 13, bold: true, brush: "Danger");
        err.Margin = new Thickness(0, 8, 0, 0);
        sp.Children.Add(err);

        // Returns the rounded counted amount minus the expected cash. With 1500 expected, typing
        // 1490 gives -10 and the "eksik" line, while typing -5 gives Invalid.
        decimal? Difference()
        {
            if (Fmt.TryDec(box.Text, out var v) && v >= 0) return Money.Round(v - s.ExpectedCash);
            return box.Text.Trim().Length != 0 ? Invalid : null;
        }
        // Clears any earlier error on each edit and picks the message and brush from the current
        // difference.
        box.TextChanged += (_, _) =>
        {
            err.Text = "";
            var diffNow = Difference();
            (diff.Text, Brush? b) = diffNow == null ? ("Kasadaki nakdi sayıp girin.", Ui.Res<Brush>("InkSoft"))
                : diffNow == Invalid ? ("Geçerli bir tutar girin.", Ui.Res<Brush>("Danger"))
                : diffNow < 0 ? ("Kasa farkı: " + Fmt.M(diffNow.Value) + " (eksik)", Ui.Res<Brush>("Danger"))
                : diffNow == 0 ? ("Kasa farkı yok.", Ui.Res<Brush>("CashGreen"))
                : ("Kasa farkı: +" + Fmt.M(diffNow.Value) + " (fazla)", Ui.Res<Brush>("Amber"));
            diff.Foreground = b;
        };

        Form.Buttons(sp, "Kasayı kapat").Item2.Click += (_, _) =>
        {
            var c = Difference();
            // A difference is required for both the empty case and the Invalid case before
            // anything is saved.
            if (c == null || c == Invalid) { err.Text = "Sayılan nakdi girin."; return; }
            if (c != 0 && string.IsNullOrWhiteSpace(note.Text))
            { err.Text = "Kasa farkı var; nedenini açıklama alanına yazın."; note.Focus(); return; }
            // Rebuilds the counted amount from the difference: -10 + 1500 = 1490.
            Counted = Money.Round(c.Value + s.ExpectedCash);
            Note = string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim();
            DialogResult = true;
        };
        Content = sp;
        // Focuses the amount box once the window has loaded, so the user can type straight away.
        Loaded += (_, _) => box.Focus();
    }
}
