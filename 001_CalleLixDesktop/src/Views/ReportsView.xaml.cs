/*
 * Rebuilds the report list's GridView each time the view model publishes a new table. On a
 * DataContext change it detaches from the previous model, subscribes to TableChanged, and builds
 * at once if a table is already present.
 */
using System.Windows;
using System.Windows.Controls;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

/// <summary>Rapor tablosu kod-behind'dan kurulur: sütunlar tabloya göre değişir, hizalama ve genişlikler içeriğe göre belirlenir.</summary>
public partial class ReportsView : UserControl
{
    private ReportsViewModel? _vm;

    public ReportsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Detaching stops the old view model from rebuilding this view after it has been
            // replaced.
            if (_vm is not null) _vm.TableChanged -= Build;
            _vm = DataContext as ReportsViewModel;
            if (_vm is null) return;
            _vm.TableChanged += Build;
            if (_vm.Table is not null) Build(_vm.Table);
        };
    }

    /// <summary>
    /// Sütun genişliği = başlık ile ilk 300 satırın en uzun değerinden büyük olanın tahmini pikseli (harf başı ≈ 8.2px);
    /// sayısal sütunlar sağa hizalanır.
    /// </summary>
    private void Build(ReportTable t)
    {
        var gv = new GridView();
        for (var c = 0; c < t.Headers.Length; c++)
        {
            var numeric = t.NumericColumns?.Contains(c) == true;
            // Rows that are shorter than c count as 0. For example, with the header "Tutar" (5
            // characters) and a longest value of 12 characters, the width is 12 × 8.2 + 26 = 124.4
            // px, kept between 70 and 380.
            var width = Math.Max(t.Headers[c].Length,
                t.Rows.Count == 0 ? 0 : t.Rows.Take(300).Max(r => c < r.Length ? (r[c] ?? "").Length : 0));
            var cell = new FrameworkElementFactory(typeof(TextBlock));
            // The path "[c]" indexes into each row's value array, so cell c shows the value at
            // position c.
            cell.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding($"[{c}]"));
            cell.SetValue(TextBlock.TextAlignmentProperty, numeric ? System.Windows.TextAlignment.Right : System.Windows.TextAlignment.Left);
            cell.SetValue(TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis);
            var header = t.Headers[c];
            var column = new GridViewColumn
            {
                Header = header,
                Width = Math.Clamp(width * 8.2 + 26, 70, 380),
                CellTemplate = new DataTemplate { VisualTree = cell },
            };
            // The sort key is the column index as text, which matches the binding index.
            Controls.GridSort.SetBy(column, c.ToString());
            gv.Columns.Add(column);
        }
        Table.View = gv;
        // The numeric header style is based on the current default header style, so the theme is
        // kept and only the alignment changes.
        var numericHeader = new Style(typeof(GridViewColumnHeader), (Style)FindResource(typeof(GridViewColumnHeader)));
        numericHeader.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Right));
        for (var c = 0; c < t.Headers.Length; c++)
            if (t.NumericColumns?.Contains(c) == true) gv.Columns[c].HeaderContainerStyle = numericHeader;
        // The item style is created only once; stretching the row content lets right alignment in
        // the cells take effect across the full column width.
        if (Table.ItemContainerStyle is null)
        {
            var itemStyle = new Style(typeof(ListViewItem));
            itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
            Table.ItemContainerStyle = itemStyle;
        }
    }
}
