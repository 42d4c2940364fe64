/*
 * Holds two modal input dialogs for a receivable account, each showing the account name and
 * current balance text. CollectWindow gathers a collection amount, a payment method and an
 * optional description. AdjustWindow gathers a debit or credit correction with a required reason.
 * Each dialog checks its input when OK is pressed, writes the results to properties with private
 * setters and sets DialogResult true. Neither dialog calls a service; the caller reads the
 * properties after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

public sealed class CollectWindow : Window
{
    /// <summary>
    /// Once the dialog is accepted this is positive and has passed through Money.Round.
    /// </summary>
    public decimal Amount { get; private set; }
    /// <summary>
    /// Starts as Cash, matching the toggle's first option; the toggle switches it between Cash and
    /// CardExternalManual.
    /// </summary>
    public PaymentMethod Method { get; private set; } = PaymentMethod.Cash;
    public string? Description { get; private set; }

    public CollectWindow(AccountRow a)
    {
        Ui.Base(this, "Tahsilat", 460);
        var f = new StackPanel { Margin = new Thickness(24) };
        f.Children.Add(Ui.Text("Tahsilat", 19, true));
        f.Children.Add(Ui.Text(a.Name + " · " + Form.BalanceText(a.Balance), 14, brush: "InkSoft"));
        f.Children.Add(new TextBlock { Text = "Tahsil edilen tutar (₺)", Style = Ui.Res<Style>("FieldLabel") });
        var amount = new TextBox { FontSize = 26, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right, MinHeight = 54, Tag = "0,00" };
        f.Children.Add(amount);
        // Shortcut buttons appear only when the account owes something, that is, when Balance is
        // above zero.
        if (a.Balance > 0)
        {
            var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
            (string Label, decimal V)[] quick =
            [
                ("Tamamı", a.Balance),
                ("Yarısı", Money.Round(a.Balance / 2)),
                ("Temizle", 0m)
            ];
            // With a balance of 80, "Tamamı" writes 80,00 and "Yarısı" writes Money.Round(40),
            // formatted in the Fmt.Tr culture; "Temizle" (0) clears the box.
            foreach (var (label, v) in quick)
            {
                // Not focusable, so clicking leaves the keyboard flow alone; the handler then
                // returns focus to the amount box with the caret at the end.
                var b = new Button { Content = label, Style = Ui.Res<Style>("GhostBtn"), Margin = new Thickness(0, 0, 6, 0),
                    Focusable = false, MinHeight = 44 };
                b.Click += (_, _) =>
                {
                    amount.Text = v == 0 ? "" : v.ToString("0.00", Fmt.Tr);
                    amount.Focus();
                    amount.CaretIndex = amount.Text.Length;
                };
                row.Children.Add(b);
            }
            f.Children.Add(row);
        }
        f.Children.Add(new TextBlock { Text = "Ödeme şekli", Style = Ui.Res<Style>("FieldLabel") });
        Form.Toggle(f, "Nakit", "Kart (harici terminal)",
            first => Method = first ? PaymentMethod.Cash : PaymentMethod.CardExternalManual);
        var desc = Form.Field(f, "Açıklama (isteğe bağlı)", "", "ör. Kasım ayı ödemesi");
        var preview = Ui.Text("", 14, true, "Brand");
        preview.Margin = new Thickness(0, 12, 0, 0);
        f.Children.Add(preview);
        var err = Ui.Text("", 13, true, "Danger");
        f.Children.Add(err);
        amount.TextChanged += (_, _) =>
        {
            err.Text = "";
            // Any edit clears the error; a parsable positive input previews the balance minus that
            // input (balance 100, input 30 shows BalanceText(70)), and anything else blanks the
            // preview.
            preview.Text = Fmt.TryDec(amount.Text, out var v) && v > 0 ? "Tahsilat sonrası: " + Form.BalanceText(a.Balance - v) : "";
        };
        var (_, ok) = Form.Buttons(f, "Tahsil et");
        ok.Click += (_, _) =>
        {
            // Input that cannot be parsed, or that is zero or negative, keeps the dialog open with
            // an error.
            if (!Fmt.TryDec(amount.Text, out var v) || v <= 0) { err.Text = "Geçerli bir tutar girin."; return; }
            Amount = Money.Round(v);
            // A blank description becomes null; otherwise it is trimmed.
            Description = string.IsNullOrWhiteSpace(desc.Text) ? null : desc.Text.Trim();
            DialogResult = true;
        };
        Content = f;
        Loaded += (_, _) => amount.Focus();
    }
}

public sealed class AdjustWindow : Window
{
    /// <summary>
    /// After acceptance exactly one of Debit and Credit is nonzero, and it holds the rounded
    /// amount.
    /// </summary>
    public decimal Debit { get; private set; }
    public decimal Credit { get; private set; }
    public string Reason { get; private set; } = "";

    public AdjustWindow(AccountRow a)
    {
        Ui.Base(this, "Bakiye düzeltme", 460);
        var f = new StackPanel { Margin = new Thickness(24) };
        f.Children.Add(Ui.Text("Bakiye düzeltme", 19, true));
        f.Children.Add(Ui.Text(a.Name + " · " + Form.BalanceText(a.Balance), 14, brush: "InkSoft"));
        // Captured by the toggle callback; it starts true to match the first option, "Borç ekle".
        bool debit = true;
        f.Children.Add(new TextBlock { Text = "Düzeltme yönü", Style = Ui.Res<Style>("FieldLabel") });
        Form.Toggle(f, "Borç ekle", "Alacak yaz (borç düş)", first => debit = first);
        f.Children.Add(new TextBlock { Text = "Tutar (₺)", Style = Ui.Res<Style>("FieldLabel") });
        var amount = new TextBox { FontSize = 24, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right, MinHeight = 52, Tag = "0,00" };
        f.Children.Add(amount);
        var reason = Form.Field(f, "Neden (zorunlu)", "", "ör. vade farkı, hatalı kayıt düzeltmesi");
        var err = Ui.Text("", 13, true, "Danger");
        err.Margin = new Thickness(0, 8, 0, 0);
        f.Children.Add(err);
        var (_, ok) = Form.Buttons(f, "Kaydet");
        ok.Click += (_, _) =>
        {
            if (!Fmt.TryDec(amount.Text, out var v) || v <= 0) { err.Text = "Geçerli bir tutar girin."; return; }
            // The amount is checked first, then the reason; a missing reason moves focus to its
            // field.
            if (string.IsNullOrWhiteSpace(reason.Text)) { err.Text = "Düzeltme nedeni gerekli."; reason.Focus(); return; }
            // In credit mode an amount of 50 gives Debit 0 and Credit 50; in debit mode the two
            // values swap.
            Debit = debit ? Money.Round(v) : 0m;
            Credit = debit ? 0m : Money.Round(v);
            Reason = reason.Text.Trim();
            DialogResult = true;
        };
        Content = f;
        Loaded += (_, _) => amount.Focus();
    }
}
