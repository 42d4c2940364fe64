/*
 * Adds click-to-sort to a ListView's grid columns through attached properties. Setting Enabled on
 * a ListView hooks the header clicks that bubble up to it. Each click finds a sort path for the
 * clicked column, then either passes "path:direction" to an attached Command or rewrites the
 * default collection view's sort. Header Tag values hold "asc", "desc" or null: the command branch
 * reads its current direction from them, and both branches rewrite them afterwards. Reset clears
 * the view's sort and every header Tag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;

namespace CalleLix.Desktop.Controls;

public static class GridSort
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(GridSort),
            new PropertyMetadata(false, OnEnabled));

    public static readonly DependencyProperty ByProperty =
        DependencyProperty.RegisterAttached("By", typeof(string), typeof(GridSort));

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached("Command", typeof(ICommand), typeof(GridSort));

    public static void SetEnabled(DependencyObject d, bool v) => d.SetValue(EnabledProperty, v);
    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);
    public static void SetBy(DependencyObject d, string v) => d.SetValue(ByProperty, v);
    public static string? GetBy(DependencyObject d) => (string?)d.GetValue(ByProperty);

    public static void SetCommand(DependencyObject d, ICommand v) => d.SetValue(CommandProperty, v);
    public static ICommand? GetCommand(DependencyObject d) => (ICommand?)d.GetValue(CommandProperty);

    static void OnEnabled(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ListView lv) return;
        // Removing before adding keeps at most one handler when Enabled is set true repeatedly,
        // and leaves none when it turns false.
        lv.RemoveHandler(ButtonBase.ClickEvent, (RoutedEventHandler)OnClick);
        if ((bool)e.NewValue)
            lv.AddHandler(ButtonBase.ClickEvent, (RoutedEventHandler)OnClick);
    }

    /// <summary>
    /// Tries a Col column's EffectiveSort first, then an explicit By value, then the path of a
    /// plain Binding used as DisplayMemberBinding; a null or empty result makes the click do
    /// nothing.
    /// </summary>
    static string? PathOf(GridViewColumn c)
    {
        if (c is Col col) return col.EffectiveSort;
        if (GetBy(c) is { } explicitBy) return explicitBy;
        return (c.DisplayMemberBinding as Binding)?.Path?.Path;
    }

    static void OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not ListView lv) return;
        // Padding headers fill the space past the last column and have no column to sort, so their
        // clicks are ignored.
        if (e.OriginalSource is not GridViewColumnHeader h || h.Column is not { } col || h.Role == GridViewColumnHeaderRole.Padding) return;
        var path = PathOf(col);
        if (string.IsNullOrEmpty(path) || lv.ItemsSource is null) return;

        // If a sort command is attached, hand the sort to it instead of WPF's default
        if (GetCommand(lv) is { } ic)
        {
            // Figure out if we should be ascending or descending based on the click
            var cur = h.Tag is "asc" ? "asc" : h.Tag is "desc" ? "desc" : null;
            // An unsorted header starts at descending, and a sorted one flips. For example, Tag
            // "asc" on a Price column gives "Price:desc".
            var nxt = cur == "asc" ? "desc" : cur == "desc" ? "asc" : "desc";
            var arg = path + ":" + nxt;
            
            // If the command refuses, header tags stay as they were, so the arrows still match the
            // last applied sort.
            if (!ic.CanExecute(arg)) return;
            ic.Execute(arg);

            // Update the little arrow indicators on the headers manually
            foreach (var x in Headers(lv))
                x.Tag = ReferenceEquals(x.Column, col) ? nxt : null;
            return;
        }

        // Otherwise, just use standard WPF sorting
        if (CollectionViewSource.GetDefaultView(lv.ItemsSource) is not { CanSort: true } view) return;
        // With no sort yet, FirstOrDefault yields a default SortDescription with a null
        // PropertyName, so the first click sorts ascending. Only an ascending sort on this same
        // path turns into descending.
        var first = view.SortDescriptions.FirstOrDefault();
        var dir = first.PropertyName == path && first.Direction == ListSortDirection.Ascending
            ? ListSortDirection.Descending : ListSortDirection.Ascending;

        // DeferRefresh applies the clear and the add as one refresh. Only one sort key is ever
        // kept.
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(path, dir));
        }
        if (lv.View is GridView)
            foreach (var x in Headers(lv))
                x.Tag = ReferenceEquals(x.Column, col)
                    ? (dir == ListSortDirection.Ascending ? "asc" : "desc") : null;
    }

    /// <summary>
    /// Walks the visual tree depth first and yields each header found, without looking inside a
    /// header's own children.
    /// </summary>
    static IEnumerable<GridViewColumnHeader> Headers(DependencyObject d)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = VisualTreeHelper.GetChild(d, i);
            if (c is GridViewColumnHeader h) yield return h;
            else foreach (var x in Headers(c)) yield return x;
        }
    }

    /// <summary>
    /// A ListView without an ItemsSource only has its header tags cleared.
    /// </summary>
    public static void Reset(ListView lv)
    {
        if (lv.ItemsSource is { } src && CollectionViewSource.GetDefaultView(src) is { } view)
            view.SortDescriptions.Clear();
        foreach (var h in Headers(lv)) h.Tag = null;
    }
}
