using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalleLix.Desktop.ViewModels;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace CalleLix.Desktop.Views
{
    /// <summary>
    /// U1 — Hızlı satış ekranının davranışları:
    ///  - Ürün arama yazı kutusu HER ZAMAN odakta (barkod tabancası + klavye).
    ///  - Kategori şeridi TEK satır; tekerlek, sürükleme ve ◀▶ ile yatay kayar.
    ///  - Ürün/sepet bölücüsünün oranı terminal ayarlarında saklanır.
    ///  - Kısayollar ekranın PreviewKeyDown'unda yakalanır.
    /// </summary>
    public partial class QuickSaleView : UserControl
    {
        /// <summary>Varsayılan sepet sütunu payı (<c>TerminalConfig.SaleCartRatio</c> yoksa ya da geçersizse).</summary>
        public const double DefaultCartRatio = 0.52;

        /// <summary>
        /// Mouse position inside ChipsHost where the left button went down. It is null when no
        /// press is being tracked. Together with _dragOffset and _dragging, it is the drag state
        /// shared by ChipsDragStart, ChipsDragMove, ChipsDragEnd and the LostMouseCapture handler.
        /// </summary>
        private Point? _dragStart;
        /// <summary>
        /// Horizontal offset of the strip at press time. Each move scrolls to this value minus the
        /// pointer delta, so the strip follows the cursor without accumulating error.
        /// </summary>
        private double _dragOffset;
        /// <summary>
        /// Becomes true only once the pointer has moved more than 8px, which is how a drag is told
        /// apart from a click on a chip.
        /// </summary>
        private bool _dragging;

        public QuickSaleView()
        {
            InitializeComponent();

            // The subscription follows the DataContext: the new view model's FocusSearchRequested
            // is wired to FocusSearch and the old one is unwired, so a replaced view model can no
            // longer pull focus into this view.
            DataContextChanged += (_, e) =>
            {
                if (e.NewValue is QuickSaleViewModel vm) vm.FocusSearchRequested += FocusSearch;
                if (e.OldValue is QuickSaleViewModel old) old.FocusSearchRequested -= FocusSearch;
            };
            // Focus is requested on load and again whenever the view becomes visible, because a
            // hidden and re-shown view would otherwise leave the search box without focus.
            Loaded += (_, _) => FocusSearch();
            IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) FocusSearch(); };
            // A preview (tunneling) handler sees shortcut keys before the focused SearchBox can
            // consume them.
            PreviewKeyDown += OnKey;

            // Tile width is recomputed on size changes and also when only the viewport width
            // changes, e.g. a vertical scrollbar appearing narrows the viewport without changing
            // ActualWidth.
            TilesHost.SizeChanged += (_, _) => FitTiles();
            TilesHost.ScrollChanged += (_, e) => { if (e.ViewportWidthChange != 0) FitTiles(); };
            // Deferred to Loaded priority so a layout pass has run and ViewportWidth is set;
            // running it directly in Loaded could see a zero width.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(FitTiles),
                System.Windows.Threading.DispatcherPriority.Loaded);

            // U2 adaptif: ekran boyutuna göre sıkışık mod; sepet 600px'ten genişse geniş satırlar.
            SizeChanged += (_, _) => Adapt();
            CartPanel.SizeChanged += (_, _) => WideRows = CartPanel.ActualWidth >= 600;
            // Order matters: the stored ratio is applied first, then Adapt sets column minimums
            // for the current size, then the arrows are set from the initial scroll position.
            Loaded += (_, _) =>
            {
                ApplyRatio(LoadRatio());
                Adapt();
                UpdateChipArrows();
            };

            // Şerit yatay kayar: tekerlek bir kart adım ilerletir.
            ChipsHost.PreviewMouseWheel += (_, e) => { StepChips(e.Delta < 0 ? 1 : -1, false); e.Handled = true; };
            // Arrow enablement is refreshed after every scroll, whether it came from the wheel, a
            // drag, an arrow click or BringSelectedChipIntoView.
            ChipsHost.ScrollChanged += (_, _) => UpdateChipArrows();
            ChipsHost.PreviewMouseLeftButtonDown += ChipsDragStart;
            ChipsHost.PreviewMouseMove += ChipsDragMove;
            ChipsHost.PreviewMouseLeftButtonUp += ChipsDragEnd;
            // If capture is lost while no drag is active, the pending press is forgotten; an
            // active drag keeps its state until ChipsDragEnd.
            ChipsHost.LostMouseCapture += (_, _) => { if (!_dragging) _dragStart = null; };

            // U2 — bölücü: sürükleme bitince oran (<c>SaleCartRatio</c>) kaydedilir,
            // çift tıklama varsayılana döndürür.
            Splitter.DragCompleted += (_, _) => SaveRatio(CurrentRatio());
            // Saving 0 instead of the default stores a value that LoadRatio treats as unset (it
            // fails r > 0), so later loads fall back to DefaultCartRatio.
            Splitter.MouseDoubleClick += (_, _) => { ApplyRatio(DefaultCartRatio); SaveRatio(0); };

            // Dokunmatik kaydırmada kenara gelince pencerenin sekmesini engelle.
            ChipsHost.ManipulationBoundaryFeedback += (_, e) => e.Handled = true;
            CartScroll.ManipulationBoundaryFeedback += (_, e) => e.Handled = true;
            TilesHost.ManipulationBoundaryFeedback += (_, e) => e.Handled = true;
        }

        /// <summary>Dar ekran modu.</summary>
        public bool IsCompact
        {
            get => (bool)GetValue(IsCompactProperty);
            set => SetValue(IsCompactProperty, value);
        }
        public static readonly DependencyProperty IsCompactProperty =
            DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(QuickSaleView),
                new PropertyMetadata(false));

        public double PayHeight
        {
            get => (double)GetValue(PayHeightProperty);
            set => SetValue(PayHeightProperty, value);
        }
        /// <summary>
        /// Adapt switches this between 52 and 64; the 64 default matches the non-compact value.
        /// </summary>
        public static readonly DependencyProperty PayHeightProperty =
            DependencyProperty.Register(nameof(PayHeight), typeof(double), typeof(QuickSaleView),
                new PropertyMetadata(64.0));

        /// <summary>Sepet geniş olunca geniş satır düzeni.</summary>
        public bool WideRows
        {
            get => (bool)GetValue(WideRowsProperty);
            set => SetValue(WideRowsProperty, value);
        }
        /// <summary>
        /// Starts true and is then driven by the CartPanel width check in the constructor.
        /// </summary>
        public static readonly DependencyProperty WideRowsProperty =
            DependencyProperty.Register(nameof(WideRows), typeof(bool), typeof(QuickSaleView),
                new PropertyMetadata(true));

        private void Adapt()
        {
            // Before the first layout ActualWidth is 0; returning keeps the defaults instead of
            // forcing compact mode.
            if (ActualWidth <= 0) return;
            // Either dimension alone can trigger compact mode, e.g. 1280×560 is compact because of
            // its height.
            IsCompact = ActualWidth < 1000 || ActualHeight < 600;
            PayHeight = IsCompact ? 52 : 64;

            // The column minimums bound how far the splitter can move: 400 + 290 = 690px below
            // 900px wide, otherwise 460 + 360 = 820px.
            if (ActualWidth < 900) { CartCol.MinWidth = 400; ProdCol.MinWidth = 290; }
            else { CartCol.MinWidth = 460; ProdCol.MinWidth = 360; }
        }

        // ---------- U2 — ürün/sepet bölücü (<c>SaleCartRatio</c>) ----------

        /// <summary>Sepet sütununun toplam genişlikteki payı.</summary>
        public double CurrentRatio()
        {
            // Uses actual pixel widths, e.g. cart 520 and products 480 gives 0.52; before layout
            // both are 0 and the default is returned.
            var total = CartCol.ActualWidth + ProdCol.ActualWidth;
            return total > 0 ? CartCol.ActualWidth / total : DefaultCartRatio;
        }

        /// <summary>Oranı sütunlara uygular; 0.30–0.75 dışı değerde varsayılan kullanılır.</summary>
        public void ApplyRatio(double r)
        {
            // This also catches the 0 that a double-click reset stores.
            if (r is < 0.30 or > 0.75) r = DefaultCartRatio;
            // Star weights scaled by 100: r = 0.52 gives 52* for the cart and 48* for products, so
            // the grid splits the available width in that proportion.
            CartCol.Width = new GridLength(r * 100, GridUnitType.Star);
            ProdCol.Width = new GridLength((1 - r) * 100, GridUnitType.Star);
        }

        private static double LoadRatio()
        {
            try
            {
                // Any failure to read the config falls back to the default, as does a non-positive
                // stored value; positive but out-of-range values are rejected later by ApplyRatio.
                var r = Application.TerminalConfig.Load(Services.AppPaths.TerminalConfigPath).SaleCartRatio;
                return r > 0 ? r : DefaultCartRatio;
            }
            catch { return DefaultCartRatio; }
        }

        private static void SaveRatio(double r)
        {
            try
            {
                var p = Services.AppPaths.TerminalConfigPath;
                // The whole config is loaded and only SaleCartRatio is replaced in a `with` copy,
                // so other terminal settings are written back unchanged. The value is rounded to
                // three decimals, e.g. 0.51837 becomes 0.518. A failure is only logged, and the
                // splitter stays where it was dragged.
                var c = Application.TerminalConfig.Load(p) with { SaleCartRatio = Math.Round(r, 3) };
                c.Save(p);
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Satış ekranı bölücü oranı kaydedilemedi"); }
        }

        // ---------- Ürün kutuları: genişliği sütunlara tam bölünür ----------

        /// <summary>Ürün ızgarasının kutu genişliği (en az 150px, en az 2 sütun).</summary>
        public double TileWidth
        {
            get => (double)GetValue(TileWidthProperty);
            set => SetValue(TileWidthProperty, value);
        }
        public static readonly DependencyProperty TileWidthProperty =
            DependencyProperty.Register(nameof(TileWidth), typeof(double), typeof(QuickSaleView),
                new PropertyMetadata(178.0));

        private void FitTiles()
        {
            // ViewportWidth kaydırma çubuğunu hariç tutar; henüz yoksa ActualWidth'ten çubuk payı düşülür.
            var avail = TilesHost.ViewportWidth > 0 ? TilesHost.ViewportWidth : TilesHost.ActualWidth - 18;
            // Below 100px the previous tile width is kept.
            if (avail < 100) return;
            // At least 150px per column, but never fewer than 2 columns. For example, avail 700
            // gives 4 columns of 175px, while avail 250 gives 2 columns of 125px, so the 2-column
            // rule wins over 150px. Flooring keeps cols × width within avail.
            var cols = Math.Max(2, (int)(avail / 150));
            TileWidth = Math.Floor(avail / cols);
        }

        // ---------- Kategori şeridi ----------

        /// <summary>Görünür kategori kartlarının <c>ChipsList</c> içindeki konumu ve genişliği.</summary>
        public System.Collections.Generic.List<(double X, double W)> ChipBounds()
        {
            // X is measured from ChipsList's left edge, and StepChips compares it directly with
            // the host's HorizontalOffset. Items without a generated container, or whose container
            // is not visible, are left out.
            var list = new System.Collections.Generic.List<(double, double)>();
            for (int i = 0; i < ChipsList.Items.Count; i++)
                if (ChipsList.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement fe && fe.IsVisible)
                    list.Add((fe.TransformToAncestor(ChipsList).Transform(new Point(0, 0)).X, fe.ActualWidth));
            return list;
        }

        /// <summary>Şeridi kart kenarına hizalı kaydırır; <paramref name="page"/> ise bir sayfa, değilse bir kart.</summary>
        public void StepChips(int dir, bool page)
        {
            var items = ChipBounds();
            if (items.Count == 0) return;
            // off is the left edge of the visible window and view is its width; the 0.5px
            // tolerance used throughout absorbs subpixel rounding.
            double off = ChipsHost.HorizontalOffset, view = ChipsHost.ViewportWidth;

            double? target;
            if (dir > 0)
            {
                if (off >= ChipsHost.ScrollableWidth - 0.5) return;
                // Paging makes the first chip that ends past the visible right edge the new left
                // edge; stepping takes the first chip that starts right of off. Example: off 0,
                // view 300, chips at 0, 130 and 260, each 120 wide: a page goes to 260, a step to
                // 130.
                target = page
                    ? items.Where(x => x.X + x.W > off + view + 0.5).Select(x => (double?)x.X).FirstOrDefault()
                    : items.Where(x => x.X > off + 0.5).Select(x => (double?)x.X).FirstOrDefault();
                // A chip wider than the view can start at or before off yet still end past the
                // view; without this fallback the page would not move.
                if (target is { } t && t <= off + 0.5)   // ilerlemiyorsa bir sonraki karta geç
                    target = items.Where(x => x.X > off + 0.5).Select(x => (double?)x.X).FirstOrDefault();
            }
            else
            {
                if (off <= 0.5) return;
                // Chips that start left of the visible window.
                var lefts = items.Where(x => x.X < off - 0.5).Select(x => x.X).ToList();
                // Paging back takes the leftmost chip within one viewport width, so the previous
                // page ends near the current left edge. Example: off 400, view 300, lefts 0, 130,
                // 260: those ≥ 100 give 130; a single step gives 260. If none fits, the nearest
                // left chip is used.
                if (lefts.Count == 0) target = 0;
                else target = page
                    ? lefts.Where(l => l >= off - view).DefaultIfEmpty(lefts.Max()).Min()  // önceki sayfa
                    : lefts.Max();                                                          // bir kart
            }
            // A null target (no later chip found) scrolls to the end; the clamp keeps the offset
            // in [0, ScrollableWidth], so near the end a chip cannot always reach the left edge.
            ChipsHost.ScrollToHorizontalOffset(Math.Clamp(target ?? ChipsHost.ScrollableWidth, 0, ChipsHost.ScrollableWidth));
        }

        /// <summary>
        /// The arrow buttons move a page, while the wheel moves one chip.
        /// </summary>
        private void ChipsLeft_Click(object sender, RoutedEventArgs e) => StepChips(-1, true);

        private void ChipsRight_Click(object sender, RoutedEventArgs e) => StepChips(1, true);

        private void UpdateChipArrows()
        {
            // Uses the same 0.5px tolerance as StepChips, so the arrows disable exactly where
            // StepChips would return early.
            ChipsLeft.IsEnabled = ChipsHost.HorizontalOffset > 0.5;
            ChipsRight.IsEnabled = ChipsHost.HorizontalOffset < ChipsHost.ScrollableWidth - 0.5;
        }

        /// <summary>Seçili kategori kartını şeritte görünür hale getirir.</summary>
        public void BringSelectedChipIntoView()
        {
            if (DataContext is not QuickSaleViewModel vm) return;
            var sel = vm.Chips.FirstOrDefault(c => c.IsSelected);
            if (sel is null) return;
            int idx = vm.Chips.IndexOf(sel);
            // Forces layout so container positions reflect the new selection before they are
            // measured.
            ChipsList.UpdateLayout();
            var items = ChipBounds();
            if (idx >= items.Count) return;
            double off = ChipsHost.HorizontalOffset, view = ChipsHost.ViewportWidth;
            var (x, w) = items[idx];
            // A chip cut off on the left is aligned to the left edge. One cut off on the right is
            // also aligned to the left edge, capped at ScrollableWidth.
            if (x < off) ChipsHost.ScrollToHorizontalOffset(x);
            else if (x + w > off + view) ChipsHost.ScrollToHorizontalOffset(Math.Min(x, ChipsHost.ScrollableWidth));
        }

        /// <summary>Seçimi bir kategori ileri/geri taşır (uçlarda durur).</summary>
        public void SelectChip(int dir)
        {
            if (DataContext is not QuickSaleViewModel vm || vm.Chips.Count == 0) return;
            var sel = vm.Chips.FirstOrDefault(c => c.IsSelected);
            // With no selection cur is -1, so either direction clamps to index 0 and selects the
            // first chip.
            int cur = sel is null ? -1 : vm.Chips.IndexOf(sel);
            int next = Math.Clamp(cur + dir, 0, vm.Chips.Count - 1);
            // At the ends the clamp returns cur, e.g. 5 chips, cur 4, dir +1 gives 4, and nothing
            // changes.
            if (next == cur) return;
            vm.Chips[next].IsSelected = true;
            // Deferred to Loaded priority so the strip reflects the new selection before
            // BringSelectedChipIntoView measures it.
            Dispatcher.BeginInvoke(new Action(BringSelectedChipIntoView), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>Açılır listeden kategori seçilince listeyi kapatır ve kartı şeritte gösterir.</summary>
        private void PopupChip_Click(object sender, RoutedEventArgs e)
        {
            AllCats.IsChecked = false;
            Dispatcher.BeginInvoke(new Action(BringSelectedChipIntoView), System.Windows.Threading.DispatcherPriority.Loaded);
            FocusSearch();   // odak barkod aramasına döner
        }

        /// <summary>Fare ile şeridi sürükleyerek kaydırma. 8px'i geçmeyen hareket tıklama sayılır;
        /// dokunmatik giriş ScrollViewer'ın kendi kaydırmasına bırakılır.</summary>
        private void ChipsDragStart(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from touch or pen carry a StylusDevice and are ignored here.
            if (e.StylusDevice != null) return;
            _dragStart = e.GetPosition(ChipsHost);
            _dragOffset = ChipsHost.HorizontalOffset;
            _dragging = false;
        }

        private void ChipsDragMove(object sender, MouseEventArgs e)
        {
            // Continues only for a tracked press from a real mouse while the left button is still
            // held.
            if (_dragStart is not { } start || e.StylusDevice != null || e.LeftButton != MouseButtonState.Pressed) return;
            double dx = e.GetPosition(ChipsHost).X - start.X;
            if (!_dragging && Math.Abs(dx) > 8)
            {
                _dragging = true;
                // Capture keeps moves flowing here after the pointer leaves the strip, and sends
                // the release to ChipsDragEnd.
                ChipsHost.CaptureMouse();
            }
            if (_dragging)
            {
                // Dragging right (positive dx) lowers the offset so the content follows the
                // pointer, e.g. start offset 200 and dx +50 gives 150.
                ChipsHost.ScrollToHorizontalOffset(_dragOffset - dx);
                e.Handled = true;
            }
        }

        private void ChipsDragEnd(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                e.Handled = true;   // sürükleme sonunda bırakılan kart seçilmesin
                _dragging = false;
                ChipsHost.ReleaseMouseCapture();
            }
            // Cleared on every release, so a click without a drag leaves no start point behind.
            _dragStart = null;
        }

        // ---------- Arama daima odakta ----------

        private void FocusSearch() => Dispatcher.BeginInvoke(new Action(() =>
        {
            // Input priority lets pending work settle before focusing. The caret goes to the end
            // so typed or scanned characters append instead of replacing.
            SearchBox.Focus();
            SearchBox.CaretIndex = SearchBox.Text.Length;
        }), System.Windows.Threading.DispatcherPriority.Input);

        private void ClearSearch(object sender, RoutedEventArgs e)
        {
            // Clearing through the view model updates the bound text.
            if (DataContext is QuickSaleViewModel vm) vm.SearchText = "";
            FocusSearch();
        }

        // ---------- Kısayollar ----------
        //  - Ctrl+Sol/Sağ → önceki/sonraki kategori (arama kutusu boşken)
        //  - F2 → ürün aramasına odaklan
        //  - F3 → müşteri ara/seç
        //  - F4 → nakit, F5 → kart, F10 → bölünmüş, F11 → cari ödeme
        //  - F6 → satışı beklet, F8 → bekletilenler
        //  - F7 → sepet indirimi
        //  - F9 → satışı iptal
        //  - F12 → personel değiştir
        //  - Esc → aramayı temizle
        private void OnKey(object sender, KeyEventArgs e)
        {
            if (DataContext is not QuickSaleViewModel vm) return;

            // Only with an empty search box, so Ctrl+arrow keeps its normal text-editing behaviour
            // while text is present.
            if (Keyboard.Modifiers == ModifierKeys.Control && (e.Key == Key.Left || e.Key == Key.Right) && SearchBox.Text.Length == 0)
            {
                SelectChip(e.Key == Key.Left ? -1 : 1);
                e.Handled = true;
                return;
            }

            // Any other modifier combination, e.g. Shift+F4, passes through untouched.
            if (Keyboard.Modifiers != ModifierKeys.None) return;

            var key = e.Key == Key.System ? e.SystemKey : e.Key;    // F10 sistem tuşu olarak gelir
            switch (key)
            {
                // Unlike FocusSearch, F2 selects all text so the next input replaces it.
                case Key.F2: SearchBox.Focus(); SearchBox.SelectAll(); break;
                case Key.F3: vm.PickCustomerCommand.Execute(null); break;          // müşteri ara/seç
                case Key.F12: vm.SwitchStaffCommand.Execute(null); break;          // personel değiştir
                // Payment modes are passed as string parameters; how each is handled is up to
                // PayCommand.
                case Key.F4: vm.PayCommand.Execute("Cash"); break;
                case Key.F5: vm.PayCommand.Execute("Card"); break;
                case Key.F6: vm.HoldCommand.Execute(null); break;
                case Key.F7: vm.CartDiscountDialogCommand.Execute(null); break;
                case Key.F8: vm.ShowHeldCommand.Execute(null); break;
                case Key.F9: vm.CancelSaleCommand.Execute(null); break;
                case Key.F10: vm.PayCommand.Execute("Split"); break;   // nakit + kart
                case Key.F11: vm.PayCommand.Execute("Account"); break;

                case Key.Escape:
                    vm.SearchText = "";
                    FocusSearch();
                    break;

                // Unlisted keys return without Handled, so ordinary typing and scanner input reach
                // the search box.
                default: return;
            }
            // Marked handled so a shortcut does not also reach the focused control.
            e.Handled = true;
        }
    }
}
