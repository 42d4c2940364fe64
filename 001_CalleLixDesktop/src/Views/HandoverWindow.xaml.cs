/*
 * Builds the cash handover dialog entirely in code. The left column shows the expected cash and
 * takes the counted amount. The right column lists staff so the receiver can be picked, and takes
 * that person's PIN or password. Typing the count recomputes the shortage or surplus against the
 * shift's expected cash. The confirm button checks the count, the selection, the secret and, when
 * there is a difference, a note, then awaits the caller's verify callback. Only when that callback
 * returns a user are Counted, Note and Receiver set and DialogResult made true, so callers should
 * read them only after a true result.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

/// <summary>Kasayı devret. Sonuç: sayılan nakit + fark açıklaması + DEVRALAN personelin dokunmatik
/// listeden seçilip kendi PIN/şifresiyle doğruladığı kullanıcı.</summary>
public sealed class HandoverWindow : Window
{
    /// <summary>
    /// Holds the counted cash total, rebuilt from the difference plus expected cash; it is set only
    /// on a successful handover.
    /// </summary>
    public decimal Counted { get; private set; }
    public string? Note { get; private set; }
    public SessionUser? Receiver { get; private set; }

    /// <summary>
    /// The verify callback receives the chosen tile and the entered secret and returns either a
    /// user or an error message; the window never checks the secret itself.
    /// </summary>
    public HandoverWindow(ShiftSummary s, IReadOnlyList<LoginTile> staff,
        Func<LoginTile, string, Task<(SessionUser? User, string? Error)>> verify)
    {
        Ui.Base(this, "Kasayı devret", 820);

        var root = new Grid { Margin = new Thickness(24) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // --- Sol: devreden, beklenen, sayım tutarı ---
        var left = new StackPanel();
        left.Children.Add(Ui.Text("Kasayı devret", 19, bold: true));
        left.Children.Add(Ui.Text($"Devreden: {s.Cashier}", 13.5, brush: "InkSoft"));
        var expectedX = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var expectedAmt = Ui.Text(Fmt.M(s.ExpectedCash), 22, bold: true);
        DockPanel.SetDock(expectedAmt, Dock.Right);
        expectedX.Children.Add(expectedAmt);
        expectedX.Children.Add(Ui.Text("Kasada olması gereken nakit", 14, brush: "InkSoft"));
        left.Children.Add(expectedX);
        var box = Pad.Amount(left, "Sayılan nakit (₺)");
        left.Children.Add(Pad.Numeric(box, allowDecimal: true));
        var diff = Ui.Text("Kasadaki nakdi birlikte sayıp girin.", 14.5, bold: true, brush: "InkSoft");
        diff.Margin = new Thickness(0, 10, 0, 0);
        left.Children.Add(diff);
        root.Children.Add(left);

        // --- Sağ: devralan seçimi + onay ---
        var right = new StackPanel { };
        Grid.SetColumn(right, 2);
        right.Children.Add(Ui.Text("Devralan personel", 15, bold: true));
        right.Children.Add(Ui.Text("Devralan, sayımı kabul ettiğini kendi PIN'i veya şifresiyle onaylar. Yeni vardiyası sayılan nakitle açılır.", 12.5, brush: "InkSoft"));
        var list = new ListBox { Margin = new Thickness(0, 10, 0, 0), Height = 190, BorderBrush = Ui.Res<Brush>("Line"), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        foreach (var u in staff)
        {
            var item = new DockPanel { Margin = new Thickness(6, 8, 6, 8) };
            var r = Ui.Text(RoleText.Of(u.Role), 12.5, brush: "InkSoft"); r.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(r, Dock.Right);
            item.Children.Add(r);
            item.Children.Add(Ui.Text(u.DisplayName, 15, bold: true));
            // The LoginTile is kept in Tag so the confirm handler can recover it from whichever
            // item is selected.
            var li = new ListBoxItem { Content = item, Tag = u, MinHeight = 48 };
            AutomationProperties.SetName(li, u.DisplayName);
            list.Items.Add(li);
        }
        right.Children.Add(list);

        right.Children.Add(new TextBlock { Text = "Devralanın PIN'i veya şifresi", Style = Ui.Res<Style>("FieldLabel") });
        var secret = new PasswordBox { FontSize = 18, MinHeight = 48 };
        right.Children.Add(secret);
        var note = Form.Field(right, "Açıklama (fark varsa zorunlu)", "", "ör. 5 TL bozukluk eksik");
        var err = Ui.Text("", 13, bold: true, brush: "Danger"); err.Margin = new Thickness(0, 8, 0, 0);
        right.Children.Add(err);
        var (btns, ok) = Form.Buttons(right, "Devret");
        root.Children.Add(right);
        Content = root;

        // Every edit clears the error and restates the difference in words and colour; for
        // example, 1500 expected and 1495 typed gives -5, shown as a shortage in the Danger brush.
        box.TextChanged += (_, _) =>
        {
            err.Text = "";
            var counted = Counted_();
            (diff.Text, diff.Foreground) = counted switch
            {
                null => ("Kasadaki nakdi birlikte sayıp girin.", Ui.Res<Brush>("InkSoft")),
                decimal.MinValue => ("Geçerli bir tutar girin.", Ui.Res<Brush>("Danger")),
                0 => ("Kasa farkı yok.", Ui.Res<Brush>("CashGreen")),
                var d when d < 0 => ($"Kasa farkı: {Fmt.M(d.Value)} (eksik)", Ui.Res<Brush>("Danger")),
                var d => ($"Kasa farkı: +{Fmt.M(d.Value)} (fazla)", Ui.Res<Brush>("Amber")),
            };
        };

        // Picking a receiver moves focus to the secret box so they can type at once.
        list.SelectionChanged += (_, _) => { err.Text = ""; secret.Focus(); };
        secret.PasswordChanged += (_, _) => err.Text = "";

        ok.Click += async (_, _) =>
        {
            decimal? counted = Counted_();
            // decimal.MinValue marks input that fails to parse or is negative, so both that and
            // blank input stop here.
            if (counted is null or decimal.MinValue) { err.Text = "Sayılan nakdi girin."; return; }
            if (list.SelectedItem is not ListBoxItem li || li.Tag is not LoginTile tile) { err.Text = "Devralacak personeli seçin."; return; }
            if (secret.Password.Length == 0) { err.Text = "Devralan personel PIN'ini veya şifresini girmeli."; secret.Focus(); return; }
            // counted holds the difference here, not the total, so any shortage or surplus
            // requires a written reason.
            if (counted != 0 && string.IsNullOrWhiteSpace(note.Text)) { err.Text = "Kasa farkı var; nedenini açıklama alanına yazın."; note.Focus(); return; }
            // The button stays disabled while verification is awaited so a second click cannot
            // start another attempt.
            ok.IsEnabled = false;
            var (user, error) = await verify(tile, secret.Password);
            ok.IsEnabled = true;
            // On failure the secret is wiped and the callback's message is shown, with a generic
            // text when it supplies none.
            if (user is null) { secret.Clear(); err.Text = error ?? "PIN veya şifre hatalı."; secret.Focus(); return; }
            // Adds expected cash back to the rounded difference, so 1495 typed against 1500
            // expected gives -5 + 1500 = 1495.
            Counted = Money.Round(counted.Value + s.ExpectedCash);
            Note = string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim();
            Receiver = user;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        };
        Loaded += (_, _) => box.Focus();

        // Returns the rounded difference of typed minus expected cash; returns null for blank text
        // and decimal.MinValue when Fmt.TryDec fails or the value is negative.
        decimal? Counted_() => Fmt.TryDec(box.Text, out var d) && d >= 0 ? Money.Round(d - s.ExpectedCash)
                                : box.Text.Trim().Length == 0 ? null : decimal.MinValue;
    }
}
