/*
 * Shows a modal dialog for choosing a customer account to put a sale on, or for opening a new one.
 * Typing in the search box restarts a 150 ms dispatcher timer. When it fires, LoadAsync queries
 * the account service and refills the list, and the shared _version counter throws away results
 * from calls that a later call has overtaken. Done or the create flow sets Selected and then
 * DialogResult true. Callers read Selected after ShowDialog returns true.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

/// <summary>Satışı bir müşteri carisine yazmak için müşteri seçimi + gerektiğinde yeni cari açma.
/// ESC = seçmeden kapat; "Seç" = o müşteriye yazılır.</summary>
public sealed class AccountPickerWindow : Window
{
    /// <summary>
    /// Stays null when the dialog is cancelled; it is set just before DialogResult becomes true.
    /// </summary>
    public AccountRow? Selected { get; private set; }
    private readonly IAccountService _svc;
    private readonly SessionUser _by;
    private readonly ListBox _list;
    private readonly TextBox _search;
    private readonly TextBlock _empty;
    /// <summary>
    /// Bumped by every LoadAsync call, so only the most recently started query may fill the list.
    /// </summary>
    private int _version;

    public AccountPickerWindow(IAccountService svc, SessionUser by)
    {
        _svc = svc; _by = by;
        Ui.Base(this, "Müşteri seç", 640);
        var f = new StackPanel { Margin = new Thickness(24) };
        f.Children.Add(Ui.Text("Müşteri (cari) seç", 19, true));
        _search = new TextBox { FontSize = 17, MinHeight = 48, Margin = new Thickness(0, 10, 0, 0), Tag = "Ad, cari kodu veya telefon yazın" };
        f.Children.Add(_search);
        _list = new ListBox { Margin = new Thickness(0, 10, 0, 0), Height = 360, BorderBrush = Ui.Res<Brush>("Line"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch };
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        f.Children.Add(_list);
        _empty = Ui.Text("", 13, brush: "InkSoft");
        _empty.Margin = new Thickness(0, 6, 0, 0);
        f.Children.Add(_empty);
        var bottom = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var addBtn = Ui.Btn("+ Yeni cari", "GhostBtn");
        addBtn.Margin = new Thickness(0);
        // Creating accounts needs the AccountManage permission; without it the button is disabled
        // and its tooltip explains why.
        addBtn.IsEnabled = by.Can(Permission.AccountManage);
        if (!addBtn.IsEnabled) addBtn.ToolTip = "Cari kart oluşturma yetkiniz yok";
        DockPanel.SetDock(addBtn, Dock.Left);
        bottom.Children.Add(addBtn);
        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = Ui.Btn("Vazgeç", "GhostBtn");
        // Esc closes with no selection, and Enter runs the same Done path as the "Seç" button.
        cancel.IsCancel = true;
        var ok = Ui.Btn("Seç", "Btn");
        ok.IsDefault = true;
        btns.Children.Add(cancel);
        btns.Children.Add(ok);
        bottom.Children.Add(btns);
        f.Children.Add(bottom);
        Content = f;

        // Daraltırken eski sonucun yansımaması için debounce + sürüm kilidi
        var debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        // Stopping first makes the tick fire once per pause in typing rather than repeating every
        // 150 ms.
        debounce.Tick += async (_, _) => { debounce.Stop(); await LoadAsync(); };
        _search.TextChanged += (_, _) => { debounce.Stop(); debounce.Start(); };
        _search.PreviewKeyDown += (_, e) =>
        {
            // Arrow keys drive the list while focus stays in the search box; Down is clamped to
            // the last item (3 items at index 2 stays at 2), Up stops at 0, and marking them
            // handled keeps the caret from moving.
            if (e.Key == System.Windows.Input.Key.Down && _list.Items.Count > 0)
            { _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Up && _list.SelectedIndex > 0)
            { _list.SelectedIndex--; e.Handled = true; }
        };
        _list.MouseDoubleClick += (_, _) => Done();
        ok.Click += (_, _) => Done();
        addBtn.Click += async (_, _) =>
        {
            // A null first argument opens the edit window for a new account; the ChangePrice
            // permission is passed through to it.
            var win = new AccountEditWindow(null, by.Can(Permission.ChangePrice)) { Owner = this };
            if (win.ShowDialog() != true || win.Result == null) return;
            try
            {
                // Any PosException from creating or re-listing is shown in red in the status text,
                // and the dialog stays open.
                var id = await svc.CreateAsync(win.Result, win.Opening, by);
                // The whole unfiltered list is fetched again to find the row with the new id; if
                // no such row is found, the dialog does not close.
                var all = await svc.ListAsync(null, false, false, false);
                Selected = all.FirstOrDefault(r => r.Id == id);
                if (Selected != null) DialogResult = true;
            }
            catch (PosException ex) { _empty.Text = ex.Message; _empty.Foreground = Ui.Res<Brush>("Danger"); }
        };
        Loaded += async (_, _) => { _search.Focus(); await LoadAsync(); };
    }

    private async Task LoadAsync()
    {
        // The version is captured before the await so the check after it can detect a newer call.
        var v = ++_version;
        var rows = await _svc.ListAsync(_search.Text, false, false, false);
        if (v != _version) return; // Daraltırken eski (daha geniş) sonuç yansımasın
        // The list is cleared only after the version check, so a stale call never wipes a newer
        // result; at most 200 customer rows are added after filtering.
        _list.Items.Clear();
        // Yalnızca müşteri carileri listelenir
        foreach (var r in rows.Where(r => r.Type is AccountType.Customer or AccountType.Both).Take(200))
        {
            var g = new Grid { Margin = new Thickness(6, 7, 6, 7) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(Ui.Text(r.Name, 15, true));
            left.Children.Add(Ui.Text(r.Code + (r.Phone == null ? "" : " · " + r.Phone) +
                                      (r.HasCreditLimit ? " · limit " + Fmt.M(r.CreditLimit) : ""), 12.5, brush: "InkSoft"));
            // A positive balance is drawn in the Danger brush; zero or negative balances use
            // InkSoft.
            var bal = Ui.Text(Form.BalanceText(r.Balance), 14, true, r.Balance > 0 ? "Danger" : "InkSoft");
            bal.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(bal, 1);
            g.Children.Add(left);
            g.Children.Add(bal);
            // Tag carries the AccountRow so Done can read it back from the selected item.
            var item = new ListBoxItem { Content = g, Tag = r, MinHeight = 52 };
            System.Windows.Automation.AutomationProperties.SetName(item, r.Name);
            _list.Items.Add(item);
        }
        // Preselecting the first row lets Enter take the top match right away.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        _empty.Foreground = Ui.Res<Brush>("InkSoft");
        // The foreground is reset because an earlier create error may have turned this text red;
        // the empty message differs for a blank search versus a search with no match.
        _empty.Text = _list.Items.Count == 0
            ? (_search.Text.Trim().Length > 0 ? "Eşleşen müşteri yok. “+ Yeni cari” ile ekleyebilirsiniz." : "Henüz müşteri carisi yok. “+ Yeni cari” ile ekleyin.")
            : "";
    }

    private void Done()
    {
        // With nothing selected the call does nothing and the dialog stays open.
        if (_list.SelectedItem is ListBoxItem { Tag: AccountRow r }) { Selected = r; DialogResult = true; }
    }
}
