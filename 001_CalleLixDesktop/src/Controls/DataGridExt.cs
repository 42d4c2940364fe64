/*
 * Builds list columns whose cell templates are generated in code from a binding path and a few
 * display options. Each option setter stores its value and rebuilds the template, so the column is
 * regenerated whenever one changes. Nothing is built while Path is empty. Cells are trimmed
 * TextBlocks bound one-way with Turkish culture, and each has a tooltip that shows the full value.
 * Right-aligned columns also right-align their header, and NumCol starts out right-aligned.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Binding = System.Windows.Data.Binding;

namespace CalleLix.Desktop.Controls;

/// <summary>
/// Liste sütunu: bağ yolu, biçim, hiza ve sıralama anahtarı tek yerde.
/// </summary>
public class Col : GridViewColumn
{
    /// <summary>
    /// A fixed culture makes formats like N2 use Turkish separators whatever the machine's culture
    /// is.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Binding yolu.</summary>
    public string Path { get => _path; set { _path = value; Build(); } }
    private string _path = "";

    /// <summary>Biçim: "N2" → {0:N2}; "{" içeren biçim olduğu gibi kullanılır.</summary>
    public string? Format { get => _format; set { _format = value; Build(); } }
    private string? _format;

    /// <summary>Sütun başlık+gövde hizası.</summary>
    public TextAlignment Align { get => _align; set { _align = value; Build(); } }
    private TextAlignment _align = TextAlignment.Left;

    /// <summary>Hücre metni yarı kalın yazılır.</summary>
    public bool Bold { get => _bold; set { _bold = value; Build(); } }
    private bool _bold;

    /// <summary>"-" sıralanmaz; boş → Path.</summary>
    public string? SortBy { get => _sort; set { _sort = value; } }
    private string? _sort;

    /// <summary>İpucunda gösterilecek tam değer için ayrı yol; boşsa hücre değeri.</summary>
    public string? TipPath { get => _tip; set { _tip = value; Build(); } }
    private string? _tip;

    /// <summary>Biçimlemeden önce değere uygulanan dönüştürücü.</summary>
    public IValueConverter? Converter { get => _converter; set { _converter = value; Build(); } }
    private IValueConverter? _converter;

    /// <summary>
    /// Resolves the sort key. "-" gives null, an empty or unset SortBy falls back to Path, and any
    /// other SortBy is used as it is; e.g. Path "Total" with no SortBy gives "Total". SortBy's
    /// setter skips Build because only this getter reads it.
    /// </summary>
    public string? EffectiveSort => _sort == "-" ? null : string.IsNullOrEmpty(_sort) ? _path : _sort;

    private void Build()
    {
        // Option setters can run in any order. Until Path arrives, Build does nothing, and the
        // first rebuild after that picks up every option set so far.
        if (string.IsNullOrEmpty(_path)) return;
        var tb = new FrameworkElementFactory(typeof(TextBlock));
        var bind = new Binding(_path) { Mode = BindingMode.OneWay, ConverterCulture = Tr, Converter = _converter };
        if (!string.IsNullOrEmpty(_format))
            bind.StringFormat = _format.Contains('{') ? _format : "{0:" + _format + "}";
        tb.SetBinding(TextBlock.TextProperty, bind);
        tb.SetValue(TextBlock.TextAlignmentProperty, _align);
        tb.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        tb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        tb.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
        if (_bold) tb.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        // Kesilen metnin tamamı ipucunda görünsün.
        var tip = new Binding(string.IsNullOrEmpty(_tip) ? _path : _tip!)
            { Mode = BindingMode.OneWay, ConverterCulture = Tr, Converter = string.IsNullOrEmpty(_tip) ? _converter : null };
        // The tooltip copies the cell's converter and format only when it binds the same path. A
        // separate TipPath value is shown raw.
        if (string.IsNullOrEmpty(_tip) && !string.IsNullOrEmpty(_format))
            tip.StringFormat = bind.StringFormat;
        tb.SetBinding(FrameworkElement.ToolTipProperty, tip);
        tb.SetValue(ToolTipService.InitialShowDelayProperty, 700);
        CellTemplate = new DataTemplate { VisualTree = tb };
        // Sayı sütunu başlığı da sayıyla hizalansın.
        if (_align == TextAlignment.Right)
        {
            // The new header style is based on the application's implicit header style so it keeps
            // the common look. FindResource throws if no such resource exists.
            var hs = new Style(typeof(GridViewColumnHeader), (Style)System.Windows.Application.Current.FindResource(
                typeof(GridViewColumnHeader)));
            hs.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            HeaderContainerStyle = hs;
        }
    }
}

public sealed class NumCol : Col
{
    /// <summary>
    /// This goes through the Align setter. That setter's Build call returns at once while Path is
    /// still empty.
    /// </summary>
    public NumCol() => Align = TextAlignment.Right;
}
