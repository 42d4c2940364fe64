/*
 * Builds the account form in code from small layout helpers. Form adds labelled text boxes,
 * star-sized column grids with fixed gutters, a two-button toggle and an OK/cancel row to any
 * panel. AccountEditWindow lays out the fields for an existing or new account and validates them
 * when the save button is clicked. On success it stores an AccountInput in Result and the opening
 * balance in Opening, then closes with DialogResult true. The type toggle reports its choice
 * through a callback into a local that the save handler reads later. Result stays null until
 * validation passes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

/// <summary>
/// Pencerelerin paylaştığı form yardımcıları.
/// </summary>
internal static class Form
{
    public static TextBox Field(Panel parent, string label, string? value = null, string? hint = null)
    {
        parent.Children.Add(new TextBlock { Text = label, Style = Ui.Res<Style>("FieldLabel") });
        // The hint is only stored in Tag; this helper does not display it.
        var box = new TextBox { Text = value ?? "", Tag = hint };
        parent.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Inserts a fixed 10-pixel gap column between the star columns, so stars (2, 1) yields columns
    /// 2*, 10, 1*. For this reason Cell places logical index i in grid column i*2, so index 1 lands
    /// in column 2.
    /// </summary>
    public static Grid Columns(Panel parent, params double[] stars)
    {
        var g = new Grid();
        for (var i = 0; i < stars.Length; i++)
        {
            if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(stars[i], GridUnitType.Star) });
        }
        parent.Children.Add(g);
        return g;
    }

    public static StackPanel Cell(Grid g, int index)
    {
        var s = new StackPanel();
        Grid.SetColumn(s, index * 2);
        g.Children.Add(s);
        return s;
    }

    public static (System.Windows.Controls.Button, System.Windows.Controls.Button) Toggle(Panel parent,
        string a, string b, Action<bool> onFirst)
    {
        // The first button starts out styled as selected, but onFirst is not called until a click.
        // The caller's initial state must therefore match the first option.
        var ba = new System.Windows.Controls.Button { Content = a, Style = Ui.Res<Style>("Btn"), Focusable = false, Margin = new Thickness(0, 0, 4, 0) };
        var bb = new System.Windows.Controls.Button { Content = b, Style = Ui.Res<Style>("GhostBtn"), Focusable = false, Margin = new Thickness(4, 0, 0, 0) };
        // Swaps the filled and ghost styles between the two buttons, then reports true when the
        // first one was chosen.
        void Pick(bool first)
        {
            ba.Style = Ui.Res<Style>(first ? "Btn" : "GhostBtn");
            bb.Style = Ui.Res<Style>(first ? "GhostBtn" : "Btn");
            onFirst(first);
        }
        ba.Click += (_, _) => Pick(true);
        bb.Click += (_, _) => Pick(false);
        var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 4, 0, 0) };
        row.Children.Add(ba);
        row.Children.Add(bb);
        parent.Children.Add(row);
        return (ba, bb);
    }

    public static (StackPanel, System.Windows.Controls.Button) Buttons(Panel parent, string okText)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        var cancel = Ui.Btn("Vazgeç", "GhostBtn");
        // IsCancel lets Escape close the dialog without a result, and IsDefault lets Enter trigger
        // the OK button.
        cancel.IsCancel = true;
        var ok = Ui.Btn(okText, "Btn");
        ok.IsDefault = true;
        row.Children.Add(cancel);
        row.Children.Add(ok);
        parent.Children.Add(row);
        return (row, ok);
    }

    /// <summary>
    /// A positive balance is labelled borçlu. A negative balance is shown as its absolute value
    /// labelled alacaklı, so -150 becomes Fmt.M(150) + " alacaklı". Zero gets its own text.
    /// </summary>
    public static string BalanceText(decimal b) =>
        b > 0 ? Fmt.M(b) + " borçlu" : b < 0 ? Fmt.M(-b) + " alacaklı" : "Bakiye yok";
}

/// <summary>Müşteri / tedarikçi kartı. Açılış bakiyesi yalnız yeni kartta girilir.</summary>
public sealed class AccountEditWindow : Window
{
    public AccountInput? Result { get; private set; }
    public decimal Opening { get; private set; }

    public AccountEditWindow(Account? a, bool allowOpening)
    {
        Ui.Base(this, a is null ? "Yeni cari" : "Cariyi düzenle", 560);
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 22) };
        root.Children.Add(Ui.Text(a is null ? "Yeni cari" : "Cariyi düzenle", 19, bold: true));

        // New accounts default to customer. The toggle callback below overwrites this captured
        // local, and the save handler reads it at click time.
        var type = a?.Type ?? AccountType.Customer;
        var (_, supplier) = Form.Toggle(root, "Müşteri", "Tedarikçi", first =>
            type = first ? AccountType.Customer : AccountType.Supplier);
        // Raising Click on the supplier button runs the toggle's own handler, so an existing
        // supplier card opens with the supplier button highlighted.
        if (type == AccountType.Supplier)
            supplier.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

        var g1 = Form.Columns(root, 2, 1);
        var name = Form.Field(Form.Cell(g1, 0), "Ad soyad / unvan", a?.Name);
        var code = Form.Field(Form.Cell(g1, 1), "Cari kodu", a?.Code, "otomatik");
        var g2 = Form.Columns(root, 1, 1);
        var phone = Form.Field(Form.Cell(g2, 0), "Telefon", a?.Phone);
        var email = Form.Field(Form.Cell(g2, 1), "E-posta", a?.Email);
        var address = Form.Field(root, "Adres", a?.Address);
        var g3 = Form.Columns(root, 1, 1);
        var taxOffice = Form.Field(Form.Cell(g3, 0), "Vergi dairesi", a?.TaxOffice);
        var taxNo = Form.Field(Form.Cell(g3, 1), "Vergi no / TCKN (yalnızca fatura gerekiyorsa)", a?.TaxNo);

        var g4 = Form.Columns(root, 1, 1, 1);
        var limitBox = Form.Cell(g4, 0);
        limitBox.Children.Add(new TextBlock { Text = "Borç limiti", Style = Ui.Res<Style>("FieldLabel") });
        var hasLimit = new CheckBox { Content = "Limit uygula", IsChecked = a?.HasCreditLimit ?? false, MinHeight = 44, Margin = new Thickness(0) };
        limitBox.Children.Add(hasLimit);
        var limit = Form.Field(Form.Cell(g4, 1), "Limit tutarı (₺)",
            a is { HasCreditLimit: true } ? a.CreditLimit.ToString("0.##", Fmt.Tr) : "", "ör. 5000");
        var due = Form.Field(Form.Cell(g4, 2), "Vade (gün, 0 = yok)", (a?.DueDays ?? 0).ToString());
        // Syncs the limit box with the checkbox's initial state, because the handlers below only
        // react to later changes.
        limit.IsEnabled = hasLimit.IsChecked == true;
        hasLimit.Checked += (_, _) => { limit.IsEnabled = true; limit.Focus(); };
        hasLimit.Unchecked += (_, _) => limit.IsEnabled = false;

        TextBox? opening = null;
        // The opening-balance field exists only for a new account when allowOpening is set.
        // Otherwise opening stays null and Opening remains 0.
        if (a is null && allowOpening)
            opening = Form.Field(root, "Açılış bakiyesi (₺) — müşterinin devreden borcu; alacaklıysa eksi girin", "", "0");
        var notes = Form.Field(root, "Not", a?.Notes);
        var active = new CheckBox
        {
            Content = "Cari aktif (pasif cariye satış yapılamaz; geçmişi korunur)",
            IsChecked = a?.IsActive ?? true,
            Margin = new Thickness(0, 10, 0, 0)
        };
        root.Children.Add(active);

        var err = Ui.Text("", 13, bold: true, brush: "Danger");
        err.Margin = new Thickness(0, 8, 0, 0);
        root.Children.Add(err);

        var (_, ok) = Form.Buttons(root, "Kaydet");
        ok.Click += (_, _) =>
        {
            // Checks run in field order. Each failure shows its message, focuses the offending box
            // and returns, leaving the window open.
            if (string.IsNullOrWhiteSpace(name.Text)) { err.Text = "Ad soyad / unvan gerekli."; name.Focus(); return; }
            decimal lim = 0;
            // The limit text is parsed only when the checkbox is ticked. Otherwise lim stays 0
            // whatever the box contains.
            if (hasLimit.IsChecked == true && (!Fmt.TryDec(limit.Text, out lim) || lim < 0))
            { err.Text = "Geçerli bir limit tutarı girin."; limit.Focus(); return; }
            // A blank due field counts as 0 days; non-numeric or negative values are rejected.
            if (!int.TryParse(due.Text.Trim().Length == 0 ? "0" : due.Text.Trim(), out var days) || days < 0)
            { err.Text = "Vade günü geçersiz."; due.Focus(); return; }
            decimal op = 0;
            // A blank opening field means 0. Otherwise the text is parsed with Fmt.Tr and
            // NumberStyles.Number, which accepts a leading minus for a credit opening balance.
            if (opening is not null && opening.Text.Trim().Length > 0
                && !decimal.TryParse(opening.Text.Trim(), NumberStyles.Number, Fmt.Tr, out op))
            { err.Text = "Açılış bakiyesi geçersiz."; opening.Focus(); return; }
            Opening = op;
            Result = new AccountInput(code.Text, name.Text, type, phone.Text, email.Text, address.Text,
                taxOffice.Text, taxNo.Text, hasLimit.IsChecked == true, lim, days,
                active.IsChecked == true, notes.Text);
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        };
        // The height cap with vertical-only panning keeps the long form scrollable, including by
        // touch.
        var scroll = new ScrollViewer { PanningMode = PanningMode.VerticalOnly,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 720 };
        scroll.Content = root;
        Content = scroll;
        Loaded += (_, _) => name.Focus();
    }
}
