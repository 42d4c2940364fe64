/*
 * Builds three small modal number prompts that share one layout helper: a label, a large
 * right-aligned text box and an error line beneath it. Each window checks the input when OK is
 * clicked. On bad input it writes the error into that line and stays open. On success it stores
 * the parsed value in a read-only property and sets DialogResult, which closes the dialog, so
 * callers read Quantity or Amount after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

/// <summary>Tutar ve miktar pencerelerinin ortak parçaları.</summary>
internal static class NumberBox
{
    /// <summary>Label, a large numeric box (tr-TR: "12,5") and the error line under it.</summary>
    public static (TextBox Box, TextBlock Error) Add(Panel parent, string label, decimal? initial)
    {
        parent.Children.Add(new TextBlock { Text = label, Style = Ui.Res<Style>("FieldLabel") });
        // The initial value is formatted with up to three decimals in the Turkish culture, so
        // 12.5m shows as "12,5" and 3m as "3"; null leaves the box empty.
        var box = new TextBox
        {
            Text = initial is { } v ? v.ToString("0.###", Fmt.Tr) : "",
            FontSize = 20, MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Right,
        };
        AutomationProperties.SetName(box, label);
        parent.Children.Add(box);
        var err = Ui.Text("", 13, true, "Danger");
        err.Margin = new Thickness(0, 6, 0, 0);
        parent.Children.Add(err);
        return (box, err);
    }

    /// <summary>
    /// Focus and select-all wait for Loaded because the box cannot take focus before the window is
    /// shown; selecting the text lets the first keystroke replace the old value.
    /// </summary>
    public static void FocusOnLoad(Window w, TextBox box) =>
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
}

/// <summary>Sepet satırının miktarı; tam sayı istenen birimde ondalık kabul edilmez.</summary>
public sealed class QuantityWindow : Window
{
    public decimal Quantity { get; private set; }

    public QuantityWindow(string product, decimal current, bool allowDecimal, string unit)
    {
        Ui.Base(this, "Miktar", 420);
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(Ui.Text(product, 19, true));
        var (box, err) = NumberBox.Add(root, string.IsNullOrWhiteSpace(unit) ? "Miktar" : $"Miktar ({unit})", current);
        var (_, ok) = Form.Buttons(root, "Tamam");
        ok.Click += (_, _) =>
        {
            // A parse failure and a non-positive value share one message, so zero is refused here.
            if (!Fmt.TryDec(box.Text, out var q) || q <= 0) { err.Text = "Sıfırdan büyük bir miktar girin."; return; }
            // Integer-only units reject fractions by comparing the value with its truncated value:
            // 2,5 truncates to 2 and is rejected, while 3 passes.
            if (!allowDecimal && q != decimal.Truncate(q)) { err.Text = "Bu ürünün miktarı tam sayı olmalı."; return; }
            Quantity = q;
            DialogResult = true;
        };
        Content = root;
        NumberBox.FocusOnLoad(this, box);
    }
}

/// <summary>Tek bir tutar sorusu (ör. açılış nakdi).</summary>
public sealed class AmountWindow : Window
{
    public decimal Amount { get; private set; }

    public AmountWindow(string title, string text, decimal initial)
    {
        Ui.Base(this, title, 420);
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(Ui.Text(title, 19, true));
        var (box, err) = NumberBox.Add(root, text, initial);
        var (_, ok) = Form.Buttons(root, "Tamam");
        ok.Click += (_, _) =>
        {
            // Unlike the quantity and cash-move checks, zero is allowed here, so an opening amount
            // of 0 is accepted.
            if (!Fmt.TryDec(box.Text, out var a) || a < 0) { err.Text = "Geçerli bir tutar girin."; return; }
            Amount = a;
            DialogResult = true;
        };
        Content = root;
        NumberBox.FocusOnLoad(this, box);
    }
}

/// <summary>Kasa girişi / çıkışı / gider: tutar ve açıklama.</summary>
public sealed class CashMoveWindow : Window
{
    public decimal Amount { get; private set; }
    public string Description { get; private set; } = "";

    public CashMoveWindow(string title, string hint)
    {
        Ui.Base(this, title, 440);
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(Ui.Text(title, 19, true));
        var (box, err) = NumberBox.Add(root, "Tutar (₺)", null);
        var note = Form.Field(root, "Açıklama", "", hint);
        note.MinHeight = 42;
        AutomationProperties.SetName(note, "Açıklama");
        var tip = Ui.Text(hint, 12.5, false, "InkSoft");
        tip.Margin = new Thickness(0, 4, 0, 0);
        root.Children.Add(tip);
        var (_, ok) = Form.Buttons(root, "Kaydet");
        ok.Click += (_, _) =>
        {
            // Each failed check moves focus to the field at fault, while both messages appear in
            // the same line under the amount box.
            if (!Fmt.TryDec(box.Text, out var a) || a <= 0) { err.Text = "Sıfırdan büyük bir tutar girin."; box.Focus(); return; }
            if (string.IsNullOrWhiteSpace(note.Text)) { err.Text = "Açıklama gerekli."; note.Focus(); return; }
            Amount = a;
            // The description is stored trimmed, so surrounding spaces never reach the caller.
            Description = note.Text.Trim();
            DialogResult = true;
        };
        Content = root;
        NumberBox.FocusOnLoad(this, box);
    }
}
