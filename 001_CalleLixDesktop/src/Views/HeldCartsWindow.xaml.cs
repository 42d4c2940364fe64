/*
 * Shows held carts in a modal list so the operator can resume one or delete one. Each row becomes
 * a ListBoxItem carrying its HeldCartRow as DataContext and its Id as Tag. The search box filters
 * by toggling item Visibility instead of rebuilding the list, and it keeps some visible row
 * selected. Double-click, the default button and Sil all end in Done. Done accepts only a visible
 * selection, sets SelectedId and DeleteRequested, and closes with DialogResult true; the caller
 * acts on those two properties.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalleLix.Application;
using CalleLix.Desktop.Controls;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

public sealed class HeldCartsWindow : Window
{
    /// <summary>
    /// Stays null unless Done accepted a row. Read it only after the dialog returns true.
    /// </summary>
    public Guid? SelectedId { get; private set; }
    /// <summary>
    /// True when the row was picked with Sil; false for resume by button, Enter or double-click.
    /// </summary>
    public bool DeleteRequested { get; private set; }

    public HeldCartsWindow(IReadOnlyList<HeldCartRow> rows)
    {
        Ui.Base(this, "Bekleyen sepetler", 620);

        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(Ui.Text("Bekleyen sepetler", 19, true));
        root.Children.Add(Ui.Text("Geri getirilen sepet listeden düşer; aynı sepet iki kez satışa dönüşemez.",
            12.5, false, "InkSoft"));

        var search = new SearchBox
        {
            Placeholder = "Sepet açıklaması veya personel ara",
            Margin = new Thickness(0, 12, 0, 0),
            Delay = 60,
        };
        root.Children.Add(search);

        var empty = Ui.Text("Bu aramaya uyan bekleyen sepet yok.", 13, false, "InkSoft");
        empty.Margin = new Thickness(4, 10, 0, 0);
        empty.Visibility = Visibility.Collapsed;

        var list = new ListBox
        {
            Margin = new Thickness(0, 10, 0, 0),
            MaxHeight = 380,
            BorderBrush = Ui.Res<Brush>("Line"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(list, "Bekleyen sepet listesi");
        // Filtering compares the normalized concatenation of the user-visible texts —
        // description and cashier — never the Guid or the backing column name.
        search.TextChangedDelayed += text =>
        {
            var q = TextNormalizer.Normalize(text);
            var shown = 0;
            foreach (ListBoxItem item in list.Items)
            {
                var r = (HeldCartRow)item.DataContext;
                // An empty normalized query matches every row. Otherwise both sides pass through
                // TextNormalizer before the substring test, so case and spelling differences it
                // removes do not block a match.
                var wanted = q.Length == 0 ||
                    TextNormalizer.Normalize(r.Label + " " + r.Cashier).Contains(q);
                item.Visibility = wanted ? Visibility.Visible : Visibility.Collapsed;
                if (wanted) shown++;
            }
            // Shown only when no row matched, for example when a query fits no description or
            // cashier.
            empty.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Keep a visible row selected; otherwise double-click / Enter do nothing.
            if (list.SelectedItem is not ListBoxItem { Visibility: Visibility.Visible } ||
                list.SelectedItem is null)
            {
                // FirstOrDefault returns null when nothing is visible, which clears the selection.
                // Done then does nothing.
                list.SelectedItem = list.Items.Cast<ListBoxItem>()
                    .FirstOrDefault(i => i.Visibility == Visibility.Visible);
            }
        };
        // Down moves from the search box into the list's selected row.
        search.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Down)
            {
                (list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) as ListBoxItem)?.Focus();
                e.Handled = true;
            }
        };
        foreach (var r in rows)
        {
            var row = new Grid { Margin = new Thickness(6, 8, 6, 8), Tag = r.Id };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            left.Children.Add(Ui.Text(r.Label, 15, true));
            // The creation time is shown in local time as hour and minute only, followed by the
            // line count and the cashier.
            left.Children.Add(Ui.Text(
                $"{r.CreatedAt.ToLocalTime():HH:mm} · {r.LineCount} kalem · {r.Cashier}",
                12.5, false, "InkSoft"));

            var total = Ui.Text(Fmt.M(r.Total), 17, true);
            total.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(total, 1);

            row.Children.Add(left);
            row.Children.Add(total);
            var item = new ListBoxItem
            {
                Content = row, Tag = r.Id, MinHeight = 56, DataContext = r,
            };
            AutomationProperties.SetName(item, $"{r.Label} · {r.Cashier}");
            list.Items.Add(item);
        }
        // Preselects the first cart so Enter resumes it at once without touching the list.
        list.SelectedIndex = 0;
        // A double-click anywhere in the list acts on the current selection, the same as "Geri
        // getir".
        list.MouseDoubleClick += (_, _) => Done(list, delete: false);
        root.Children.Add(list);
        root.Children.Add(empty);

        // With only a handful of carts the search box is noise — collapse it (the
        // empty-state line stays, so a fully filtered list still explains itself).
        if (rows.Count < 6) search.Visibility = Visibility.Collapsed;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0) };
        var del = Ui.Btn("Sil", "GhostBtn");
        del.Foreground = Ui.Res<Brush>("Danger");
        del.Margin = new Thickness(0);
        // Delete goes through the same visible-selection check. What deletion means is left to the
        // caller via DeleteRequested.
        del.Click += (_, _) => Done(list, delete: true);
        var close = Ui.Btn("Kapat", "GhostBtn");
        close.IsCancel = true;
        var resume = Ui.Btn("Geri getir", "Btn");
        resume.IsDefault = true;
        resume.Click += (_, _) => Done(list, delete: false);
        actions.Children.Add(del);
        actions.Children.Add(close);
        actions.Children.Add(resume);
        root.Children.Add(actions);

        Content = root;
        // Give the keyboard to the search box when it exists; otherwise Enter/↓ go
        // straight to the list, which is still there to act on.
        Loaded += (_, _) =>
        {
            // When the search box is collapsed, focus goes to the list so Enter and the arrow keys
            // still work.
            if (search.Visibility == Visibility.Visible) search.FocusBox();
            else list.Focus();
        };
    }

    private void Done(ListBox list, bool delete)
    {
        // Never hand back a filtered-out row the operator cannot see.
        if (list.SelectedItem is not ListBoxItem { Visibility: Visibility.Visible } item) return;
        // The unboxing cast relies on every item's Tag being set to a row Id in the constructor
        // loop.
        SelectedId = (Guid)item.Tag;
        DeleteRequested = delete;
        DialogResult = true;
    }
}
