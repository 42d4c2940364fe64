/*
 * Edits a label design measured in millimetres. It shows the design as a bitmap drawn by
 * LabelRenderer at the chosen DPI, with a canvas of transparent rectangles on top for selecting,
 * dragging and resizing elements. Every committed edit goes through Change or Mutate, which push a
 * JSON snapshot for undo, apply the action, mark the design dirty and call SyncHeader and Render.
 * Render rebuilds the bitmap, the overlay, the property panel and the problem list in one pass.
 * Templates come from ILabelService: LoadTemplatesAsync fills the list and opens one, and
 * OpenTemplateAsync replaces the working design and resets history. The _syncing flag is raised
 * while code sets list, preset or size controls, so their handlers skip those updates.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Desktop.Services;

using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using DockPanel = System.Windows.Controls.DockPanel;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;

namespace CalleLix.Desktop.Views;

/// <summary>
/// Barkod ve etiket tasarım ekranı. Tuval yazıcıya gidecek görüntünün birebir aynısıdır
/// (<see cref="LabelRenderer"/>); öğeler mm ile konumlanır ve sürüklenerek/boyutlandırılarak düzenlenir.
/// </summary>
public sealed class LabelDesignerWindow : Window
{
	/// <summary>
	/// Services and session data passed in by the caller. _user may be null, and then every service
	/// call gets a null user id.
	/// </summary>
	private readonly ILabelService _svc;
	private readonly ICatalogService _cat;
	private readonly ILicenseGate _gate;
	private readonly IPrinterTransport _transport;
	private readonly SessionUser? _user;
	private readonly string _company;

	/// <summary>
	/// _tpl is the template record being edited: null before the first save, after archiving, or
	/// when no templates exist. _d is the working design that every edit changes. It starts as a
	/// 50×30 mm starter until a template opens.
	/// </summary>
	private LabelTemplate? _tpl;
	private LabelDesign _d = LabelPresets.Starter(50, 30);
	/// <summary>
	/// Product values put into field, barcode and QR elements for the preview, the PDF and the test
	/// print. PickSampleAsync replaces them, and the sample-data link resets them.
	/// </summary>
	private LabelData _data;
	/// <summary>
	/// Preview resolution in dots per inch. The constructor replaces 203 with the default printer
	/// profile's DPI when there is a profile, and the DPI combo can change it later.
	/// </summary>
	private int _dpi = 203;
	private double _zoom = 8;     // ekran pikseli / mm
	/// <summary>
	/// _sel is the element drawn with a resize handle and edited in the property panel. _clip holds
	/// a clone made by Ctrl+C, so later edits to the original do not reach it.
	/// </summary>
	private LabelElement? _sel;
	private LabelElement? _clip;
	/// <summary>
	/// Set by every committed edit and by Restore, and cleared on open, save and archive. It drives
	/// the close and switch prompts and the dot after the title.
	/// </summary>
	private bool _dirty;

	/// <summary>
	/// Each entry is a full JSON snapshot of size, gap and elements from Snapshot. Undo pushes the
	/// current state onto _redo before restoring from _undo, and redo does the reverse.
	/// </summary>
	private readonly Stack<string> _undo = new();
	private readonly Stack<string> _redo = new();

	// ── Arayüz ──
	private readonly ListBox _list = new() { MinHeight = 200, BorderThickness = new Thickness(0) };
	/// <summary>
	/// _img and _overlay share one Grid cell. Render gives the overlay the same size as the image,
	/// so overlay coordinates are millimetres times _zoom.
	/// </summary>
	private readonly Image _img = new() { SnapsToDevicePixels = true };
	/// <summary>
	/// A transparent brush rather than no background makes empty overlay areas hit-testable, so a
	/// click there can clear the selection.
	/// </summary>
	private readonly Canvas _overlay = new() { Background = Brushes.Transparent, ClipToBounds = false };
	private readonly Grid _surface = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(40) };
	/// <summary>
	/// Render and Select clear and refill _props through BuildProps. Render also refills _problems.
	/// </summary>
	private readonly StackPanel _props = new();
	private readonly StackPanel _problems = new();
	private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
	private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeights.SemiBold };
	private readonly TextBlock _zoomText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0), MinWidth = 44, TextAlignment = TextAlignment.Center };
	/// <summary>
	/// Holds one item per preset plus a final item with no tag for custom sizes. SyncHeader picks
	/// that last item when no preset matches.
	/// </summary>
	private readonly ComboBox _preset = new() { MinWidth = 150 };
	private readonly TextBox _wBox = new() { Width = 96 };
	private readonly TextBox _hBox = new() { Width = 96 };
	private readonly TextBox _gapBox = new() { Width = 88 };
	private readonly ComboBox _dpiBox = new() { Width = 90 };
	private readonly TextBox _sampleBox = new() { Width = 210, Tag = "barkod veya ürün adı" };
	private readonly TextBlock _sampleText = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
	/// <summary>
	/// True while code fills the template list or sets the preset combo and size boxes. The
	/// handlers test it so that these updates do not count as template switches or size edits.
	/// </summary>
	private bool _syncing;

	// Sürükleme/boyutlandırma durumu.
	private Point _dragStart;
	/// <summary>
	/// Drag state. _dragEl is the grabbed element, and _resizing tells whether the handle was
	/// grabbed rather than the body. _ox/_oy and _ow/_oh are the position and size at mouse-down,
	/// to which the delta in mm is added. _dragMoved and _dragSnap record whether a real move began
	/// and the design as it was before it.
	/// </summary>
	private LabelElement? _dragEl;
	private bool _dragMoved;
	private bool _resizing;
	private double _ox, _oy, _ow, _oh;
	private string? _dragSnap;

	/// <summary>
	/// Stores the services and seeds the preview data with the company name, or a fixed sample name
	/// when that is blank. It builds the UI and loads templates on Loaded, once ActualWidth and
	/// ActualHeight are set for FitZoom.
	/// </summary>
	public LabelDesignerWindow(ILabelService svc, ICatalogService cat, ILicenseGate gate,
		IPrinterTransport transport, SessionUser? user, string company)
	{
		_svc = svc;
		_cat = cat;
		_gate = gate;
		_transport = transport;
		_user = user;
		_company = company;
		_data = LabelData.Sample(string.IsNullOrWhiteSpace(company) ? "Örnek İşletme" : company);

		Title = "Barkod ve Etiket Tasarımcısı";
		Width = 1320;
		Height = 820;
		MinWidth = 1000;
		MinHeight = 640;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		ShowInTaskbar = false;
		Background = Ui.Res<Brush>("Paper");
		FontFamily = Ui.Res<FontFamily>("UiFont");
		System.Windows.Documents.TextElement.SetForeground(this, Ui.Res<Brush>("Ink"));
		Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/quadano.ico"));

		var prof = LabelPrinting.DefaultProfile();
		// With a default printer profile, the preview and validation start at that printer's DPI.
		// Without one they stay at 203.
		if (prof is not null) _dpi = prof.Dpi;

		Content = Build();
		PreviewKeyDown += OnKey;
		// Closing is cancelled when there are unsaved edits and the user declines the
		// confirmation.
		Closing += (_, e) =>
		{
			if (_dirty && !Ask("Kaydedilmemiş değişiklikler", "Şablondaki değişiklikler kaydedilmedi. Yine de kapatılsın mı?"))
				e.Cancel = true;
		};
		Loaded += async (_, _) => await LoadTemplatesAsync();
	}

	/// <summary>
	/// Builds the DockPanel layout: header and toolbars on top, problems and status at the bottom,
	/// the template list on the left and the property panel on the right. The centre canvas is
	/// added last, so it fills the remaining space.
	/// </summary>
	private UIElement Build()
	{
		var root = new DockPanel();

		// Üstte: başlık + araç çubuğu.
		var top = new StackPanel { Margin = new Thickness(16, 12, 16, 8) };
		DockPanel.SetDock(top, Dock.Top);

		var head = new DockPanel();
		var close = Ui.Btn("Kapat", "GhostBtn"); close.Click += (_, _) => Close();
		DockPanel.SetDock(close, Dock.Right);
		var save = Ui.Btn("Kaydet", "Btn"); save.Click += async (_, _) => await SaveAsync();
		DockPanel.SetDock(save, Dock.Right);
		var test = Ui.Btn("Test yazdır", "GhostBtn"); test.Click += async (_, _) => await TestPrintAsync();
		DockPanel.SetDock(test, Dock.Right);
		var pdf = Ui.Btn("PDF önizleme", "GhostBtn"); pdf.Click += (_, _) => ExportPdf();
		DockPanel.SetDock(pdf, Dock.Right);
		// Each header button's automation name is its caption. Right-docked children stack inward
		// in the order added, so Kapat sits at the far right.
		foreach (var b in new[] { close, save, test, pdf }) { head.Children.Add(b); AutomationProperties.SetName(b, (string)b.Content!); }
		head.Children.Add(_title);
		top.Children.Add(head);

		// Öğe ekle araç çubuğu.
		var tools = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
		// Local helper that creates a toolbar button, names it for automation by its tooltip,
		// wires its click and appends it to the tools panel.
		Button Tool(string text, string tip, Action a)
		{
			var b = new Button { Content = text, Style = Ui.Res<Style>("ToolBtn"), Margin = new Thickness(0, 0, 6, 6), MinHeight = 34, Padding = new Thickness(10, 0, 10, 0), ToolTip = tip };
			AutomationProperties.SetName(b, tip);
			b.Click += (_, _) => a();
			tools.Children.Add(b);
			return b;
		}
		Tool("+ Metin", "Sabit metin ekle", () => Add(new LabelElement { Kind = LabelElementKind.Text, Text = "Metin", W = 20, H = 5, FontPt = 8 }));
		// This button's own action is empty. Its click, wired below, opens the field menu
		// underneath it.
		var fieldBtn = Tool("+ Ürün alanı ▾", "Ürün bilgisinden alan ekle (ad, marka, model, beden, renk, fiyat...)", () => { });

		var lbtn = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
		DockPanel.SetDock(lbtn, Dock.Bottom);
		// Creates a template command button in the two-column grid docked under the template list.
		Button LBtn(string t, Func<Task> a)
		{
			var b = new Button { Content = t, Style = Ui.Res<Style>("GhostBtn"), Margin = new Thickness(0, 0, 4, 4), MinHeight = 32, FontSize = 12.5 };
			b.Click += async (_, _) => await a();
			lbtn.Children.Add(b);
			return b;
		}
		LBtn("Yeni", NewTemplateAsync);
		LBtn("Çoğalt", DuplicateTemplateAsync);
		LBtn("Adlandır", RenameTemplateAsync);
		LBtn("Varsayılan", DefaultTemplateAsync);
		LBtn("Kaldır", ArchiveTemplateAsync);
		// Skips selections made while _syncing and clicks on the template already open. Otherwise
		// OpenTemplateAsync decides, and on refusal it puts the selection back.
		_list.SelectionChanged += async (_, _) =>
		{
			if (!_syncing && _list.SelectedItem is ListBoxItem { Tag: LabelTemplate t } && t.Id != _tpl?.Id)
				await OpenTemplateAsync(t);
		};
		var fm = new ContextMenu();
		// Barcode is left out of this menu. The barcode tool adds that field as a barcode element
		// instead.
		foreach (var f in Enum.GetValues<LabelField>().Where(f => f != LabelField.Barcode))
		{
			var m = new MenuItem { Header = LabelData.Name(f) };
			// Defaults depend on the field. Name and company get min(label width − 2, 36) mm.
			// Prices are 7 mm high at 12 pt, and other fields 18×4.5 mm at 7 pt. Name and prices
			// are bold, and the old price is struck through.
			m.Click += (_, _) => Add(new LabelElement
			{
				Kind = LabelElementKind.Field,
				Field = f,
				W = f is LabelField.ProductName or LabelField.Company ? Math.Min(_d.WidthMm - 2, 36) : 18,
				H = f is LabelField.Price or LabelField.DiscountedPrice ? 7 : 4.5,
				FontPt = f is LabelField.Price or LabelField.DiscountedPrice ? 12 : 7,
				Bold = f is LabelField.ProductName or LabelField.Price or LabelField.DiscountedPrice,
				Strike = f == LabelField.OldPrice,
			});
			fm.Items.Add(m);
		}
		fieldBtn.ContextMenu = fm;
		fieldBtn.Click += (_, _) => { fm.PlacementTarget = fieldBtn; fm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; fm.IsOpen = true; };
		// Width is min(label width − 2, 40) mm, and height is 45% of label height capped at 14 mm.
		// E.g. on a 50×30 label: 40 × 13.5 mm.
		Tool("+ Barkod", "Ürün barkodunu ekle (EAN-13 / EAN-8 / Code 128)", () => Add(new LabelElement { Kind = LabelElementKind.Barcode, Field = LabelField.Barcode, Symbology = BarcodeKind.Auto, W = Math.Min(_d.WidthMm - 2, 40), H = Math.Min(_d.HeightMm * 0.45, 14) }));
		// The QR is square: 14 mm, or label height − 2 mm when smaller. E.g. a 10 mm high label
		// gives 8×8 mm.
		Tool("+ QR", "QR kod ekle (varsayılan: stok kodu; sabit metin/web adresi verilebilir)", () => Add(new LabelElement { Kind = LabelElementKind.Qr, Field = LabelField.StockCode, W = Math.Min(14, _d.HeightMm - 2), H = Math.Min(14, _d.HeightMm - 2) }));
		Tool("+ Dikdörtgen", "Çerçeve / kutu", () => Add(new LabelElement { Kind = LabelElementKind.Rectangle, W = 20, H = 10 }));
		Tool("+ Çizgi", "Yatay çizgi (döndürerek dikey)", () => Add(new LabelElement { Kind = LabelElementKind.Line, W = 20, H = 1 }));
		Tool("+ Elips", "Daire / elips", () => Add(new LabelElement { Kind = LabelElementKind.Ellipse, W = 8, H = 8 }));
		Tool("+ Logo", "Firma logosu veya görsel (PNG/JPG, en fazla 2 MB)", AddImage);

		tools.Children.Add(new Separator { Width = 12, Background = Brushes.Transparent });
		Tool("⟲ Geri al", "Geri al (Ctrl+Z)", Undo);
		Tool("⟳ Yinele", "Yinele (Ctrl+Y)", Redo);
		Tool("Çoğalt", "Seçili öğeyi çoğalt (Ctrl+D)", Duplicate);
		Tool("Sil", "Seçili öğeyi sil (Delete)", DeleteSel);
		// A quarter turn swaps width and height so the box fits the turned content. The modulo
		// wraps 270 + 90 back to 0.
		Tool("↻ 90°", "Seçili öğeyi 90° döndür", () => Mutate(e =>
		{
			e.Rotation = (e.Rotation + 90) % 360;
			(e.W, e.H) = (e.H, e.W);
		}));
		Tool("Öne", "Bir katman öne getir", () => Layer(1));
		Tool("Arkaya", "Bir katman arkaya gönder", () => Layer(-1));

		tools.Children.Add(new Separator { Width = 12, Background = Brushes.Transparent });
		Tool("⇤", "Sola hizala", () => Align("L"));
		Tool("↔", "Yatay ortala", () => Align("C"));
		Tool("⇥", "Sağa hizala", () => Align("R"));
		Tool("⤒", "Üste hizala", () => Align("T"));
		Tool("↕", "Dikey ortala", () => Align("M"));
		Tool("⤓", "Alta hizala", () => Align("B"));

		tools.Children.Add(new Separator { Width = 12, Background = Brushes.Transparent });
		// Zoom moves by a factor of 1.25, so − then + returns to the same value unless SetZoom
		// clamped it to 2–40.
		Tool("−", "Uzaklaştır", () => SetZoom(_zoom / 1.25));
		tools.Children.Add(_zoomText);
		Tool("+", "Yakınlaştır", () => SetZoom(_zoom * 1.25));
		Tool("Sığdır", "Ekrana sığdır", FitZoom);
		top.Children.Add(tools);

		// Ölçü / DPI / örnek ürün satırı.
		var meta = new WrapPanel { Margin = new Thickness(0, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center };
		static TextBlock Lbl(string t) => new() { Text = t, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Foreground = Ui.Res<Brush>("InkSoft"), FontSize = 13 };
		meta.Children.Add(Lbl("Etiket:"));
		foreach (var p in LabelPresets.All)
			_preset.Items.Add(new ComboBoxItem { Content = p.Name, Tag = p, ToolTip = p.Use });
		// This last item has no LabelPreset tag, so choosing it changes nothing. The current size
		// simply counts as custom.
		_preset.Items.Add(new ComboBoxItem { Content = "Özel ölçü" });
		// A preset scales every element to the new size as one undoable change.
		_preset.SelectionChanged += (_, _) =>
		{
			if (_preset.SelectedItem is ComboBoxItem { Tag: LabelPreset pr } && !_syncing)
				Change(() => Resize(pr.WidthMm, pr.HeightMm));
		};
		meta.Children.Add(_preset);
		meta.Children.Add(Lbl("  Genişlik (mm)")); meta.Children.Add(_wBox);
		meta.Children.Add(Lbl("  Yükseklik (mm)")); meta.Children.Add(_hBox);
		meta.Children.Add(Lbl("  Boşluk (mm)")); meta.Children.Add(_gapBox);
		// The size boxes commit on focus loss or Enter. ApplySize checks all three values
		// together.
		foreach (var tb in new[] { _wBox, _hBox, _gapBox })
		{
			tb.LostFocus += (_, _) => ApplySize();
			tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) ApplySize(); };
		}
		meta.Children.Add(Lbl("  Önizleme DPI"));
		foreach (var d in new[] { 203, 300, 600 }) _dpiBox.Items.Add(d);
		_dpiBox.SelectedItem = _dpi;
		// A DPI change only re-renders: no undo entry and no dirty flag.
		_dpiBox.SelectionChanged += (_, _) => { if (_dpiBox.SelectedItem is int d) { _dpi = d; Render(); } };
		meta.Children.Add(_dpiBox);
		meta.Children.Add(Lbl("   Önizleme verisi"));
		meta.Children.Add(_sampleBox);
		var sampleBtn = new Button { Content = "Ürünle göster", Style = Ui.Res<Style>("ToolBtn"), MinHeight = 32, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 0, 10, 0) };
		sampleBtn.Click += async (_, _) => await PickSampleAsync();
		meta.Children.Add(sampleBtn);
		var resetData = new Button { Content = "Örnek veri", Style = Ui.Res<Style>("LinkBtn"), Margin = new Thickness(6, 0, 0, 0) };
		// Uses _company as given, without the fallback for blank names that the constructor
		// applies.
		resetData.Click += (_, _) => { _data = LabelData.Sample(_company); _sampleText.Text = "örnek ürün"; Render(); };
		meta.Children.Add(resetData);
		meta.Children.Add(_sampleText);
		_sampleText.Text = "örnek ürün";
		_sampleBox.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await PickSampleAsync(); };
		top.Children.Add(meta);
		root.Children.Add(top);

		// Altta: uyarılar + durum.
		var bottom = new Border { BorderBrush = Ui.Res<Brush>("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 8, 16, 10), Background = Ui.Res<Brush>("Surface") };
		DockPanel.SetDock(bottom, Dock.Bottom);
		var bp = new StackPanel();
		bp.Children.Add(_problems);
		bp.Children.Add(_status);
		bottom.Child = bp;
		root.Children.Add(bottom);

		// Sol panel — şablon listesi.
		var left = new Border { Width = 230, BorderBrush = Ui.Res<Brush>("Line"), BorderThickness = new Thickness(0, 1, 1, 0), Background = Ui.Res<Brush>("Surface") };
		DockPanel.SetDock(left, Dock.Left);
		var lp = new DockPanel { Margin = new Thickness(12) };
		var t1 = Ui.Text("Şablonlar", 14, true);
		DockPanel.SetDock(t1, Dock.Top);
		lp.Children.Add(t1);
		lp.Children.Add(lbtn);
		lp.Children.Add(_list);
		left.Child = lp;
		root.Children.Add(left);

		// Sağ panel — özellikler.
		var right = new Border { Width = 300, BorderBrush = Ui.Res<Brush>("Line"), BorderThickness = new Thickness(1, 1, 0, 0), Background = Ui.Res<Brush>("Surface") };
		DockPanel.SetDock(right, Dock.Right);
		right.Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _props, Padding = new Thickness(14, 12, 14, 12) };
		root.Children.Add(right);

		// Orta — tuval.
		RenderOptions.SetBitmapScalingMode(_img, BitmapScalingMode.NearestNeighbor);
		var paper = new Border { Background = Brushes.White, BorderBrush = Ui.Res<Brush>("Line"), BorderThickness = new Thickness(1), Child = _img, Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.18 } };
		_surface.Children.Add(paper);
		_surface.Children.Add(_overlay);
		// Only a click on the bare overlay clears the selection. Element rectangles handle their
		// own clicks.
		_overlay.MouseLeftButtonDown += (_, e) => { if (ReferenceEquals(e.OriginalSource, _overlay)) Select(null); };

		var center = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Ui.Res<Brush>("SurfaceAlt"), Content = _surface, Focusable = true };
		// Ctrl+wheel zooms 10% per notch and marks the event handled so the viewer does not
		// scroll. The plain wheel still scrolls.
		center.PreviewMouseWheel += (_, e) =>
		{
			if (Keyboard.Modifiers == ModifierKeys.Control)
			{
				SetZoom(e.Delta > 0 ? _zoom * 1.1 : _zoom / 1.1);
				e.Handled = true;
			}
		};
		// Focusing the viewer takes focus away from text boxes. That commits them on LostFocus and
		// lets OnKey's shortcuts work again.
		center.MouseLeftButtonDown += (_, _) => center.Focus();
		root.Children.Add(center);

		return root;
	}

	/// <summary>
	/// Refills the list, then picks what to open: the requested id, else the open template, else
	/// the default, else the first. When _tpl is set but missing from the list, e.g. a new template
	/// whose save failed, the default chain is not tried and the window falls back to the starter
	/// design.
	/// </summary>
	private async Task LoadTemplatesAsync(Guid? select = null)
	{
		var list = await _svc.TemplatesAsync();
		// Clearing and adding items can change SelectedItem. _syncing keeps that from reaching
		// OpenTemplateAsync.
		_syncing = true;
		_list.Items.Clear();
		foreach (var t in list)
			_list.Items.Add(new ListBoxItem
			{
				Content = $"{t.Name}{(t.IsDefault ? "  ★" : "")}\n{t.WidthMm:0.#} × {t.HeightMm:0.#} mm",
				Tag = t,
				Padding = new Thickness(8, 6, 8, 6),
				FontSize = 13,
			});
		_syncing = false;

		var pick = list.FirstOrDefault(t => select is not null && t.Id == select)
			   ?? (_tpl is not null
				   ? list.FirstOrDefault(t => t.Id == _tpl.Id)
				   : list.FirstOrDefault(t => t.IsDefault) ?? list.FirstOrDefault());
		// force skips the unsaved-changes prompt, so the current design is replaced without
		// asking.
		if (pick is not null) await OpenTemplateAsync(pick, force: true);
		else
		{
			// With nothing to open, a 50×30 starter is shown and marked dirty, so closing prompts
			// and Kaydet asks for a name.
			_tpl = null;
			_d = LabelPresets.Starter(50, 30);
			_dirty = true;
			SyncHeader();
			Render();
			Say("Henüz şablon yok. Hazır ölçülerden birini seçin, öğeleri düzenleyin ve Kaydet'e basın.", false);
		}
	}

	/// <summary>
	/// Loads the full record by id, or uses the list entry when the service returns null. It
	/// converts the record into the working design and resets history, selection and the dirty
	/// flag.
	/// </summary>
	private async Task OpenTemplateAsync(LabelTemplate t, bool force = false)
	{
		if (!force && _dirty && !Ask("Kaydedilmemiş değişiklikler", "Açık şablondaki değişiklikler kaydedilmedi. Kaydetmeden başka şablona geçilsin mi?"))
		{
			// Declining puts the list selection back on the open template. SyncList raises
			// _syncing, so this does not start another switch.
			SyncList();
			return;
		}
		var full = await _svc.GetAsync(t.Id) ?? t;
		_tpl = full;
		_d = LabelDesign.From(full);
		_undo.Clear(); _redo.Clear();
		_dirty = false;
		_sel = null;
		SyncHeader();
		SyncList();
		Render();
		FitZoom();
	}

	/// <summary>
	/// Selects the list item whose template id matches _tpl, without firing a switch. When none
	/// matches, the selection stays as it was.
	/// </summary>
	private void SyncList()
	{
		_syncing = true;
		foreach (ListBoxItem li in _list.Items)
			if (li.Tag is LabelTemplate t && t.Id == _tpl?.Id) { _list.SelectedItem = li; break; }
		_syncing = false;
	}

	/// <summary>
	/// Copies title, size boxes and preset choice from the design. Turkish formatting shows 50.5 as
	/// "50,5". A preset matches within 0.01 mm on both sides, so 50×30 does not match 30×50, and a
	/// design without a match shows the custom item.
	/// </summary>
	private void SyncHeader()
	{
		_syncing = true;
		_title.Text = (_tpl?.Name ?? "Yeni şablon") + (_dirty ? " •" : "");
		_wBox.Text = _d.WidthMm.ToString("0.##", Tr);
		_hBox.Text = _d.HeightMm.ToString("0.##", Tr);
		_gapBox.Text = _d.GapMm.ToString("0.##", Tr);
		var match = _preset.Items.OfType<ComboBoxItem>().FirstOrDefault(i =>
			i.Tag is LabelPreset p && Math.Abs(p.WidthMm - _d.WidthMm) < 0.01 && Math.Abs(p.HeightMm - _d.HeightMm) < 0.01);
		_preset.SelectedItem = match ?? _preset.Items[_preset.Items.Count - 1];
		_syncing = false;
	}

	// ── Şablon işlemleri ──
	private async Task NewTemplateAsync()
	{
		// Starts a template sized from the selected preset, or LabelPresets.All[2] when custom is
		// selected. It saves at once so the template shows up in the list.
		if (_dirty && !Ask("Kaydedilmemiş değişiklikler", "Açık şablon kaydedilmedi. Yeni şablona geçilsin mi?")) return;
		var name = PromptText("Yeni şablon", "Şablon adı (ör. Raf etiketi 50×30, Ayakkabı kutusu):", "Yeni etiket");
		if (name is null) return;
		var p = (_preset.SelectedItem as ComboBoxItem)?.Tag as LabelPreset ?? LabelPresets.All[2];
		_tpl = new LabelTemplate { Id = Guid.NewGuid(), Name = name };
		_d = LabelPresets.Starter(p.WidthMm, p.HeightMm);
		_undo.Clear(); _redo.Clear();
		_sel = null;
		_dirty = true;
		SyncHeader();
		Render();
		FitZoom();
		// SaveAsync checks the license first. When that fails, the new template stays local and
		// dirty.
		await SaveAsync();
	}

	private async Task DuplicateTemplateAsync()
	{
		// IsSavedAsync refuses templates the service cannot find, such as one that was never
		// saved.
		if (_tpl is null || !await IsSavedAsync()) return;
		if (_dirty && !Ask("Kaydedilmemiş değişiklikler", "Açık şablondaki değişiklikler kaydedilmedi. Kopya kayıtlı sürümden oluşturulup açılacak. Devam edilsin mi?")) return;
		var name = PromptText("Şablonu çoğalt", "Yeni şablonun adı:", _tpl.Name + " (kopya)");
		if (name is null) return;
		await Guard(async () =>
		{
			// The copy is made on the service side from the stored template, so unsaved edits are
			// not in it. The reload then opens the copy with force.
			var copy = await _svc.DuplicateAsync(_tpl.Id, name, _user?.Id);
			await LoadTemplatesAsync(copy.Id);
			Say($"“{name}” oluşturuldu.", false);
		});
	}

	private async Task RenameTemplateAsync()
	{
		if (_tpl is null || !await IsSavedAsync()) return;
		if (_dirty && !Ask("Kaydedilmemiş değişiklikler", "Açık şablondaki değişiklikler kaydedilmedi. Şablon kayıtlı hâliyle yeniden açılacak. Devam edilsin mi?")) return;
		var name = PromptText("Şablonu yeniden adlandır", "Yeni ad:", _tpl.Name);
		if (name is null) return;
		await Guard(async () =>
		{
			// The local record takes the new name before the reload. The reload opens the stored
			// version, which drops unsaved edits, as the prompt warns.
			await _svc.RenameAsync(_tpl.Id, name, _user?.Id);
			_tpl.Name = name;
			await LoadTemplatesAsync(_tpl.Id);
			Say("Şablon adı değişti.", false);
		});
	}

	private async Task DefaultTemplateAsync()
	{
		if (_tpl is null || !await IsSavedAsync()) return;
		if (_dirty && !Ask("Kaydedilmemiş değişiklikler", "Açık şablondaki değişiklikler kaydedilmedi. Şablon kayıtlı hâliyle yeniden açılacak. Devam edilsin mi?")) return;
		await Guard(async () =>
		{
			// After marking the default on the service, the reload shows the star on the new
			// default.
			await _svc.SetDefaultAsync(_tpl.Id, _user?.Id);
			await LoadTemplatesAsync(_tpl.Id);
			Say($"Varsayılan şablon: {_tpl.Name}", false);
		});
	}

	private async Task ArchiveTemplateAsync()
	{
		// There is no dirty check here. _tpl and _dirty are cleared before the reload, so
		// LoadTemplatesAsync opens the default or first remaining template without a prompt.
		if (_tpl is null) return;
		if (!Ask("Şablonu kaldır", $"“{_tpl.Name}” şablon listesinden kaldırılsın mı? (Kayıt silinmez, arşivlenir.)")) return;
		await Guard(async () =>
		{
			await _svc.ArchiveAsync(_tpl.Id, _user?.Id);
			_tpl = null;
			_dirty = false;
			await LoadTemplatesAsync();
			Say("Şablon kaldırıldı.", false);
		});
	}

	private async Task<bool> IsSavedAsync()
	{
		// A template counts as saved when the service returns it by id. Otherwise the status asks
		// the user to save first.
		if (_tpl is null) return false;
		if (await _svc.GetAsync(_tpl.Id) is null) { Say("Önce şablonu kaydedin.", true); return false; }
		return true;
	}

	private bool Licensed()
	{
		// Checks the "label-designer" module. When it is missing, the status shows the gate's
		// reason or a fixed message. Only SaveAsync and TestPrintAsync call this.
		if (_gate.HasModule("label-designer")) return true;
		Say(_gate.Current.WhyNot("label-designer") ?? "Barkod ve Etiket Tasarımcısı lisansınızda etkin değil.", true);
		return false;
	}

	private async Task SaveAsync()
	{
		if (!Licensed()) return;
		// Without a template record, a name is asked for first. Cancelling or leaving it empty
		// saves nothing.
		if (_tpl is null)
		{
			var name = PromptText("Şablonu kaydet", "Şablon adı:", "Yeni etiket");
			if (name is null) return;
			_tpl = new LabelTemplate { Id = Guid.NewGuid(), Name = name };
		}
		await Guard(async () =>
		{
			// The record returned by the service replaces _tpl. The reload reopens it, which
			// clears undo and redo history.
			var saved = await _svc.SaveAsync(_tpl!, _d, _user?.Id);
			_tpl = saved;
			_dirty = false;
			await LoadTemplatesAsync(saved.Id);
			Say($"“{saved.Name}” kaydedildi.", false);
		});
	}

	private async Task PickSampleAsync()
	{
		// Empty input is ignored. An exact barcode match is tried first, then the first product
		// found by a catalog query on the text.
		var q = _sampleBox.Text.Trim();
		if (q.Length == 0) return;
		var p = await _cat.FindByBarcodeAsync(q) ?? (await _cat.GetProductsAsync(new ProductFilter(q, null, false, false, false, 1))).FirstOrDefault();
		if (p is null) { Say("Bu barkod veya adla ürün bulunamadı.", true); return; }
		// Print details add discounted price, lot and expiry. When none come back, the plain
		// product is used without them.
		var details = (await _svc.ProductsForPrintAsync(new List<Guid> { p.Id })).FirstOrDefault();
		_data = LabelData.FromProduct(details?.Product ?? p, _company, details?.Discounted, details?.Lot, details?.Expiry);
		_sampleText.Text = p.Name;
		Render();
	}

	// ── Geri al / yinele ──
	private string Snapshot() => System.Text.Json.JsonSerializer.Serialize(new Snap(_d.WidthMm, _d.HeightMm, _d.GapMm, _d.ElementsJson()));

	/// <summary>
	/// Rebuilds the design from a snapshot. The selection is looked up by Id in the restored
	/// element list and becomes null when that Id is gone, e.g. after undoing an Add.
	/// </summary>
	private void Restore(string s)
	{
		var snap = System.Text.Json.JsonSerializer.Deserialize<Snap>(s)!;
		var selId = _sel?.Id;
		_d = new LabelDesign { WidthMm = snap.W, HeightMm = snap.H, GapMm = snap.G, Elements = LabelDesign.ParseElements(snap.E) };
		_sel = _d.Elements.FirstOrDefault(e => e.Id == selId);
		// Restoring marks the design dirty even when it returns to the saved state.
		_dirty = true;
		SyncHeader();
		Render();
	}

	/// <summary>
	/// Any new edit clears redo. Past 200 entries, the stack is cut to the newest 150: Take reads
	/// newest first, and Reverse makes the order oldest first so re-pushing keeps it. E.g. 201
	/// entries leave 150.
	/// </summary>
	private void PushUndo()
	{
		_undo.Push(Snapshot());
		_redo.Clear();
		if (_undo.Count > 200)
		{
			var keep = _undo.Take(150).Reverse().ToList();
			_undo.Clear();
			foreach (var k in keep) _undo.Push(k);
		}
	}

	/// <summary>
	/// The snapshot is taken before the action, so undo returns to the state before the edit. An
	/// action that turns out to change nothing still leaves an undo entry.
	/// </summary>
	private void Change(Action a) { PushUndo(); a(); _dirty = true; SyncHeader(); Render(); }
	/// <summary>
	/// Edits the selected element only when there is one and it is not locked. Otherwise just a
	/// status message appears. Property editors, alignment, rotation and arrow keys use this path.
	/// </summary>
	private void Mutate(Action<LabelElement> a)
	{
		if (_sel is null) { Say("Önce bir öğe seçin.", true); return; }
		if (_sel.Locked) { Say("Öğe kilitli.", true); return; }
		Change(() => a(_sel));
	}

	/// <summary>
	/// The current state goes onto the opposite stack before restoring, so undo and redo can
	/// alternate.
	/// </summary>
	private void Undo() { if (_undo.Count == 0) return; _redo.Push(Snapshot()); Restore(_undo.Pop()); }
	private void Redo() { if (_redo.Count == 0) return; _undo.Push(Snapshot()); Restore(_redo.Pop()); }

	// ── Öğe ekleme/düzenleme ──
	private void Add(LabelElement e)
	{
		// New elements are placed 1 mm from the top-left, moved back when they would overflow.
		// E.g. on a 50 mm label a 49 mm element gets X = 1, while a 60 mm one gets X = 0 and is
		// then cut to W = 50. Any X/Y set by the caller is overwritten.
		e.X = Math.Max(0, Math.Min(_d.WidthMm - e.W, 1));
		e.Y = Math.Max(0, Math.Min(_d.HeightMm - e.H, 1));
		e.W = Math.Min(e.W, _d.WidthMm);
		e.H = Math.Min(e.H, _d.HeightMm);
		// Z is one above the current maximum, so the element draws on top. The first element gets
		// 1.
		e.Z = _d.Elements.Count == 0 ? 1 : _d.Elements.Max(x => x.Z) + 1;
		Change(() => _d.Elements.Add(e));
		// Select runs after Change so the overlay and panel show the new element as selected.
		Select(e);
	}

	private void Duplicate()
	{
		if (_sel is null) return;
		var c = _sel.Clone();
		// The clone moves 1 mm right and down unless that would cross the right or bottom edge. It
		// is unlocked and goes on top.
		c.X = Math.Min(_d.WidthMm - c.W, c.X + 1);
		c.Y = Math.Min(_d.HeightMm - c.H, c.Y + 1);
		c.Z = _d.Elements.Max(x => x.Z) + 1;
		c.Locked = false;
		Change(() => _d.Elements.Add(c));
		Select(c);
	}

	private void DeleteSel()
	{
		if (_sel is null) return;
		// The reference is captured before Change. Select(null) afterwards clears the selection of
		// the removed element.
		var s = _sel;
		Change(() => { _d.Elements.Remove(s); });
		Select(null);
	}

	/// <summary>
	/// Moves the selection one step in draw order, then renumbers every Z to 1..n. E.g. Z 2,5,9
	/// with the middle one selected and dir +1 become 1,3,2. At either end i equals j and nothing
	/// moves, but an undo entry is still pushed. Locked elements can be moved this way.
	/// </summary>
	private void Layer(int dir)
	{
		if (_sel is null) return;
		Change(() =>
		{
			var order = _d.Elements.OrderBy(e => e.Z).ToList();
			var i = order.IndexOf(_sel!);
			var j = Math.Clamp(i + dir, 0, order.Count - 1);
			if (i == j) return;
			order.RemoveAt(i);
			order.Insert(j, _sel!);
			for (var k = 0; k < order.Count; k++) order[k].Z = k + 1;
		});
	}

	/// <summary>
	/// Aligns to the label edges or centre, rounded to 0.01 mm. E.g. a 20 mm wide element on a 50
	/// mm label centres at X = 15. Other codes change nothing but still pass through Mutate.
	/// </summary>
	private void Align(string how)
	{
		Mutate(e =>
		{
			switch (how)
			{
				case "L": e.X = 0; break;
				case "C": e.X = Math.Round((_d.WidthMm - e.W) / 2, 2); break;
				case "R": e.X = Math.Round(_d.WidthMm - e.W, 2); break;
				case "T": e.Y = 0; break;
				case "M": e.Y = Math.Round((_d.HeightMm - e.H) / 2, 2); break;
				case "B": e.Y = Math.Round(_d.HeightMm - e.H, 2); break;
			}
		});
	}

	/// <summary>
	/// Scales each element's position and size by the width and height ratios, rounded to 0.01 mm.
	/// E.g. going from 50×30 to 100×30 turns X 10, W 20 into X 20, W 40, while Y and H stay. Font
	/// sizes and stroke widths are not scaled. Callers run this inside Change.
	/// </summary>
	private void Resize(double w, double h)
	{
		var sx = w / _d.WidthMm;
		var sy = h / _d.HeightMm;
		foreach (var e in _d.Elements)
		{
			e.X = Math.Round(e.X * sx, 2);
			e.W = Math.Round(e.W * sx, 2);
			e.Y = Math.Round(e.Y * sy, 2);
			e.H = Math.Round(e.H * sy, 2);
		}
		_d.WidthMm = w;
		_d.HeightMm = h;
		FitZoom();
	}

	private void ApplySize()
	{
		// Skipped while _syncing.
		if (_syncing) return;
		// Any value that does not parse or is out of range rejects all three. The limits are shown
		// and SyncHeader rewrites the boxes from the design.
		if (!TryMm(_wBox.Text, out var w) || !TryMm(_hBox.Text, out var h) || !TryMm(_gapBox.Text, out var g)
			|| w < 10 || h < 8 || w > 220 || h > 400 || g < 0 || g > 20)
		{
			Say("Ölçü 10×8 mm ile 220×400 mm arasında, boşluk 0–20 mm olmalı.", true);
			SyncHeader();
			return;
		}
		// Values within 0.001 mm of the current ones add no undo entry. A change to the gap alone
		// skips scaling.
		if (Math.Abs(w - _d.WidthMm) < 0.001 && Math.Abs(h - _d.HeightMm) < 0.001 && Math.Abs(g - _d.GapMm) < 0.001) return;
		Change(() =>
		{
			if (Math.Abs(w - _d.WidthMm) > 0.001 || Math.Abs(h - _d.HeightMm) > 0.001) Resize(w, h);
			_d.GapMm = g;
		});
	}

	/// <summary>
	/// Turkish culture, whose decimal separator is a comma.
	/// </summary>
	private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
	/// <summary>
	/// Dots become commas before parsing, so "12.5" and "12,5" both read as 12.5. Null text gives
	/// false.
	/// </summary>
	private static bool TryMm(string s, out double v) => double.TryParse(s?.Replace('.', ','), System.Globalization.NumberStyles.Float, Tr, out v);

	private void AddImage()
	{
		// Cancelling the dialog adds nothing. Files over 2 MB (2,097,152 bytes) are refused before
		// copying.
		var d = new Microsoft.Win32.OpenFileDialog { Filter = "Görsel (PNG, JPG, BMP)|*.png;*.jpg;*.jpeg;*.bmp", Title = "Logo seç" };
		if (d.ShowDialog(this) != true) return;
		var fi = new System.IO.FileInfo(d.FileName);
		if (fi.Length > 2 * 1024 * 1024) { Say("Görsel en fazla 2 MB olabilir.", true); return; }
		System.IO.Directory.CreateDirectory(LabelRenderer.ImagesDir);
		// The copy gets a new 32-hex-digit name with the lowercase extension. The element stores
		// only this name, relative to LabelRenderer.ImagesDir.
		var name = Guid.NewGuid().ToString("N") + fi.Extension.ToLowerInvariant();
		System.IO.File.Copy(fi.FullName, System.IO.Path.Combine(LabelRenderer.ImagesDir, name));
		// The default size is 16×10 mm, shrunk to stay 2 mm inside the label.
		Add(new LabelElement { Kind = LabelElementKind.Image, ImageFile = name, W = Math.Min(16, _d.WidthMm - 2), H = Math.Min(10, _d.HeightMm - 2) });
	}

	// ── Görünüm ──
	private void SetZoom(double z) { _zoom = Math.Clamp(z, 2, 40); Render(); }

	/// <summary>
	/// Fits the label into the space left after the 230 px and 300 px side panels, 120 px of width
	/// margin and 300 px of height, with floors of 300×240. E.g. a 1320×820 window gives 670×520
	/// px, and a 50×30 label gets min(13.4, 17.3) = 13.4 px per mm.
	/// </summary>
	private void FitZoom()
	{
		var w = Math.Max(300, ActualWidth - 230 - 300 - 120);
		var h = Math.Max(240, ActualHeight - 300);
		_zoom = Math.Clamp(Math.Min(w / _d.WidthMm, h / _d.HeightMm), 2, 40);
		Render();
	}

	/// <summary>Önizleme = yazdırılacak görüntü; tuval, üzerine serilen sapmasız önizlemedir.</summary>
	private void Render()
	{
		// The bitmap is drawn at _dpi, then stretched to mm × zoom screen pixels. DPI sets the
		// detail and zoom the size on screen.
		var r = LabelRenderer.Render(_d, _data, _dpi);
		_img.Source = LabelRenderer.ToBitmapSource(r.Bitmap);
		_img.Width = _d.WidthMm * _zoom;
		_img.Height = _d.HeightMm * _zoom;
		_overlay.Width = _img.Width;
		_overlay.Height = _img.Height;
		// E.g. zoom 8 shows "%212".
		_zoomText.Text = $"%{Math.Round(_zoom / 3.78 * 100)}";

		BuildOverlay();
		BuildProps();

		_problems.Children.Clear();
		// Validation issues and renderer warnings are merged, with warnings as non-blocking.
		// Distinct drops identical pairs, and at most six are listed. Blocking issues get a cross,
		// bold text and the danger colour.
		var issues = LabelValidation.Check(_d, _data, _dpi).Select(p => (p.Blocking, p.Message))
			.Concat(r.Warnings.Select(w => (false, w))).Distinct().Take(6).ToList();
		foreach (var (block, msg) in issues)
			_problems.Children.Add(Ui.Text((block ? "✗ " : "⚠ ") + msg, 12.5, block, block ? "Danger" : "Amber"));
		// With no issues, one line gives the label size in printer dots from LabelGeometry.Dots.
		if (issues.Count == 0)
			_problems.Children.Add(Ui.Text($"✓ Etiket {_dpi} DPI'da sorunsuz görünüyor ({LabelGeometry.Dots(_d.WidthMm, _dpi)} × {LabelGeometry.Dots(_d.HeightMm, _dpi)} nokta). Önizleme yazıcıya gidecek görüntünün aynısıdır.", 12.5, false, "InkSoft"));
	}

	/// <summary>Seçilen öğe etrafında sürükleme/boyutlandırma kutuları.</summary>
	private void BuildOverlay()
	{
		// Redrawn from scratch in draw order, one rectangle per element tagged with it. Unselected
		// boxes use alpha 1, which looks clear yet stays clickable. The selected box is tinted and
		// solid.
		_overlay.Children.Clear();
		foreach (var e in _d.Ordered)
		{
			bool sel = ReferenceEquals(e, _sel);
			var rect = new Rectangle
			{
				Width = Math.Max(4, e.W * _zoom),
				Height = Math.Max(4, e.H * _zoom),
				Fill = new SolidColorBrush(Color.FromArgb(sel ? (byte)22 : (byte)1, 37, 99, 235)),
				Stroke = sel ? Ui.Res<Brush>("Brand") : new SolidColorBrush(Color.FromArgb(90, 37, 99, 235)),
				StrokeThickness = sel ? 1.6 : 1,
				StrokeDashArray = sel ? null : [3, 3],
				Cursor = e.Locked ? Cursors.Arrow : Cursors.SizeAll,
				ToolTip = LabelValidation.Describe(e),
				Tag = e,
			};
			AutomationProperties.SetName(rect, LabelValidation.Describe(e));
			Canvas.SetLeft(rect, e.X * _zoom);
			Canvas.SetTop(rect, e.Y * _zoom);
			// Mouse-down selects the element and records the start point and original X/Y. Select
			// rebuilds the overlay, which takes the clicked rectangle off the canvas, so capture
			// goes to the new rectangle for the same element, or to the sender when none is found.
			// Handled keeps the overlay's own handler out.
			rect.MouseLeftButtonDown += (s, ev) =>
			{
				Select(e);
				_dragEl = e;
				_resizing = false;
				_dragStart = ev.GetPosition(_overlay);
				(_ox, _oy) = (e.X, e.Y);
				_dragMoved = false;
				(_overlay.Children.OfType<Rectangle>().FirstOrDefault(r => ReferenceEquals(r.Tag, e)) ?? (UIElement)s).CaptureMouse();
				ev.Handled = true;
			};
			rect.MouseMove += (s, ev) => DragMove(ev);
			rect.MouseLeftButtonUp += (s, ev) => { ((UIElement)s).ReleaseMouseCapture(); EndDrag(); };
			_overlay.Children.Add(rect);

			// Only the selected, unlocked element gets the 11 px resize handle, centred on its
			// bottom-right corner.
			if (sel && !e.Locked)
			{
				var h = new Rectangle { Width = 11, Height = 11, Fill = Ui.Res<Brush>("Brand"), Stroke = Brushes.White, StrokeThickness = 1.5, Cursor = Cursors.SizeNWSE, ToolTip = "Boyutlandır" };
				Canvas.SetLeft(h, (e.X + e.W) * _zoom - 6);
				Canvas.SetTop(h, (e.Y + e.H) * _zoom - 6);
				// The handle records the original size instead of the position. It does not call
				// Select, so the overlay is not rebuilt and the handle keeps the capture.
				h.MouseLeftButtonDown += (s, ev) =>
				{
					_dragEl = e; _resizing = true;
					_dragStart = ev.GetPosition(_overlay);
					(_ow, _oh) = (e.W, e.H);
					_dragMoved = false;
					((UIElement)s).CaptureMouse();
					ev.Handled = true;
				};
				h.MouseMove += (s, ev) => DragMove(ev);
				h.MouseLeftButtonUp += (s, ev) => { ((UIElement)s).ReleaseMouseCapture(); EndDrag(); };
				_overlay.Children.Add(h);
			}
		}
	}

	/// <summary>
	/// Turns the pixel offset since mouse-down into mm. Until a drag starts, moves under 0.2 mm on
	/// both axes are ignored, so a plain click adds no undo step. The first real move saves the
	/// snapshot from before the drag.
	/// </summary>
	private void DragMove(MouseEventArgs ev)
	{
		if (_dragEl is null || ev.LeftButton != MouseButtonState.Pressed || _dragEl.Locked) return;
		var p = ev.GetPosition(_overlay);
		var dx = (p.X - _dragStart.X) / _zoom;
		var dy = (p.Y - _dragStart.Y) / _zoom;
		if (!_dragMoved && Math.Abs(dx) < 0.2 && Math.Abs(dy) < 0.2) return;
		if (!_dragMoved)
		{
			_dragSnap = Snapshot();
			_dragMoved = true;
		}
		// Snaps to 0.5 mm, or 0.1 mm with Alt. E.g. 12.34 becomes 12.5, or 12.3 with Alt.
		var grid = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? 0.1 : 0.5;
		double Snap(double v) => Math.Round(v / grid) * grid;

		if (_resizing)
		{
			// Resizing keeps at least 1 mm of width and 0.5 mm of height.
			_dragEl.W = Math.Max(1, Snap(_ow + dx));
			_dragEl.H = Math.Max(0.5, Snap(_oh + dy));
		}
		else
		{
			// Elements may overhang the edges, but at least 1 mm stays on the label horizontally
			// and 0.5 mm vertically. E.g. W 20 on a 50 mm label allows X from −19 to 49.
			_dragEl.X = Math.Clamp(Snap(_ox + dx), -_dragEl.W + 1, _d.WidthMm - 1);
			_dragEl.Y = Math.Clamp(Snap(_oy + dy), -_dragEl.H + 0.5, _d.HeightMm - 0.5);
		}
		// Yalnız kutuları kaydır — tüm önizlemeyi yeniden üretmemek için akıcı düşürme.
		foreach (var rect in _overlay.Children.OfType<Rectangle>())
			if (ReferenceEquals(rect.Tag, _dragEl))
			{
				Canvas.SetLeft(rect, _dragEl.X * _zoom);
				Canvas.SetTop(rect, _dragEl.Y * _zoom);
				rect.Width = Math.Max(4, _dragEl.W * _zoom);
				rect.Height = Math.Max(4, _dragEl.H * _zoom);
			}
		Say($"{LabelValidation.Describe(_dragEl)}: X {_dragEl.X:0.0} · Y {_dragEl.Y:0.0} · {_dragEl.W:0.0} × {_dragEl.H:0.0} mm", false);
	}

	private void EndDrag()
	{
		// Only a drag that really moved is committed, through the saved pre-drag snapshot. During
		// the drag only the boxes moved, so Render brings the bitmap and panel up to date. A click
		// without movement just resets the drag state.
		if (_dragEl is not null && _dragMoved && _dragSnap is not null)
		{
			// Sürükleme tek geri alınabilir adım olsun.
			_undo.Push(_dragSnap);
			_redo.Clear();
			_dirty = true;
			SyncHeader();
			Render();
		}
		_dragEl = null;
		_dragMoved = false;
		_resizing = false;
		_dragSnap = null;
	}

	private void Select(LabelElement? e)
	{
		// Changing the selection rebuilds the overlay and panel but not the bitmap, and adds no
		// undo entry.
		_sel = e;
		BuildOverlay();
		BuildProps();
	}

	/// <summary>Seçili öğenin özellik düzenleyicileri.</summary>
	private void BuildProps()
	{
		// With no selection, shows help and every element, topmost first, as buttons that select
		// it. With a selection, builds editors for that element: position, size and rotation, then
		// editors by kind, then lock and delete. Each editor keeps its starting value and commits
		// through Mutate, whose Render rebuilds this panel.
		_props.Children.Clear();
		if (_sel is null)
		{
			_props.Children.Add(Ui.Text("Özellikler", 15, true));
			_props.Children.Add(Ui.Text("Düzenlemek için etiketteki bir öğeye tıklayın. Öğeleri sürükleyerek taşıyın, sağ alt köşeden boyutlandırın.\n\nKısayollar: ok tuşları 0,5 mm (Shift ile 0,1 mm) kaydırır · Delete siler · Ctrl+D çoğaltır · Ctrl+C / Ctrl+V kopyalar · Ctrl+Z / Ctrl+Y geri alır · Ctrl+tekerlek yakınlaştırır · Alt ile sürüklerken 0,1 mm adım.", 12.5, false, "InkSoft"));
			_props.Children.Add(Ui.Text($"\nÖğeler ({_d.Elements.Count})", 13, true));
			foreach (var e in _d.Ordered.Reverse())
			{
				var b = new Button { Content = LabelValidation.Describe(e) + (e.Locked ? "  🔒" : ""), Style = Ui.Res<Style>("LinkBtn"), HorizontalAlignment = HorizontalAlignment.Left, FontSize = 12.5 };
				b.Click += (_, _) => Select(e);
				_props.Children.Add(b);
			}
			return;
		}
		var el = _sel;
		_props.Children.Add(Ui.Text(LabelValidation.Describe(el), 15, true));
		_props.Children.Add(Ui.Text("Konum ve boyut (mm)", 12.5, true, "InkSoft"));
		NumField("X", el.X, v => el.X = v);
		NumField("Y", el.Y, v => el.Y = v);
		// Width and height typed here have a 0.5 mm floor.
		NumField("Genişlik", el.W, v => el.W = Math.Max(0.5, v));
		NumField("Yükseklik", el.H, v => el.H = Math.Max(0.5, v));
		// Moving between 0/180 and 90/270 swaps width and height, like the 90° tool. E.g. 0→90
		// swaps, but 90→270 does not.
		Combo("Döndürme", new[] { (0, "0°"), (90, "90°"), (180, "180°"), (270, "270°") }, el.Rotation, v =>
		{
			if ((v - el.Rotation) % 180 != 0) (el.W, el.H) = (el.H, el.W);
			el.Rotation = v;
		});

		switch (el.Kind)
		{
			case LabelElementKind.Text:
			case LabelElementKind.Field:
				_props.Children.Add(Ui.Text("\nMetin", 12.5, true, "InkSoft"));
				if (el.Kind == LabelElementKind.Text)
					TextField("Metin", el.Text, v => el.Text = v);
				else
				{
					// The field list offers every LabelField, barcode included.
					Combo("Alan", Enum.GetValues<LabelField>().Select(f => (f, LabelData.Name(f))), el.Field, v => el.Field = v);
					TextField("Ön ek", el.Prefix, v => el.Prefix = v);
					TextField("Son ek", el.Suffix, v => el.Suffix = v);
					_props.Children.Add(Ui.Text("Örnek: ön ek “Beden: ”. Alan boşsa (ör. renk girilmemiş) öğe basılmaz.", 11.5, false, "InkSoft"));
				}
				// Font size is clamped to 3–120 pt.
				NumField("Yazı boyutu (pt)", el.FontPt, v => el.FontPt = Math.Clamp(v, 3, 120));
				Combo("Yazı tipi", new[] { ("Segoe UI", "Segoe UI"), ("Arial", "Arial"), ("Arial Narrow", "Arial Narrow"), ("Consolas", "Consolas"), ("Bahnschrift", "Bahnschrift"), ("Times New Roman", "Times New Roman") }, el.FontFamily, v => el.FontFamily = v);
				Combo("Hizalama", new[] { (TextAlign.Left, "Sola"), (TextAlign.Center, "Ortaya"), (TextAlign.Right, "Sağa") }, el.Align, v => el.Align = v);
				Check("Kalın", el.Bold, v => el.Bold = v);
				Check("İtalik", el.Italic, v => el.Italic = v);
				Check("Üstü çizili (eski fiyat)", el.Strike, v => el.Strike = v);
				Check("Siyah zemin, beyaz yazı", el.Inverted, v => el.Inverted = v);
				Check("Sığmazsa küçült", el.ShrinkToFit, v => el.ShrinkToFit = v);
				break;
			case LabelElementKind.Barcode:
				_props.Children.Add(Ui.Text("\nBarkod", 12.5, true, "InkSoft"));
				Combo("Tür", new[] { (BarcodeKind.Auto, "Otomatik (önerilen)"), (BarcodeKind.Ean13, "EAN-13"), (BarcodeKind.Ean8, "EAN-8"), (BarcodeKind.Code128, "Code 128") }, el.Symbology, v => el.Symbology = v);
				Combo("İçerik", new[] { (true, "Ürün alanından"), (false, "Sabit değer") }, el.UseField, v => el.UseField = v);
				// A barcode taken from a field can use only the barcode number or the stock code.
				if (el.UseField) Combo("Alan", new[] { (LabelField.Barcode, "Barkod numarası"), (LabelField.StockCode, "Stok kodu") }, el.Field, v => el.Field = v);
				else TextField("Değer", el.Text, v => el.Text = v);
				Check("Altına numarayı yaz", el.ShowHumanText, v => el.ShowHumanText = v);
				_props.Children.Add(Ui.Text("EAN-13'te kontrol hanesi doğrulanır; yanlışsa etiket basılmaz. Mağaza içi kodlar (2 ile başlayan) GS1 kayıtlı değildir; dış satış/pazar yeri için GS1 Türkiye'den alınmış barkod kullanın. Code 128 harf ve rakam kodlar (Türkçe karakter hariç). Çubuklar yazıcı noktasına tam oturtulur; genişlik artınca modül kalınlaşır.", 11.5, false, "InkSoft"));
				break;
			case LabelElementKind.Qr:
				_props.Children.Add(Ui.Text("\nQR kod", 12.5, true, "InkSoft"));
				Combo("İçerik", new[] { (true, "Ürün alanından"), (false, "Sabit metin / web adresi") }, el.UseField, v => el.UseField = v);
				if (el.UseField) Combo("Alan", Enum.GetValues<LabelField>().Select(f => (f, LabelData.Name(f))), el.Field, v => el.Field = v);
				else TextField("Metin", el.Text, v => el.Text = v);
				break;
			case LabelElementKind.Rectangle:
			case LabelElementKind.Ellipse:
			case LabelElementKind.Line:
				_props.Children.Add(Ui.Text("\nŞekil", 12.5, true, "InkSoft"));
				// Stroke width is clamped to 0.1–5 mm. Lines get no fill option.
				NumField("Çizgi kalınlığı (mm)", el.StrokeMm, v => el.StrokeMm = Math.Clamp(v, 0.1, 5));
				if (el.Kind != LabelElementKind.Line) Check("İçi dolu", el.Filled, v => el.Filled = v);
				break;
		}
		_props.Children.Add(Ui.Text("\nDüzen", 12.5, true, "InkSoft"));
		var lk = new CheckBox { Content = "Kilitli (taşınmaz)", IsChecked = el.Locked, Margin = new Thickness(0, 8, 0, 0) };
		// Lock goes through Change rather than Mutate. Mutate refuses locked elements and would
		// prevent unlocking.
		lk.Click += (_, _) => Change(() => el.Locked = lk.IsChecked == true);
		_props.Children.Add(lk);
		var del = Ui.Btn("Öğeyi sil", "DangerBtn");
		del.Margin = new Thickness(0, 14, 0, 0);
		del.HorizontalAlignment = HorizontalAlignment.Left;
		del.Click += (_, _) => DeleteSel();
		_props.Children.Add(del);
	}

	/// <summary>
	/// Shows the value in Turkish format. It commits on focus loss or Enter when the parsed value
	/// differs from the starting value by more than 0.0001. Text that does not parse is ignored.
	/// </summary>
	private TextBox NumField(string label, double val, Action<double> set)
	{
		var tb = new TextBox { Text = val.ToString("0.##", Tr), Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
		void Apply()
		{
			if (!TryMm(tb.Text, out var v) || Math.Abs(v - val) <= 0.0001) return;
			Mutate(_ => set(v));
		}
		tb.LostFocus += (_, _) => Apply();
		tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) Apply(); };
		Row(label, tb);
		return tb;
	}

	/// <summary>
	/// Puts a 110 px label beside the control and uses the label as the control's automation name.
	/// </summary>
	private void Row(string label, FrameworkElement c)
	{
		var p = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
		var l = new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Res<Brush>("InkSoft"), FontSize = 12.5 };
		p.Children.Add(l);
		p.Children.Add(c);
		_props.Children.Add(p);
		AutomationProperties.SetName(c, label);
	}

	private void Check(string label, bool val, Action<bool> set)
	{
		// Each click commits the new checked state through Mutate.
		var cb = new CheckBox { Content = label, IsChecked = val, Margin = new Thickness(0, 8, 0, 0) };
		cb.Click += (_, _) => Mutate(_ => set(cb.IsChecked == true));
		_props.Children.Add(cb);
	}

	/// <summary>
	/// Preselects the item equal to the current value. A selection commits only when its tag
	/// differs from that value. When no item matches, e.g. a stock-code QR shown with the
	/// barcode-only list, nothing is preselected.
	/// </summary>
	private void Combo<T>(string label, IEnumerable<(T Value, string Name)> items, T val, Action<T> set)
	{
		var c = new ComboBox { MinWidth = 150 };
		foreach (var (value, name) in items) c.Items.Add(new ComboBoxItem { Content = name, Tag = value, IsSelected = EqualityComparer<T>.Default.Equals(value, val) });
		c.SelectionChanged += (_, _) =>
		{
			if (c.SelectedItem is ComboBoxItem { Tag: T v } && !EqualityComparer<T>.Default.Equals(v, val))
				Mutate(_ => set(v));
		};
		Row(label, c);
	}

	private void TextField(string label, string val, Action<string> set)
	{
		var tb = new TextBox { Text = val, MinWidth = 150 };
		// Commits when the text differs from the starting value. Empty text is accepted.
		void Apply() { if (tb.Text != val) Mutate(_ => set(tb.Text)); }
		tb.LostFocus += (_, _) => Apply();
		tb.KeyDown += (_, e) => { if (e.Key == Key.Enter) Apply(); };
		Row(label, tb);
	}

	private void OnKey(object sender, KeyEventArgs e)
	{
		// Ctrl+S works everywhere and runs without being awaited. The other shortcuts are ignored
		// while a text box or combo has focus, so typing and Ctrl+Z inside fields keep their usual
		// behaviour.
		var inField = Keyboard.FocusedElement is TextBox or ComboBox;
		var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
		if (ctrl && e.Key == Key.S) { _ = SaveAsync(); e.Handled = true; return; }
		if (inField) return;
		if (ctrl && e.Key == Key.Z) { Undo(); e.Handled = true; return; }
		if (ctrl && e.Key == Key.Y) { Redo(); e.Handled = true; return; }
		if (ctrl && e.Key == Key.D) { Duplicate(); e.Handled = true; return; }
		// Copy clones the selection, and paste clones the clipboard again, so each paste is a
		// separate element. Add then sets the final X and Y.
		if (ctrl && e.Key == Key.C && _sel is not null) { _clip = _sel.Clone(); Say("Öğe kopyalandı.", false); e.Handled = true; return; }
		if (ctrl && e.Key == Key.V && _clip is not null)
		{
			var c = _clip.Clone();
			c.X += 1; c.Y += 1;
			Add(c);
			e.Handled = true;
			return;
		}
		if (e.Key == Key.Delete && _sel is not null) { DeleteSel(); e.Handled = true; return; }
		// Arrows move the selected, unlocked element 0.5 mm, or 0.1 mm with Shift, rounded to 0.01
		// mm. Each press is its own undo step, and no edge limit applies.
		if (e.Key is Key.Up or Key.Down or Key.Left or Key.Right && _sel is not null && !_sel.Locked)
		{
			var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 0.1 : 0.5;
			Mutate(x =>
			{
				if (e.Key == Key.Left) x.X = Math.Round(x.X - step, 2);
				if (e.Key == Key.Right) x.X = Math.Round(x.X + step, 2);
				if (e.Key == Key.Up) x.Y = Math.Round(x.Y - step, 2);
				if (e.Key == Key.Down) x.Y = Math.Round(x.Y + step, 2);
			});
			e.Handled = true;
			return;
		}
		if (e.Key == Key.Escape)
		{
			// The first Escape clears the selection. With nothing selected it closes the window,
			// which still asks about unsaved edits.
			if (_sel is not null) Select(null);
			else Close();
			e.Handled = true;
		}
	}

	/// <summary>Barkod basılamasa bile etiketi PDF olarak çıkar — Windows PDF olarak yazdırma üzerinden basılabilir ya da dış programa gönderilebilir.</summary>
	private void ExportPdf()
	{
		// Writes to a folder under Documents, created when missing. Characters not allowed in file
		// names become "_", and local date and time are appended as yyyyMMdd-HHmmss.
		var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CalleLix Etiketleri");
		System.IO.Directory.CreateDirectory(dir);
		var name = string.Concat((_tpl?.Name ?? "etiket").Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
		var path = System.IO.Path.Combine(dir, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}.pdf");
		// The page is drawn at the current preview DPI with the current preview data, saved or
		// not.
		var bmp = LabelRenderer.Render(_d, _data, _dpi).Bitmap;
		System.IO.File.WriteAllBytes(path, LabelPdf.Build(_d.WidthMm, _d.HeightMm, [bmp]));
		Say($"PDF önizleme kaydedildi: {path}", false);
		// Opens the PDF with the shell's default handler.
		try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
		catch { /* PDF görüntüleyici yoksa dosya yolu yukarıda verildi. */ }
	}

	private async Task TestPrintAsync()
	{
		// Needs the license and a default printer profile.
		if (!Licensed()) return;
		var prof = LabelPrinting.DefaultProfile();
		if (prof is null) { Say("Etiket yazıcısı tanımlı değil: Ayarlar → Cihazlar → Barkod Etiket Yazıcıları.", true); return; }
		// One label of the current preview data, labelled with the sample text. A message from
		// Precheck blocks printing before the confirmation.
		var items = new List<LabelPrinting.Item> { new(_data, 1, _sampleText.Text) };
		var block = LabelPrinting.Precheck(_gate, _d, items, prof);
		if (block is not null) { Say(block, true); return; }
		if (!Ask("Test yazdır", $"Bu tasarımdan 1 etiket “{prof.Name}” yazıcısına gönderilsin mi?\nVeri: {_sampleText.Text}")) return;
		var r = await LabelPrinting.PrintAsync(prof, _d, items, _transport);
		// The result message is shown as an error when the label was not sent.
		Say(r.Message, !r.Sent);
		// Unsaved designs are logged as "kaydedilmemiş", and the run is tagged "test". A logging
		// failure does not replace the print result already shown.
		try { await _svc.LogPrintAsync(_user?.Id, _tpl?.Name ?? "kaydedilmemiş", prof.Name, 1, r.Labels, r.Sent, "test"); } catch { /* yerel yazıcı akışı; bu kayıt denetim amaçlı ek bir iz. */ }
	}

	private void Say(string s, bool error)
	{
		// A single status line: each message replaces the previous one.
		_status.Text = s;
		_status.Foreground = Ui.Res<Brush>(error ? "Danger" : "InkSoft");
	}

	private bool Ask(string title, string text) =>
		new PromptWindow(title, text, null, ask: true) { Owner = this }.ShowDialog() == true;

	private string? PromptText(string title, string text, string? initial)
	{
		var w = new PromptWindow(title, text, initial) { Owner = this };
		// Returns null on cancel or an empty answer, and callers treat both as cancel.
		return w.ShowDialog() == true && w.Answer.Length > 0 ? w.Answer : null;
	}

	private async Task Guard(Func<Task> a)
	{
		// Only PosException is caught and shown as an error status. Other exceptions reach the
		// caller.
		try { await a(); }
		catch (PosException ex) { Say(ex.Message, true); }
	}

	/// <summary>
	/// Undo snapshot: width, height, gap and the elements as JSON text from ElementsJson.
	/// </summary>
	private sealed record Snap(double W, double H, double G, string E);
}
