/*
 * Manages this register's label printer profiles in a window built in code, with a profile list on
 * the left and an edit form on the right. Profiles are loaded once in the constructor, edited in
 * place, and written back in full through Persist after adding, removing, each Apply that passes
 * and each test result. Fill rebuilds both the list and the form for one profile. Its local Apply
 * copies the form into that profile and runs first in Save, status query, test print and
 * calibration, so those actions use the values on screen. Test printing needs the "label-designer"
 * module and a roll size from PromptSize.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Hardware.Printing;

namespace CalleLix.Desktop.Views;

/// <summary>Barkod Etiket Yazıcıları: bu kasaya bağlı etiket yazıcıları (USB/Windows sürücüsü veya Ethernet), dili/DPI/kaydırma/koyuluk ayarları ile deneme etiketi.</summary>
public sealed class LabelPrintersWindow : Window
{
    private readonly IPrinterTransport _transport;
    private readonly ILicenseGate _gate;
    /// <summary>
    /// The list that Persist writes in full; list box items hold these same objects in their Tag,
    /// so edits to a profile show up after the next Fill.
    /// </summary>
    private readonly List<LabelPrinterProfile> _list;
    private readonly ListBox _box = new() { MinHeight = 260 };
    /// <summary>
    /// The profile shown in the form, or null when the list is empty; the selection handler
    /// compares against it by reference.
    /// </summary>
    private LabelPrinterProfile? _cur;
    private readonly StackPanel _edit = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// Millimetre values are formatted and parsed with this culture, so the decimal separator is a
    /// comma; inputs have '.' replaced by ',' before parsing.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public LabelPrintersWindow(IPrinterTransport transport, ILicenseGate gate)
    {
        _transport = transport; _gate = gate;
        _list = LabelPrinterStore.Load(AppPaths.DataDir);
        Title = "Barkod Etiket Yazıcıları";
        Width = 920; Height = 700;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Ui.Res<Brush>("Paper"); FontFamily = Ui.Res<FontFamily>("UiFont"); TextElement.SetForeground(this, Ui.Res<Brush>("Ink"));
        Icon = (ImageSource?)BitmapFrame.Create(new Uri("pack://application:,,,/Assets/quadano.ico"));

        var root = new DockPanel { Margin = new Thickness(20, 16, 20, 16) };
        var head = new StackPanel(); DockPanel.SetDock(head, Dock.Top);
        head.Children.Add(Ui.Text("Barkod Etiket Yazıcıları", 20, true)); head.Children.Add(Ui.Text("Bu kasaya bağlı etiket yazıcıları. USB yazıcılar Windows'a sürücüsüyle kurulur ve buradan seçilir; Ethernet yazıcılar IP adresiyle (genellikle port 9100) bağlanır. TSPL (TSC, Xprinter, Gprinter vb.) ve ZPL (Zebra) dilinde doğrudan komut gönderilir; diğer yazıcılar Windows sürücüsüyle basar.", 12.5, false, "InkSoft")); root.Children.Add(head);
        var pf = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(pf, Dock.Bottom);
        var close = Ui.Btn("Kapat", "GhostBtn"); close.Click += (_, _) => Close(); DockPanel.SetDock(close, Dock.Right);
        pf.Children.Add(close); pf.Children.Add(_status);
        root.Children.Add(pf);
        var left = new DockPanel { Width = 250, Margin = new Thickness(0, 12, 16, 0) }; DockPanel.SetDock(left, Dock.Left);
        var leftBtns = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) }; DockPanel.SetDock(leftBtns, Dock.Bottom);
        var addBtn = new Button { Content = "Yeni yazıcı", Style = Ui.Res<Style>("GhostBtn"), Margin = new Thickness(0, 0, 4, 0) };
        // The first profile added becomes the default because the list is still empty. The printer
        // name is prefilled with the first installed Windows printer, or empty if there is none.
        // The new profile is saved before the user edits it.
        addBtn.Click += (_, _) => { var p = new LabelPrinterProfile { Name = "Etiket yazıcısı " + (_list.Count + 1), IsDefault = _list.Count == 0, PrinterName = PrinterTransport.WindowsPrinters().FirstOrDefault() ?? "" }; _list.Add(p); Persist(); Fill(p); };
        var delBtn = new Button { Content = "Kaldır", Style = Ui.Res<Style>("GhostBtn") };
        // Nothing changes unless the confirmation dialog returns true; after removal the form
        // shows the first remaining profile, or the empty message if none remain.
        delBtn.Click += (_, _) => { if (_cur is null) return; if (new PromptWindow("Yazıcıyı kaldır", "“" + _cur.Name + "” bu kasadan kaldırılsın mı?", null, true) { Owner = this }.ShowDialog() != true) return; _list.Remove(_cur); Persist(); Fill(_list.FirstOrDefault()); };
        leftBtns.Children.Add(addBtn); leftBtns.Children.Add(delBtn); left.Children.Add(leftBtns);
        // Fill itself clears the items and sets SelectedItem, which raises this event; the Tag
        // check skips the null selection left by Clear, and the p != _cur check stops Fill from
        // re-entering for the profile it is already drawing.
        _box.SelectionChanged += (_, _) => { if (_box.SelectedItem is ListBoxItem it && it.Tag is LabelPrinterProfile p && p != _cur) Fill(p); };
        left.Children.Add(_box);
        root.Children.Add(left);
        var scroll = new ScrollViewer { Content = _edit, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 12, 0, 0) };
        root.Children.Add(scroll);
        Content = root;
        // Opens on the default profile, else the first one, else the empty message.
        Fill(_list.FirstOrDefault(p => p.IsDefault) ?? _list.FirstOrDefault());
    }

    private void Persist() => LabelPrinterStore.Save(AppPaths.DataDir, _list);

    private void Fill(LabelPrinterProfile? p)
    {
        // Set before the list is rebuilt so that the SelectionChanged events raised below already
        // see p == _cur and are ignored.
        _cur = p;
        // Yazıcı listesi her seçimde yenilenir
        _box.Items.Clear();
        foreach (var x in _list)
        {
            var kind = x.Language switch { LabelLanguage.Tspl => "TSPL", LabelLanguage.Zpl => "ZPL", _ => "Windows sürücüsü" };
            // Two-line entry such as "Depo ★" over "TSPL · 203 DPI"; the star marks the default
            // profile.
            _box.Items.Add(new ListBoxItem { Content = $"{x.Name}{(x.IsDefault ? "  ★" : "")}\n{kind} · {x.Dpi} DPI", Tag = x, Padding = new Thickness(8, 6, 8, 6) });
            if (x == p) _box.SelectedItem = _box.Items[^1];
        }

        _edit.Children.Clear();
        // With no profile there is no form, so Apply and the action buttons are never created.
        if (p is null) { _edit.Children.Add(Ui.Text("Henüz etiket yazıcısı yok. “Yeni yazıcı” ile ekleyin.", 14, false, "InkSoft")); return; }

        var name = new TextBox { Text = p.Name, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 260 };
        Field("Ad", name);
        var lang = Combo(new[] { (LabelLanguage.WindowsDriver, "Windows yazıcı sürücüsü (her marka)"), (LabelLanguage.Tspl, "TSPL / TSPL2 — TSC, Xprinter, Gprinter ve uyumlular"), (LabelLanguage.Zpl, "ZPL II — Zebra ve ZPL uyumlular") }, p.Language);
        Field("Yazıcı dili", lang, "Emin değilseniz Windows sürücüsü seçin. TSPL/ZPL, yazıcının kendi komut diliyle daha hızlı ve keskin basar.");
        var conn = Combo(new[] { (PrinterConnection.WindowsQueue, "USB / Windows'ta kurulu yazıcı"), (PrinterConnection.Tcp, "Ethernet (IP adresi)"), (PrinterConnection.File, "Dosyaya yaz (deneme, yazıcısız)") }, p.Connection);
        Field("Bağlantı", conn);
        // Düzenlenebilir: Windows'ta kayıtlı yazıcı adı veya "Dosya" bağlantısında bir klasör yolu yazılabilir
        var prn = new ComboBox { IsEditable = true, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 260 };
        foreach (var w in PrinterTransport.WindowsPrinters()) prn.Items.Add(w);
        // Set after the items are added so that a folder path or a name not among the installed
        // printers still shows as free text.
        prn.Text = p.PrinterName;
        Field("Windows yazıcısı / dosya klasörü", prn, "USB: yazıcının Windows'taki adı. Dosya: etiket dosyalarının yazılacağı klasör.");
        var host = new TextBox { Text = p.Host, Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
        var port = new TextBox { Text = p.Port.ToString(), Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        Field("IP adresi (Ethernet)", host);
        Field("Port", port, "Çoğu etiket yazıcısında 9100.");
        // If the stored DPI is not 203, 300 or 600, nothing is selected and Apply falls back to
        // 203 through Pick.
        var dpi = Combo(new[] { (203, "203 DPI (8 nokta/mm) — en yaygın"), (300, "300 DPI (12 nokta/mm)"), (600, "600 DPI") }, p.Dpi);
        Field("Çözünürlük", dpi, "Yazıcının etiketinde/kutusunda yazar. Yanlış DPI etiketin küçük veya büyük basılmasına yol açar.");
        // Formatted with the Turkish culture, so an offset of 1.5 mm shows as "1,5".
        var ox = new TextBox { Text = p.OffsetXmm.ToString("0.##", Tr), Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        var oy = new TextBox { Text = p.OffsetYmm.ToString("0.##", Tr), Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        Field("Yatay kaydırma (mm)", ox, "Test etiketi sağa/sola kaymışsa düzeltin (negatif değer sola).");
        Field("Dikey kaydırma (mm)", oy);
        var gap = new TextBox { Text = p.GapMm.ToString("0.##", Tr), Width = 100, HorizontalAlignment = HorizontalAlignment.Left };
        Field("Etiketler arası boşluk (mm)", gap, "Rulodaki iki etiket arasındaki boşluk; çoğu ruloda 2–3 mm.");
        var dark = new Slider { Minimum = 0, Maximum = 15, Value = p.Darkness, Width = 260, HorizontalAlignment = HorizontalAlignment.Left, IsSnapToTickEnabled = true, TickFrequency = 1, TickPlacement = System.Windows.Controls.Primitives.TickPlacement.BottomRight };
        Field("Koyuluk (0–15)", dark, "Barkod soluk çıkıyorsa artırın, çubuklar birbirine karışıyorsa azaltın. (TSPL/ZPL)");
        // Range(2, 5) yields speeds 2 to 6; the stored value is clamped so one item is always
        // selected, e.g. a stored 8 shows as 6.
        var speed = Combo(Enumerable.Range(2, 5).Select(i => (i, i + " inç/sn")), Math.Clamp(p.Speed, 2, 6));
        Field("Hız", speed, "Barkod kalitesi için 3–4 önerilir. (TSPL/ZPL)");
        var rot = new CheckBox { Content = "Baskıyı 180° çevir (etiketler ters çıkıyorsa)", IsChecked = p.Rotate180, Margin = new Thickness(0, 10, 0, 0) };
        _edit.Children.Add(rot);
        var def = new CheckBox { Content = "Bu kasanın varsayılan etiket yazıcısı", IsChecked = p.IsDefault, Margin = new Thickness(0, 6, 0, 0) };
        _edit.Children.Add(def);
        if (!string.IsNullOrEmpty(p.LastTest)) _edit.Children.Add(Ui.Text("Son test: " + p.LastTest, 12.5, false, "InkSoft"));

        var row = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        // On success Fill redraws the list as well, so a changed name, star or DPI appears there.
        Btn("Kaydet", "Btn", async () => { if (Apply()) { _status.Text = "Kaydedildi."; _status.Foreground = Ui.Res<Brush>("InkSoft"); Fill(p); } });
        Btn("Durumu sorgula", "GhostBtn", async () =>
        {
            if (!Apply()) return;
            // Known and online shows "Hazır görünüyor", known and offline shows "Hazır değil" in
            // the danger colour, and anything else shows "Durum bilinmiyor". For TSPL/ZPL over
            // Ethernet a note is appended that a successful connection still means the printer is
            // on the network.
            var st = await _transport.QueryStatusAsync(p.Target(), default); _status.Text = (st.Known ? st.Online ? "Hazır görünüyor: " : "Hazır değil: " : "Durum bilinmiyor: ") + st.Message + (p.Language != LabelLanguage.WindowsDriver && p.Connection == PrinterConnection.Tcp ? " (Durum sorgusu ESC/POS komutudur; etiket yazıcıları yanıt vermeyebilir — bağlantı açıldıysa yazıcı ağdadır.)" : ""); _status.Foreground = Ui.Res<Brush>(st.Known && !st.Online ? "Danger" : "InkSoft");
        });
        Btn("Test etiketi yazdır", "GhostBtn", async () =>
        {
            if (!Apply()) return;
            // The licence is checked before the size prompt; WhyNot may give null, hence the
            // empty-string fallback.
            if (!_gate.HasModule("label-designer")) { _status.Text = _gate.Current.WhyNot("label-designer") ?? ""; _status.Foreground = Ui.Res<Brush>("Danger"); return; }
            // Ölçü, takılı etiket rulosunun gerçek ölçüsü olarak kullanıcıya sorulur
            var sizeAns = PromptSize();
            if (sizeAns is null) return;
            var (w, h) = sizeAns.Value;
            var design = Services.LabelPrinting.TestDesign(w, h);
            var sample = LabelData.Sample("Örnek İşletme");
            // Prints one copy of sample data on a test design of the entered size; r.Sent only
            // says the data was sent, not that a label came out.
            var r = await Services.LabelPrinting.PrintAsync(p, design, new[] { new Services.LabelPrinting.Item(sample, 1, "test") }, _transport);
            // The result is recorded and persisted even when sending failed, so "Son test" always
            // shows the latest attempt.
            p.LastTest = $"{DateTime.Now:dd.MM.yyyy HH:mm} · {w:0.#}×{h:0.#} mm · " + (r.Sent ? "gönderildi (fiziksel çıktı onaylanmadı)" : "gönderilemedi");
            Persist();
            _status.Text = r.Message + (r.Sent ? " Etiket çıktıysa ve çerçeve kenarlara eşit uzaklıktaysa “Çıktı geldi” ile onaylayın; kaymışsa kaydırma değerlerini düzeltin." : "");
            _status.Foreground = Ui.Res<Brush>(r.Sent ? "InkSoft" : "Danger");
            Fill(p);   // "Son test" satırı için form yeniden çizilir
        });
        Btn("Çıktı geldi", "GhostBtn", () =>
        {
            // Does not call Apply; Fill redraws the form from the profile, so unsaved form edits
            // are replaced by the stored values.
            p.LastTest = $"{DateTime.Now:dd.MM.yyyy HH:mm} · test etiketi kullanıcı tarafından ONAYLANDI (fiziksel çıktı)";
            Persist();
            _status.Text = "Fiziksel çıktı onayı kaydedildi.";
            _status.Foreground = Ui.Res<Brush>("InkSoft");
            Fill(p);
            return Task.CompletedTask;
        });
        Btn("Kalibrasyon (boşluk algılama)", "GhostBtn", async () =>
        {
            if (!Apply()) return;
            // Driver-based printers get only instructions; no command is sent to them.
            if (p.Language == LabelLanguage.WindowsDriver) { _status.Text = "Windows sürücüsüyle kalibrasyon, sürücünün “Yazdırma tercihleri” ekranından veya yazıcının düğmesinden yapılır (çoğu modelde FEED tuşuna basılı tutarak)."; _status.Foreground = Ui.Res<Brush>("InkSoft"); return; }
            var cal = PromptSize();
            if (cal is null) return;
            try
            {
                // TSPL calibration uses the profile and the entered size, while the ZPL command
                // takes no arguments; only the three exception types in the filter below are
                // turned into a status message.
                await _transport.SendAsync(p.Target(), p.Language == LabelLanguage.Tspl ? Tspl.Calibrate(p, cal.Value.w, cal.Value.h) : Zpl.Calibrate(), default);
                _status.Text = $"Kalibrasyon komutu gönderildi ({(p.Language == LabelLanguage.Tspl ? "TSPL GAPDETECT" : "ZPL ~JC")}). Yazıcı birkaç etiket ilerletebilir.";
                _status.Foreground = Ui.Res<Brush>("InkSoft");
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { _status.Text = "Gönderilemedi: " + e.Message; _status.Foreground = Ui.Res<Brush>("Danger"); }
        });
        _edit.Children.Add(row);

        // Stacks label, control and optional hint, and gives the control the label as its
        // automation name so assistive tools announce it.
        void Field(string label, FrameworkElement c, string? hint = null)
        {
            var box = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            box.Children.Add(new TextBlock { Text = label, Style = Ui.Res<Style>("FieldLabel") });
            box.Children.Add(c);
            if (hint != null) box.Children.Add(Ui.Text(hint, 11.5, false, "InkSoft"));
            AutomationProperties.SetName(c, label);
            _edit.Children.Add(box);
        }

        // Düzenleme alanlarını nesneye işler; geçersiz değer -> nazik mesaj (Kaydet'te ve her test/sorgudan önce çağrılır).
        bool Apply()
        {
            // Checks run in order and stop at the first failure, which is shown through Say.
            if (string.IsNullOrWhiteSpace(name.Text)) { Say("Ad boş olamaz.", true); return false; }
            // Both offsets accept '.' or ','; for example "1.5" becomes "1,5" and parses to 1.5.
            // Each must lie within ±20 mm.
            if (!double.TryParse(ox.Text.Replace('.', ','), NumberStyles.Float, Tr, out var offX) || !double.TryParse(oy.Text.Replace('.', ','), NumberStyles.Float, Tr, out var offY) || Math.Abs(offX) > 20 || Math.Abs(offY) > 20) { Say("Kaydırma -20 ile 20 mm arasında olmalı.", true); return false; }
            if (!double.TryParse(gap.Text.Replace('.', ','), NumberStyles.Float, Tr, out var gapMm) || gapMm < 0 || gapMm > 20) { Say("Boşluk 0–20 mm olmalı.", true); return false; }
            var connection = Pick(conn, PrinterConnection.WindowsQueue);
            // Checked only for Ethernet: the host must be a literal IP address, since
            // IPAddress.TryParse does not accept host names, and the port must be 1–65535.
            if (connection == PrinterConnection.Tcp && (!IPAddress.TryParse(host.Text.Trim(), out _) || !int.TryParse(port.Text, out var pt) || pt < 1 || pt > 65535)) { Say("Geçerli bir IP adresi ve port girin.", true); return false; }
            p.Name = name.Text.Trim();
            p.Language = Pick(lang, LabelLanguage.WindowsDriver);
            p.Connection = connection;
            p.PrinterName = prn.Text.Trim();
            p.Host = host.Text.Trim();
            // The port was validated only for Ethernet, so for other connections non-numeric text
            // is stored as 9100.
            p.Port = int.TryParse(port.Text, out var pn) ? pn : 9100;
            p.Dpi = Pick(dpi, 203);
            p.OffsetXmm = offX;
            p.OffsetYmm = offY;
            p.GapMm = gapMm;
            p.Darkness = (int)dark.Value;
            // Falls back to 4 when no speed item is selected.
            p.Speed = Pick(speed, 4);
            p.Rotate180 = rot.IsChecked == true;
            // Checking the box clears the flag on every other profile; leaving it unchecked
            // changes no flag.
            if (def.IsChecked == true)
                foreach (var other in _list) other.IsDefault = other == p;
            // Runs after the fields have been copied into p, so a rejected driver-over-Ethernet
            // combination leaves the new values in memory without calling Persist.
            if (p.Language == LabelLanguage.WindowsDriver && p.Connection == PrinterConnection.Tcp) { Say("Windows sürücüsüyle basmak için yazıcıyı Windows'a ekleyin ve “USB / Windows'ta kurulu yazıcı” seçin; Ethernet bağlantısı TSPL veya ZPL dili gerektirir.", true); return false; }
            // Every Apply that passes saves, so the query, test and calibration buttons also save
            // the form.
            Persist();
            return true;
        }

        // Buttons are appended to the row in the order Btn is called, which sets their on-screen
        // order.
        Button Btn(string t, string style, Func<Task> a)
        {
            var b = new Button { Content = t, Style = Ui.Res<Style>(style), Margin = new Thickness(0, 0, 8, 8), MinWidth = 120 };
            b.Click += async (_, _) => await a();
            row.Children.Add(b);
            return b;
        }

        // An item is preselected when its value equals val under the default equality comparer; if
        // none matches, nothing is selected.
        static ComboBox Combo<T>(IEnumerable<(T value, string text)> items, T val)
        {
            var cb = new ComboBox { MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 260 };
            foreach (var (value, text) in items)
                cb.Items.Add(new ComboBoxItem { Content = text, Tag = value, IsSelected = EqualityComparer<T>.Default.Equals(value, val) });
            return cb;
        }

        // Returns the selected item's Tag when it is of type T, otherwise the fallback.
        static T Pick<T>(ComboBox c, T fallback) => c.SelectedItem is ComboBoxItem { Tag: T v } ? v : fallback;
    }

    /// <summary>Takılı etiket rulosunun ölçüsünü (genişlik × yükseklik, mm) sorar; anlaşılamazsa mesaj verip null döner.</summary>
    private (double w, double h)? PromptSize()
    {
        var ans = new PromptWindow("Etiket ölçüsü", "Takılı etiket rulosunun ölçüsü (genişlik × yükseklik, mm). Örnek: 50x30", "50x30") { Owner = this };
        if (ans.ShowDialog() != true) return null;
        // Normalises the answer; for example "50 × 30" becomes "50x30" and splits into "50" and
        // "30".
        var parts = ans.Answer.ToLowerInvariant().Replace('×', 'x').Replace(" ", "").Split('x');
        // Accepts exactly two numbers, width 10–220 mm and height 8–400 mm; "62,5x40" gives (62.5,
        // 40).
        if (parts.Length == 2 && double.TryParse(parts[0].Replace('.', ','), NumberStyles.Float, Tr, out var w) && double.TryParse(parts[1].Replace('.', ','), NumberStyles.Float, Tr, out var h) && w >= 10 && h >= 8 && w <= 220 && h <= 400) return (w, h);
        // The error appears in the status line and null makes both callers stop without sending
        // anything.
        Say("Ölçü anlaşılamadı. Örnek: 50x30", true); return null;
    }

    /// <summary>
    /// Error messages use the danger brush and other messages use the soft ink brush.
    /// </summary>
    private void Say(string s, bool err) { _status.Text = s; _status.Foreground = Ui.Res<Brush>(err ? "Danger" : "InkSoft"); }
}
