/*
 * A modal dialog for choosing in-stock serial numbers by typing or scanning them. The search box
 * filters the rows, and Enter selects an exact match or the single partial match. Confirm copies
 * the checked picks into Selected and closes the dialog with DialogResult true. When count is
 * positive, exactly that many serials must be chosen; when it is zero or less, any nonzero number
 * will do. Refresh, the filter, the key handler and Confirm all work from the shared items list,
 * which pairs each pick with its row.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using CalleLix.Application;

namespace CalleLix.Desktop.Controls;

/// <summary>
/// Seri numarası seçimi — klavyeyle/barkod okuyucuyla seçmek için: arama kutusuna seri
/// yazıldıkça liste süzülür; tam ya da tek eşleşmeyi Enter seçer.
/// </summary>
public sealed class SerialPickerWindow : Window
{
    /// <summary>
    /// Stays null until Confirm accepts a selection; callers should read it only after the dialog
    /// returns true.
    /// </summary>
    public IReadOnlyList<SerialPick> Selected { get; private set; }

    public SerialPickerWindow(string product, IReadOnlyList<SerialPick> available, int count)
    {
        Ui.Base(this, "Seri numarası seç", 520);
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(Ui.Text("Seri numarası seç", 19, true));
        root.Children.Add(Ui.Text(product + (count > 0 ? $" · {count} adet seçilecek" : ""), 14, false, "InkSoft"));
        var search = new TextBox { FontSize = 17, MinHeight = 48, Margin = new Thickness(0, 10, 0, 0), Tag = "Seri numarasını okutun veya yazın" };
        root.Children.Add(search);
        var list = new ListBox { Margin = new Thickness(0, 10, 0, 0), Height = 320, BorderBrush = Ui.Res<Brush>("Line"), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, SelectionMode = SelectionMode.Multiple };
        // Keeping each pick beside its row lets filtering and Enter matching read the serial
        // directly instead of inspecting the row's visual content.
        var items = new List<(SerialPick Pick, ListBoxItem Row)>();
        foreach (var p in available)
        {
            var line = new DockPanel { Margin = new Thickness(6, 8, 6, 8) };
            var arrived = Ui.Text($"Giriş {p.StockInAt:dd.MM.yyyy}", 12.5, false, "InkSoft"); arrived.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            DockPanel.SetDock(arrived, System.Windows.Controls.Dock.Right);  // sağ yanı: tarih sütunu
            line.Children.Add(arrived);
            line.Children.Add(Ui.Text(p.Serial, 16, true));
            var row = new ListBoxItem { Content = line, Tag = p, MinHeight = 48 };
            AutomationProperties.SetName(row, p.Serial);
            items.Add((p, row));
            list.Items.Add(row);
        }
        root.Children.Add(list);
        var info = Ui.Text("", 13.5, true, "Brand"); info.Margin = new Thickness(0, 8, 0, 0);
        root.Children.Add(info);
        var err = Ui.Text("", 13, true, "Danger");
        root.Children.Add(err);
        var (_, ok) = Form.Buttons(root, "Seç");
        ok.IsDefault = false;  // Enter'ı arama kutusu işler
        Content = root;
        void Refresh()
        {
            var n = list.SelectedItems.Count;
            info.Text = available.Count == 0 ? "Stokta seri numarası kayıtlı ürün yok. Seri ekranından stok girişi yapın."
                : count > 0 ? $"{n} / {count} seçildi" : $"{n} seçildi · stokta {available.Count}";
            // For example, with count 3 and 2 rows checked, the text reads "2 / 3 seçildi" and the
            // button stays disabled; with count 0, 2 checked and 10 in stock, it reads "2 seçildi
            // · stokta 10" and the button is enabled.
            ok.IsEnabled = n > 0 && (count <= 0 || n == count);
        }
        list.SelectionChanged += (_, _) => { err.Text = ""; Refresh(); };
        // Yazdıkça liste daralır (seri metni içeriyorsa eşleşir); seçili satır gizlenmez.
        search.TextChanged += (_, _) =>
        {
            // Both sides are upper-cased with the invariant culture, so the text "ab12" matches
            // the serial "XAB123".
            var q = search.Text.Trim().ToUpperInvariant();
            foreach (var (p, row) in items)
                row.Visibility = q.Length == 0 || p.Serial.ToUpperInvariant().Contains(q) || row.IsSelected
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        };
        search.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            e.Handled = true;
            var q = search.Text.Trim().ToUpperInvariant();
            if (q.Length == 0) { if (ok.IsEnabled) Confirm(); return; }
            // An exact match wins over partial ones: with serials "A1" and "A12", typing "A1"
            // finds one exact hit and selects A1, even though two serials contain the text.
            var exact = items.Where(x => x.Pick.Serial.ToUpperInvariant() == q).ToList();
            var part = items.Where(x => x.Pick.Serial.ToUpperInvariant().Contains(q)).ToList();
            var target = exact.Count == 1 ? exact[0] : part.Count == 1 ? part[0] : default;
            if (target.Row is null) { err.Text = part.Count == 0 ? $"“{search.Text.Trim()}” bu ürünün stoktaki serileri arasında yok." : "Birden fazla seri eşleşiyor; listeden seçin."; return; }
            // The limit applies only to a row that is not yet checked, so rescanning an
            // already-selected serial passes and the row simply stays selected.
            if (count > 0 && !target.Row.IsSelected && list.SelectedItems.Count >= count) { err.Text = $"En fazla {count} seri seçilebilir."; return; }
            target.Row.IsSelected = true;
            // Clearing the text raises TextChanged, which makes every row visible again for the
            // next scan.
            search.Text = "";
            target.Row.BringIntoView();
            if (count == 1) Confirm();  // tek serilik satış: Enter hem seçer hem onaylar
        };
        // A double-click confirms only in single-serial mode; it clears any earlier selection so
        // that exactly the clicked row, found by ContainerFromElement, is picked.
        list.MouseDoubleClick += (_, e) => { if (count == 1 && ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is ListBoxItem hit) { list.SelectedItems.Clear(); hit.IsSelected = true; Confirm(); } };
        ok.Click += (_, _) => Confirm();
        void Confirm()
        {
            var picked = items.Where(x => x.Row.IsSelected).Select(x => x.Pick).ToList();
            // The counts are checked again here no matter which path called Confirm, so Selected
            // is never set to a list of the wrong size.
            if (picked.Count == 0 || (count > 0 && picked.Count != count)) { err.Text = count > 0 ? $"{count} seri seçilmeli." : "En az bir seri seçin."; return; }
            Selected = picked;
            DialogResult = true;
        }
        // Refresh runs on load so the info text and button state are correct before any selection
        // change, and focus goes to the search box so scanner input lands there.
        Loaded += (_, _) => { Refresh(); search.Focus(); };
    }
}

/// <summary>
/// Tarih seçici: takvimden gün seçilir, Kaydet ile onaylanır.
/// </summary>
public sealed class DateWindow : Window
{
    /// <summary>
    /// Stays at its default value unless Kaydet is clicked while a day is selected.
    /// </summary>
    public DateTime Value { get; private set; }

    public DateWindow(string title, string text, DateTime initial)
    {
        Ui.Base(this, title, 420);
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(Ui.Text(title, 19, true));
        var note = Ui.Text(text, 13.5, false, "InkSoft"); note.Margin = new Thickness(0, 4, 0, 12);
        root.Children.Add(note);
        var cal = new Calendar { SelectedDate = initial.Date, DisplayDate = initial.Date, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        root.Children.Add(cal);
        var (_, ok) = Form.Buttons(root, "Kaydet");
        ok.Click += (_, _) =>
        {
            // If no day is selected, the click does nothing and the dialog stays open.
            if (cal.SelectedDate is { } date) { Value = date; DialogResult = true; }
        };
        Content = root;
    }
}
