/*
 * Builds a discount dialog in code. The operator picks percent or amount mode, then types a value
 * or taps a quick pick. Every text change runs Refresh, which calls Parse to turn the text into a
 * discount amount and shows either an error or a preview of the new total. Apply commits only an
 * amount between zero and baseAmount; "İndirimi kaldır" commits zero. Both set DialogResult true,
 * and the caller then reads Amount and Reason. _percent is shared by SetMode and Parse, so the
 * same text is read as a percent or as money depending on the active mode.
 */
using System.Windows;
using System.Windows.Controls;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

/// <summary>
/// Discount entry: percent or a fixed amount, with an optional reason. Percent
/// and amount modes read alike; the preview shows the resulting total before Apply.
/// </summary>
public sealed class DiscountWindow : Window
{
    public decimal Amount { get; private set; }
    public string? Reason { get; private set; }

    /// <summary>
    /// Starts true so a new discount opens in percent mode. Parse reads it on every call, so "10"
    /// means ten percent or ten currency units depending on the mode at that moment.
    /// </summary>
    private bool _percent = true;

    public DiscountWindow(string title, decimal baseAmount, decimal current, string? reason)
    {
        Ui.Base(this, title, 440);

        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(Ui.Text(title, 19, true));
        root.Children.Add(Ui.Text("İndirim uygulanacak tutar: " + Fmt.M(baseAmount),
            13, false, "InkSoft"));

        var modes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 8) };
        var bPct = new Button { Content = "Yüzde (%)", Style = Ui.Res<Style>("Btn"), MinWidth = 130, Focusable = false };
        var bAmt = new Button { Content = "Tutar (₺)", Style = Ui.Res<Style>("GhostBtn"), MinWidth = 130,
            Margin = new Thickness(8, 0, 0, 0), Focusable = false };
        modes.Children.Add(bPct);
        modes.Children.Add(bAmt);
        root.Children.Add(modes);

        var value = new TextBox
        {
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            MinHeight = 54,
            Tag = "0",
        };
        root.Children.Add(value);

        // Quick picks — percent mode mainly, but they fill whichever mode is active.
        var quick = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var q in new[] { "5", "10", "15", "20" })
        {
            var b = new Button { Content = q, Style = Ui.Res<Style>("GhostBtn"), Margin = new Thickness(0, 0, 6, 0),
                Focusable = false };
            // Setting Text raises TextChanged, so Refresh updates the preview. The caret goes to
            // the end so further typing appends to the picked value.
            b.Click += (_, _) => { value.Text = q; value.Focus(); value.CaretIndex = value.Text.Length; };
            quick.Children.Add(b);
        }
        root.Children.Add(quick);

        root.Children.Add(new TextBlock { Text = "Neden", Style = Ui.Res<Style>("FieldLabel") });
        var why = new TextBox { Text = reason ?? "", Tag = "ör. sadık müşteri, son kullanma tarihi yakın" };
        root.Children.Add(why);

        var preview = Ui.Text("", 14, true, "Brand");
        preview.Margin = new Thickness(0, 12, 0, 0);
        root.Children.Add(preview);

        var err = Ui.Text("", 13, true, "Danger");
        root.Children.Add(err);

        void SetMode(bool pct)
        {
            _percent = pct;
            bPct.Style = Ui.Res<Style>(pct ? "Btn" : "GhostBtn");
            bAmt.Style = Ui.Res<Style>(pct ? "GhostBtn" : "Btn");
            value.Tag = pct ? "Yüzde" : "Tutar";
            Refresh();
            value.Focus();
        }

        // The resulting total never goes negative — math in Application, UI only reads it.
        decimal? Parse()
        {
            // Blank input counts as a zero discount, not an error, so Apply with an empty box
            // records Amount 0.
            if (string.IsNullOrWhiteSpace(value.Text)) return 0;
            // Unparseable or negative text yields null. Refresh shows the "valid value" error, and
            // Apply refuses it.
            if (!Fmt.TryDec(value.Text, out var v) || v < 0) return null;
            // A PosException from DiscountMath.Percent is treated like bad input instead of
            // escaping the dialog.
            try { return _percent ? DiscountMath.Percent(baseAmount, v) : v; }
            catch (PosException) { return null; }
        }

        void Refresh()
        {
            var amt = Parse();
            // Example with baseAmount 200 in amount mode: "250" gives 250 > 200, so the overflow
            // error shows and the preview stays empty; "50" clears the error.
            err.Text = amt is null ? "Geçerli bir değer girin." : amt > baseAmount
                ? "İndirim tutarı aşamaz; toplam negatif olamaz." : "";
            // Continuing the example, 50 previews a discount of 50 and a new total of 150.
            preview.Text = amt is decimal a && a <= baseAmount
                ? "İndirim: " + Fmt.M(a) + "  →  yeni tutar " + Fmt.M(baseAmount - a) : "";
        }

        bPct.Click += (_, _) => SetMode(true);
        bAmt.Click += (_, _) => SetMode(false);
        value.TextChanged += (_, _) => Refresh();

        void Apply()
        {
            var amt = Parse();
            // Returns silently; Refresh has already put the reason in err, because it runs on
            // every text change.
            if (amt is null || amt > baseAmount) { return; }
            Amount = amt.Value;
            // A whitespace-only reason is stored as null, and any other reason is trimmed.
            Reason = string.IsNullOrWhiteSpace(why.Text) ? null : why.Text.Trim();
            DialogResult = true;
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0) };
        var clear = Ui.Btn("İndirimi kaldır", "GhostBtn");
        clear.Margin = new Thickness(0);
        // Skips Parse entirely. The caller tells removal from cancel by DialogResult true with
        // Amount 0.
        clear.Click += (_, _) => { Amount = 0; Reason = null; DialogResult = true; };
        var cancel = Ui.Btn("Vazgeç", "GhostBtn");
        cancel.IsCancel = true;
        var apply = Ui.Btn("Uygula", "Btn");
        apply.IsDefault = true;
        apply.Click += (_, _) => Apply();
        // The remove button appears only when a discount already exists.
        if (current > 0) actions.Children.Add(clear);
        actions.Children.Add(cancel);
        actions.Children.Add(apply);
        root.Children.Add(actions);

        Content = root;

        // Editing an existing discount starts in amount mode with the old value shown,
        // so accidental Enter keeps it rather than jumping to "0".
        if (current > 0)
        {
            // Must precede the Text assignment, because that assignment fires TextChanged and
            // Parse would otherwise read the old value as a percent.
            _percent = false;
            // "0.##" keeps at most two decimals and drops trailing zeros, so 15.00 shows as 15.
            value.Text = current.ToString("0.##", Fmt.Tr);
        }

        Loaded += (_, _) =>
        {
            // Reapplies the mode after construction so the button styles and the placeholder Tag
            // match _percent, which may have been flipped above. SelectAll lets the first
            // keystroke replace the prefilled value.
            SetMode(_percent);
            value.SelectAll();
        };
    }
}
