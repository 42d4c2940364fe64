/*
 * Static WPF helpers that build back-office pane controls in code. Numbers are parsed and
 * formatted with the fixed tr-TR culture. Factory methods return a labelled field, a grid of star
 * or auto columns, bordered rows, trimmed cells and small row buttons, and take brushes and text
 * from the Ui helpers by resource key. Finish ends a dialog whether or not it was opened modally.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalleLix.Desktop.Views;

/// <summary>Small helpers shared by the expanded back-office panes (Stok, personel, etc.).</summary>
internal static class Pane
{
    public static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    public static void Finish(this System.Windows.Window w, bool ok)
    {
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog, so the catch closes it directly instead.
        try { w.DialogResult = ok; } catch (System.InvalidOperationException) { w.Close(); }
    }

    /// <summary>Label above an input control.</summary>
    public static StackPanel Field(string label, Control c, double minHeight = 42)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        sp.Children.Add(Ui.Text(label, 12.5, false, "InkSoft"));
        // The caller's control is changed in place, so any MinHeight it set before is overwritten
        // by this value, which defaults to 42.
        c.MinHeight = minHeight;
        sp.Children.Add(c);
        return sp;
    }

    /// <summary>A grid with star/auto columns (negative value = auto); returns the empty grid.</summary>
    public static Grid Cols(params double[] stars)
    {
        var g = new Grid();
        foreach (var s in stars)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = s < 0 ? GridLength.Auto : new GridLength(s, GridUnitType.Star) });
        return g;
    }

    public static void At(Grid g, int col, UIElement e) { Grid.SetColumn(e, col); g.Children.Add(e); }

    /// <summary>Header/row helper: a bordered row around the given content.</summary>
    public static Border RowBorder(UIElement content, bool header = false, string bg = null)
    {
        // Only a 1px bottom border is drawn, so stacked rows show single divider lines. Header
        // rows get 6px vertical padding and body rows 8px.
        var b = new Border { Child = content, Padding = new Thickness(10, header ? 6 : 8, 10, header ? 6 : 8), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Ui.Res<Brush>("Line") };
        if (bg != null) b.Background = Ui.Res<Brush>(bg);
        return b;
    }

    public static TextBlock Cell(string s, double size = 14, bool bold = false, string brush = null, TextAlignment align = TextAlignment.Left)
    {
        var t = Ui.Text(s, size, bold, brush);
        t.TextAlignment = align;
        t.VerticalAlignment = VerticalAlignment.Center;
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.TextWrapping = TextWrapping.NoWrap;
        return t;
    }

    /// <summary>Forgiving decimal parse (ignores spaces, uses Turkish culture).</summary>
    public static bool Dec(string s, out decimal v)
    {
        // Null becomes an empty string, which TryParse rejects, giving false and v = 0. Inner
        // spaces are removed, so "1 234,5" parses as 1234.5, because tr-TR uses a comma as the
        // decimal separator. NumberStyles.Number also accepts "1.234,5".
        var t = (s ?? "").Trim().Replace(" ", "");
        return decimal.TryParse(t, NumberStyles.Number, Tr, out v);
    }

    /// <summary>
    /// Keeps at most three decimals and drops trailing zeros, so 3m gives "3", 12.50m gives "12,5"
    /// and 1.23456m rounds to "1,235".
    /// </summary>
    public static string N(decimal v) => v.ToString("0.###", Tr);

    /// <summary>Small inline button (used inside grid rows).</summary>
    public static Button Small(string text, string style = "GhostBtn")
    {
        var b = Ui.Btn(text, style);
        // The 6px left margin spaces adjacent buttons in the same row.
        b.MinWidth = 76; b.MinHeight = 38; b.Margin = new Thickness(6, 0, 0, 0); b.FontSize = 13;
        return b;
    }
}
