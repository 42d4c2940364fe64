using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalleLix.Desktop.Views;

/// <summary>
/// Dokunmatik kasalar için tutar kutusu ve sayı tuş takımı (kasa kapanışı, devir, veresiye peşinatı).
/// Tuşlar odak almaz; yazılan metin kutunun kendi TextChanged olayını tetikler.
/// </summary>
internal static class Pad
{
    /// <summary>Label and a large right-aligned amount box (tr-TR: "1250,50"); returns the box.</summary>
    public static TextBox Amount(Panel parent, string label)
    {
        parent.Children.Add(new TextBlock { Text = label, Style = Ui.Res<Style>("FieldLabel") });
        var box = new TextBox
        {
            FontSize = 24, FontWeight = FontWeights.SemiBold, MinHeight = 52, Tag = "0,00",
            TextAlignment = TextAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(box, label);
        parent.Children.Add(box);
        return box;
    }

    /// <summary>
    /// 7-8-9 / 4-5-6 / 1-2-3 / ,-0-⌫ keys plus "Temizle". Without allowDecimal the comma key is
    /// disabled. Only one comma is accepted, and a leading comma becomes "0,".
    /// </summary>
    public static UIElement Numeric(TextBox box, bool allowDecimal = true)
    {
        var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var k in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", ",", "0", "⌫" })
        {
            var b = Key(k);
            if (k == "," && !allowDecimal) b.IsEnabled = false;
            b.Click += (_, _) => Press(box, k);
            grid.Children.Add(b);
        }
        var clear = Key("Temizle");
        clear.Click += (_, _) => Press(box, "C");
        var root = new StackPanel();
        root.Children.Add(grid);
        root.Children.Add(clear);
        return root;
    }

    private static Button Key(string text) => new()
    {
        Content = text, FontSize = 20, MinHeight = 48, Margin = new Thickness(3),
        Focusable = false, Style = Ui.Res<Style>("GhostBtn"),
    };

    private static void Press(TextBox box, string k)
    {
        var t = box.Text;
        box.Text = k switch
        {
            "C" => "",
            "⌫" => t.Length > 0 ? t[..^1] : "",
            "," => t.Contains(',') ? t : t.Length == 0 ? "0," : t + ",",
            _ => t + k,
        };
        box.CaretIndex = box.Text.Length;
        box.Focus();
    }
}
