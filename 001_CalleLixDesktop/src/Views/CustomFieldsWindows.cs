/*
 * Two WPF dialogs for optional per-product fields, both backed by ICustomFieldService.
 * CustomFieldsWindow loads one product's field values and builds an editor for each field by its
 * type. On save it reads every editor back to a string and sends the whole map in one
 * SetValuesAsync call. CustomFieldDefsWindow lists all definitions, including inactive ones. From
 * it the user can add a field under a key generated from its label, toggle a field's active state,
 * or apply the preset set for the profile code. Values travel as strings: dates as yyyy-MM-dd in
 * invariant culture, yes/no as "1"/"0", choices as option text, and an unset editor as null.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Desktop.Views;

/// <summary>Bir ürünün ek alan değerlerinin girildiği pencere; kayıt yalnızca bu ürün için yapılır.</summary>
public sealed class CustomFieldsWindow : Window
{
    private readonly ICustomFieldService _svc;
    private readonly Product _p;
    private readonly Guid? _user;
    private readonly string _profile;
    private readonly StackPanel _form = new();
    private readonly TextBlock _status = Ui.Text("", 13);
    /// <summary>
    /// Maps each field id to its field view and editor. BuildAsync fills it and SaveAsync reads
    /// every entry, so it must be rebuilt in step with _form.
    /// </summary>
    private readonly Dictionary<Guid, (CustomFieldView F, FrameworkElement Ctl)> _ctl = [];
    public CustomFieldsWindow(ICustomFieldService svc, Product p, Guid? user, string profileCode)
    {
        _svc = svc; _p = p; _user = user; _profile = profileCode;
        Ui.Base(this, "Ek ürün alanları", 640);
        var col = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        col.Children.Add(Ui.Text("Ek alanlar — " + p.Name, 20, bold: true));
        col.Children.Add(Ui.Text("Yalnızca doldurduğunuz alanlar kaydedilir; boş bırakılanlar ürüne eklenmez.", 13, brush: "InkSoft"));
        col.Children.Add(_form);
        col.Children.Add(_status);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var specs = Ui.Btn("Alan tanımları", "GhostBtn");
        specs.Click += async (_, _) =>
        {
            // ShowDialog blocks until the definitions window closes. The rebuild afterwards picks
            // up changed definitions, but it discards any values typed here and not yet saved.
            new CustomFieldDefsWindow(_svc, _user, _profile) { Owner = this }.ShowDialog();
            await BuildAsync();
        };
        var cancel = Ui.Btn("Vazgeç", "GhostBtn");
        // Cancel passes false to Pane.Finish, while a successful save passes true.
        cancel.Click += (_, _) => Pane.Finish(this, false);
        var save = Ui.Btn("Kaydet");
        save.Click += async (_, _) => await SaveAsync();
        actions.Children.Add(specs);
        actions.Children.Add(cancel);
        actions.Children.Add(save);
        col.Children.Add(actions);
        var sc = new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 700 };
        Content = sc;
        Loaded += async (_, _) => await BuildAsync();
    }
    private async Task BuildAsync()
    {
        // Both collections are cleared together, so SaveAsync never reads an editor left over from
        // an earlier build.
        _form.Children.Clear();
        _ctl.Clear();
        var vals = await _svc.ValuesAsync(_p.Id);
        // With no values the form shows only a hint and _ctl stays empty, so a save then sends an
        // empty map.
        if (vals.Count == 0)
        {
            _form.Children.Add(Ui.Text("Henüz ek alan tanımlanmamış. “Alan tanımları” ile ekleyin; sektörünüze uygun öneriler de orada.", 13.5, brush: "InkSoft"));
            return;
        }
        foreach (var v in vals)
        {
            var f = v.Field;
            // For Date, a stored value not in exact yyyy-MM-dd form leaves the picker empty, and
            // Read then returns null for it. For YesNo, index 0 is the "—" placeholder, "1"
            // selects index 1 and "0" selects index 2. For Choice, a stored value missing from the
            // options is appended so it stays selected: options [A, B] with stored "C" give items
            // [—, A, B, C] with C selected. Number text goes through CustomFieldRules.Display, and
            // plain text is capped at 200 characters.
            Control ctl = f.Type switch
            {
                CustomFieldType.Date => new DatePicker { SelectedDateFormat = DatePickerFormat.Short, SelectedDate = DateTime.TryParseExact(v.Value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null },
                CustomFieldType.YesNo => new ComboBox { ItemsSource = new[] { "—", "Evet", "Hayır" }, SelectedIndex = v.Value == "1" ? 1 : v.Value == "0" ? 2 : 0 },
                CustomFieldType.Choice => new ComboBox { ItemsSource = new[] { "—" }.Concat(f.Options).Concat(v.Value != null && !f.Options.Contains(v.Value) ? [v.Value] : Array.Empty<string>()).ToList(), SelectedItem = v.Value ?? "—" },
                CustomFieldType.Number => new TextBox { Text = v.Value == null ? "" : CustomFieldRules.Display(f.Type, v.Value, null) },
                _ => new TextBox { Text = v.Value ?? "", MaxLength = 200 }
            };
            // Gives assistive technology the field label as the editor's accessible name.
            AutomationProperties.SetName(ctl, f.Label);
            ctl.MinHeight = 42;
            _ctl[f.Id] = (f, ctl);
            _form.Children.Add(Pane.Field(f.Label + (string.IsNullOrEmpty(f.Unit) ? "" : " (" + f.Unit + ")"), ctl));
        }
    }
    /// <summary>
    /// Reverses BuildAsync's mapping. Arms are tried in order, so the YesNo guard must come before
    /// the general ComboBox arm; otherwise a yes/no field would return "Evet" or "Hayır" instead of
    /// "1"/"0". A TextBox returns its text as-is, including an empty string.
    /// </summary>
    private string? Read(CustomFieldView f, FrameworkElement c) => c switch
    {
        DatePicker p => p.SelectedDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        ComboBox cb when f.Type == CustomFieldType.YesNo => cb.SelectedIndex == 1 ? "1" : cb.SelectedIndex == 2 ? "0" : null,
        ComboBox cb => cb.SelectedItem is string s && s != "—" ? s : null,
        TextBox t => t.Text,
        _ => null
    };
    private async Task SaveAsync()
    {
        try
        {
            // Every editor is sent, including unset ones as null. On PosException the window stays
            // open and shows the message in the Danger brush.
            await _svc.SetValuesAsync(_p.Id, _ctl.ToDictionary(kv => kv.Key, kv => Read(kv.Value.F, kv.Value.Ctl)), _user);
            Pane.Finish(this, true);
        }
        catch (PosException ex) { _status.Text = ex.Message; _status.Foreground = Ui.Res<System.Windows.Media.Brush>("Danger"); }
    }
}

/// <summary>Ek alan tanımlarının yönetimi: alan ekleme/pasif yapma; sektöre göre öneri seti.</summary>
public sealed class CustomFieldDefsWindow : Window
{
    private readonly ICustomFieldService _svc;
    private readonly Guid? _user;
    private readonly string _profile;
    /// <summary>
    /// Input length caps: 60 for the label, 600 for options, 12 for the unit.
    /// </summary>
    private readonly TextBox _label = new() { MaxLength = 60 }, _options = new() { MaxLength = 600 }, _unit = new() { MaxLength = 12 };
    /// <summary>
    /// AddAsync converts SelectedIndex + 1 to CustomFieldType, so this item order must match the
    /// enum order that TypeName uses: Text, Number, Date, YesNo, Choice.
    /// </summary>
    private readonly ComboBox _type = new() { ItemsSource = new[] { "Metin", "Sayı", "Tarih", "Evet / Hayır", "Seçenek listesi" }, SelectedIndex = 0 };
    private readonly StackPanel _rows = new();
    private readonly TextBlock _status = Ui.Text("", 13);
    public CustomFieldDefsWindow(ICustomFieldService svc, Guid? user, string profileCode)
    {
        _svc = svc; _user = user; _profile = profileCode;
        Ui.Base(this, "Ek alan tanımları", 700);
        AutomationProperties.SetName(_label, "Alan adı"); AutomationProperties.SetName(_type, "Alan türü"); AutomationProperties.SetName(_options, "Seçenekler"); AutomationProperties.SetName(_unit, "Birim");
        var col = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        col.Children.Add(Ui.Text("Ek alan tanımları", 20, bold: true));
        col.Children.Add(Ui.Text("Alanlar tüm ürünlerde isteğe bağlıdır. Pasif yapılan alanın girilmiş değerleri silinmez.", 13, brush: "InkSoft"));
        col.Children.Add(_rows);
        col.Children.Add(Ui.Text("Yeni alan", 15, bold: true));
        ((FrameworkElement)col.Children[^1]).Margin = new Thickness(0, 16, 0, 0);
        var grid = Pane.Cols(3, 2.2, 1.2);
        Pane.At(grid, 0, Pane.Field("Alan adı", _label));
        Pane.At(grid, 1, Pane.Field("Tür", _type));
        Pane.At(grid, 2, Pane.Field("Birim (sayı için)", _unit));
        foreach (var child in grid.Children.OfType<FrameworkElement>()) child.Margin = new Thickness(0, 0, 8, 0);
        col.Children.Add(grid);
        col.Children.Add(Pane.Field("Seçenekler (virgülle ayırın; yalnızca seçenek listesi için)", _options));
        var add = Ui.Btn("Alan ekle");
        add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 12, 0, 0);
        add.Click += async (_, _) => await AddAsync();
        col.Children.Add(add);
        col.Children.Add(_status);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var preset = Ui.Btn("Önerilen alanları ekle", "GhostBtn");
        preset.MinWidth = 170;
        preset.Click += async (_, _) => await PresetAsync();
        var closeB = Ui.Btn("Kapat");
        closeB.Click += (_, _) => Pane.Finish(this, true);
        actions.Children.Add(preset);
        actions.Children.Add(closeB);
        col.Children.Add(actions);
        var sc = new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 700 };
        Content = sc;
        Loaded += async (_, _) => await RefreshAsync();
    }
    /// <summary>
    /// Any type not matched earlier, including Choice, falls to "Seçenek listesi".
    /// </summary>
    private static string TypeName(CustomFieldType t) => t switch { CustomFieldType.Text => "Metin", CustomFieldType.Number => "Sayı", CustomFieldType.Date => "Tarih", CustomFieldType.YesNo => "Evet / Hayır", _ => "Seçenek listesi" };
    /// <summary>
    /// Builds a field key from a label. After lower-casing, Turkish letters map to ASCII and every
    /// other non-ASCII-alphanumeric becomes "_". Example: "Raf Ömrü (gün)" becomes
    /// "raf_omru__gun_", is trimmed to "raf_omru__gun", and collapses to "raf_omru_gun".
    /// </summary>
    private static string Slug(string s)
    {
        var map = new Dictionary<char, char> { ['ç'] = 'c', ['ğ'] = 'g', ['ı'] = 'i', ['ö'] = 'o', ['ş'] = 's', ['ü'] = 'u' };
        var raw = s.ToLower(Pane.Tr).Select(ch => map.TryGetValue(ch, out var m) ? m : ch).Select(ch => char.IsAsciiLetterOrDigit(ch) ? ch : '_').ToArray();
        var key = new string(raw).Trim('_');
        while (key.Contains("__")) key = key.Replace("__", "_");
        // The key must start with an ASCII letter: "2. el" becomes "alan_2_el", and an empty
        // result becomes "alan_".
        if (key.Length == 0 || !char.IsAsciiLetter(key[0])) key = "alan_" + key;
        // Truncation to 28 characters can leave a trailing underscore.
        return key.Length > 28 ? key[..28] : key;
    }
    /// <summary>
    /// Lists inactive definitions too, so they can be reactivated here.
    /// </summary>
    private async Task RefreshAsync()
    {
        _rows.Children.Clear();
        var all = await _svc.ListAsync(includeInactive: true);
        if (all.Count == 0) _rows.Children.Add(Pane.RowBorder(Ui.Text("Henüz alan tanımlı değil.", 13.5, brush: "InkSoft")));
        foreach (var f in all)
        {
            var grid = Pane.Cols(3, 1.8, 3, -1);
            Pane.At(grid, 0, Pane.Cell(f.Label + (f.IsActive ? "" : " (pasif)"), 14, bold: true, brush: f.IsActive ? null : "InkSoft"));
            Pane.At(grid, 1, Pane.Cell(TypeName(f.Type) + (string.IsNullOrEmpty(f.Unit) ? "" : " · " + f.Unit), 13, brush: "InkSoft"));
            Pane.At(grid, 2, Pane.Cell(f.Options.Count == 0 ? "" : string.Join(", ", f.Options), 13, brush: "InkSoft"));
            var act = Pane.Small(f.IsActive ? "Pasif yap" : "Etkinleştir", "GhostBtn");
            act.Width = 108;
            AutomationProperties.SetName(act, f.Label + " " + (f.IsActive ? "pasif yap" : "etkinleştir"));
            act.Click += async (_, _) =>
            {
                // Resends the field's current label, unit and options with the active flag
                // flipped, then reloads so the row text and button reflect the new state.
                try { await _svc.UpdateAsync(f.Id, f.Label, f.Unit, f.Options, !f.IsActive, _user); await RefreshAsync(); }
                catch (PosException ex) { Say(ex.Message, true); }
            };
            Pane.At(grid, 3, act);
            _rows.Children.Add(Pane.RowBorder(grid));
        }
    }
    /// <summary>
    /// err selects the Danger brush, otherwise CashGreen.
    /// </summary>
    private void Say(string s, bool err) { _status.Text = s; _status.Foreground = Ui.Res<System.Windows.Media.Brush>(err ? "Danger" : "CashGreen"); }
    private async Task AddAsync()
    {
        try
        {
            var type = (CustomFieldType)(_type.SelectedIndex + 1);
            // Options are parsed only for Choice, split on comma, semicolon or newline, trimmed,
            // with empties dropped: "A, B;;C" gives three options. Other types send null.
            var opts = type == CustomFieldType.Choice ? _options.Text.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : null;
            var key = Slug(_label.Text);
            // Inactive keys count as taken too. If "renk" exists the candidate becomes "renk_2",
            // then "renk_3", and so on. The suffix is added after Slug's 28-character cut, so it
            // can make the key longer.
            var existing = (await _svc.ListAsync(includeInactive: true)).Select(x => x.Key).ToHashSet();
            var candidate = key; var i = 2;
            while (existing.Contains(candidate)) candidate = key + "_" + i++;
            // A unit is sent only for Number fields.
            await _svc.DefineAsync(new CustomFieldInput(candidate, _label.Text, type, opts, type == CustomFieldType.Number ? _unit.Text : null), _user);
            Say("“" + _label.Text.Trim() + "” alanı eklendi.", false);
            // Inputs are cleared only after a successful define; on PosException they keep what
            // the user typed.
            _label.Text = ""; _options.Text = ""; _unit.Text = "";
            await RefreshAsync();
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }
    private async Task PresetAsync()
    {
        try
        {
            // The service returns how many preset fields it added, and 0 means all were already
            // defined.
            var added = await _svc.ApplyPresetAsync(_profile, _user);
            Say(added == 0 ? "Önerilen alanların tümü zaten tanımlı." : $"{added} önerilen alan eklendi. İstemediğinizi pasif yapabilirsiniz.", false);
            await RefreshAsync();
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }
}
