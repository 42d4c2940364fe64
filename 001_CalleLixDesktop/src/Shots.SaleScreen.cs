/*
 * Runs a scripted layout and behaviour check of the quick-sale screen inside the running main
 * window. Each verdict is logged through Check, and PNG snapshots are saved into a "satis-ekrani"
 * subfolder. SaleScreenScenarioAsync first walks a list of resolution, scale and menu-width
 * combinations, measuring the buttons, the cart, the search box and the product area, either in
 * the window itself or, when the screen clips the window, in a detached copy of the view. It then
 * exercises cart growth and scrolling, quantity, remove and undo commands, a category strip filled
 * with synthetic chips, the splitter ratio, and the shared SoundService. The helpers below supply
 * window sizing, simulated touch input, cart seeding and measurement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using CalleLix.Desktop.ViewModels;
using CalleLix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;

namespace CalleLix.Desktop;

internal static partial class Shots
{
    /// <summary>
    /// Hızlı satış ekranı QA'sı: bütün çözünürlük/ölçek/menü/
    /// pencere-dışı kombinasyonlarında tüm öğeler görünür ve dokunulabilir mi;
    /// sepet 0→50 yalnız sepette kaydırır; kategori şeridi gezinmesi; bölücü
    /// oranı; ses ayarları. Gerçek QuickSaleView canlı ViewModel ile; ekrandan
    /// büyük boyutlar pencere dışında yeniden kurulan bir görünümde ölçülür.
    /// </summary>
    public static async Task SaleScreenScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell, QuickSaleViewModel sale)
    {
        // The counters are reset here so that the summary logged at the end counts only this run's
        // checks.
        _saleProblems = 0; _saleChecks = 0;
        dir = Path.Combine(dir, "satis-ekrani");
        Directory.CreateDirectory(dir);

        // Navigation has to finish, and the dispatcher has to be pumped, before FindChild can see
        // the QuickSaleView in the window's visual tree.
        await shell.GoAsync("sale");
        await Pump();
        var view = FindChild<QuickSaleView>(win);
        // Without the view, nothing below can run, so the scenario only logs an error and returns.
        if (view == null) { Serilog.Log.Error("QA satış: satış ekranı bulunamadı"); return; }
        var root = (FrameworkElement)win.Content;

        sale.Items.Clear();

        // Win32 pencereyi ekran boyutuyla sınırlar; 125/150 % ölçeklerdeki
        // kombinasyonların ölçülebilmesi için pencere boyut sınırı gevşetilir.
        HwndSource.FromHwnd(new WindowInteropHelper(win).Handle)?.AddHook(AllowLargeWindow);

        (int w, int h, int scale)[] sizes =
        [
            (1366, 768, 100), (1024, 768, 100), (1280, 720, 100), (1600, 900, 100), (1920, 1080, 100),
            (1366, 768, 125), (1366, 768, 150), (1920, 1080, 125), (1920, 1080, 150),
        ];
        // The window is set to a reference size with 20 rows to measure the gap between the
        // content root and the view. padW and padH later size the detached host so that the
        // detached view gets about the space it would have inside the window.
        Seed(20);
        SetSize(win, 1366, 720); await Pump(); await Pump();
        double padW = root.ActualWidth - view.ActualWidth;          // kromun iç taraması
        double padH = root.ActualHeight - view.ActualHeight;
        // The nine listed sizes run with the narrow menu, then five more combinations run with the
        // wide menu, for 14 passes in all.
        foreach (var (w, h, scale, wideNav) in sizes.Select(x => (x.w, x.h, x.scale, false))
            .Concat([(1366, 768, 100, true), (1024, 768, 100, true), (1366, 768, 125, true),
                     (1366, 768, 150, true), (1920, 1080, 150, true)]))
        {
            // The menu width is set before resizing, so each pass measures the layout for that
            // menu state.
            win.SetNav(wideNav, false);
            double r = scale / 100.0;
            // Scale converts physical pixels to DIPs after fixed height and width allowances are
            // taken off. For example, 1366×768 at 125 % gives r = 1.25, ww = Round(1092.8) = 1093
            // and wh = Round(720 / 1.25) = 576.
            double ww = Math.Round(w / r), wh = Math.Round((h - 48) / r);
            SetSize(win, ww, wh);
            await Pump(); await Pump();
            root.UpdateLayout();
            // Pencere ekrandan büyük istenirse işletim sistemi onu keser; o
            // zaman satış ekranı pencere dışında, istenen boyutta yeniden
            // kurulup ölçülür ve o öğenin görüntüsü kaydedilir.
            bool cutByScreen = win.ActualWidth < ww - 1 || win.ActualHeight < wh - 1;
            var v = view;
            FrameworkElement target = root;
            Border? transientHost = null;
            if (cutByScreen)
            {
                // The detached view shares the same view model, so it shows the same seeded cart
                // as the window.
                v = new QuickSaleView { DataContext = sale };
                var host = new Border
                {
                    Width = ww - 16 - padW, Height = wh - 39 - padH,
                    Child = v,
                    Background = (Brush)System.Windows.Application.Current.Resources["Paper"],
                };
                transientHost = host;
                // Birkaç düzen geçişi yerleşimi oturtur.
                for (int m = 0; m < 3; m++)
                {
                    host.Measure(new Size(host.Width, host.Height));
                    host.Arrange(new Rect(0, 0, host.Width, host.Height));
                    host.UpdateLayout();
                }
                target = host;
            }
            string tag = (wideNav ? "GENİŞ MENÜ " : "") +
                $"{w}x{h} %{scale} ({ww:0}×{wh:0} DIP pencere" +
                (cutByScreen
                    ? $"; ekrandan büyük → satış ekranı {target.ActualWidth:0}×{target.ActualHeight:0} pencere dışında ölçüldü)"
                    : $", içerik {root.ActualWidth:0}×{root.ActualHeight:0})");
            // Every problem found for this size is collected in prob, and the pass counts as good
            // only when the list stays empty.
            var cart = v.CartPanel;
            var prob = new List<string>();
            foreach (var b in new[] { v.PayCash, v.PayCard, v.PaySplit, v.PayAccount })
            {
                var r2 = BoundsIn(b, target);
                // The 0.5 DIP slack tolerates sub-pixel rounding. A width under 1 DIP means the
                // button has collapsed, even if it lies inside the bounds.
                if (r2.Right > target.ActualWidth + 0.5 || r2.Bottom > target.ActualHeight + 0.5
                    || r2.Width < 1)
                    prob.Add($"{AutomationProperties.GetName(b)} pencere dışında ({r2})");
                // The label's unconstrained width is compared with the button's inner width, which
                // is its actual width minus padding and border on both sides. A larger label means
                // the text is clipped or wraps.
                if (b.Content is FrameworkElement cf &&
                    NaturalWidth(cf) > b.ActualWidth - b.Padding.Left - b.Padding.Right
                        - b.BorderThickness.Left - b.BorderThickness.Right + 0.5)
                    prob.Add(AutomationProperties.GetName(b) + " yazısı sığmıyor");
                // 44 DIP is the minimum touch height enforced for payment buttons, and it is
                // enforced again for the row delete button below.
                if (b.ActualHeight < 44) prob.Add($"{AutomationProperties.GetName(b)} dokunma yüksekliği {b.ActualHeight:0} < 44");
            }
            var cb = BoundsIn(cart, target);
            if (cb.Right > target.ActualWidth + 0.5) prob.Add("sepet ekran dışına taşıyor");
            // Only visible buttons that use the view's HeadBtn style are treated as cart header
            // buttons, and each must end within the cart's right edge.
            foreach (var b in FindAll<Button>(cart).Where(x => x.Style == (Style)v.Resources["HeadBtn"]
                    && x.IsVisible))
            {
                var r3 = BoundsIn(b, target);
                if (r3.Right > cb.Right + 0.5)
                    prob.Add("sepet başlık düğmesi taşıyor: " + AutomationProperties.GetName(b));
            }
            // The first row delete button is found by its automation name. That requires at least
            // one rendered cart row, which the 20 seeded items provide.
            var rm = FindAll<Button>(v.CartList)
                .FirstOrDefault(x => AutomationProperties.GetName(x) == "Satırı sil");
            if (rm == null) prob.Add("satır sil düğmesi yok");
            else
            {
                var r4 = BoundsIn(rm, target);
                if (r4.Right > cb.Right + 0.5) prob.Add("satır düğmeleri sepetten taşıyor");
                if (rm.ActualWidth < 44 || rm.ActualHeight < 44) prob.Add("sil düğmesi 44×44'ten küçük");
            }
            double prodW = v.ProdCol.ActualWidth, viewport = v.CartScroll.ViewportHeight;
            // lineH is the average rendered row height, or 0 when no rows are realised. The
            // visible-row estimate in the log divides by it only when it is positive.
            double lineH = FindAll<ContentPresenter>(v.CartList).Where(x => x.Content is CartItemVM)
                .Select(x => x.ActualHeight).DefaultIfEmpty(0).Average();
            if (prodW < 280) prob.Add($"ürün alanı çok dar ({prodW:0})");
            if (viewport < 90) prob.Add($"sepet listesi çok alçak ({viewport:0})");
            var sb = BoundsIn(v.SearchBox, target);
            if (sb.Right > target.ActualWidth + 0.5) prob.Add("arama kutusu taşıyor");
            bool good = prob.Count == 0;
            Check(good, $"{tag}: sepet {v.CartCol.ActualWidth:0} DIP (%{v.CurrentRatio()*100:0}), " +
                $"ürün alanı {prodW:0}, sepet listesi {viewport:0} DIP ≈ {(lineH > 0 ? viewport / lineH : 0):0.0} satır " +
                $"(satır {lineH:0} DIP, {(v.WideRows ? "tek sıra" : "iki sıra")}), sıkışık={v.IsCompact}" +
                (prob.Count > 0 ? " → " + string.Join("; ", prob) : ""));
            // A normal pass photographs the whole window. A clipped pass photographs only the
            // detached host and then unhooks it.
            if (transientHost == null)
                Snap(win, Path.Combine(dir, $"boyut-{w}x{h}-{scale}{(wideNav ? "-genis-menu" : "")}.png"));
            else
            {
                SnapElement(transientHost, Path.Combine(dir,
                    $"boyut-{w}x{h}-{scale}-pencere-disi.png"));
                // Clearing Child and DataContext detaches the temporary view, so that it stops
                // showing the shared view model before the next pass.
                transientHost.Child = null;        // geçici görünüm bırakılır
                v.DataContext = null;
            }
        }

        // The menu and window size are reset to 1366×768 so that the cart tests run on one known
        // layout.
        win.SetNav(false, false);
        win.Width = 1366; win.Height = 768;
        await Pump();

        // 0→50: en çok 8 görünür satır. Ödeme alanı HER çözünürlükte görünür;
        // liste satır artınca yerini şişirmez: dikey kaydırma yalnızca sepet
        // listesi üzerindedir.
        foreach (int n in new[] { 0, 1, 5, 20, 50 })
        {
            // From 8 items upward, the cart list itself must become scrollable while the payment
            // area stays inside the root. For example, 5 items pass without scrolling, but 20
            // items need ScrollableHeight > 0.
            Seed(n);
            await Pump(); root.UpdateLayout();
            var payR = BoundsIn(view.PayArea, root);
            bool staysVisible = payR.Bottom <= root.ActualHeight + 0.5;
            var sv = view.CartScroll;
            Check(staysVisible && (n < 8 || sv.ScrollableHeight > 0),
                $"sepet {n} kalem: ödeme alanı görünür={staysVisible}, liste kaydırılabilir={sv.ScrollableHeight > 0} " +
                $"(yükseklik {sv.ExtentHeight:0}/{sv.ViewportHeight:0}), toplam {sale.TotalText}");
            Snap(win, Path.Combine(dir, $"sepet-{n:00}.png"));
            // Only the 50-item cart is scrolled to the end, and it must reach the end within 1
            // DIP, before the touch drag test starts again from the top.
            if (n == 50)
            {
                sv.ScrollToEnd(); await Pump();
                Check(Math.Abs(sv.VerticalOffset - sv.ScrollableHeight) < 1, "50 kalem: listenin sonuna inilebiliyor");
                Snap(win, Path.Combine(dir, "sepet-50-son.png"));
                sv.ScrollToTop(); await Pump();
                // Dikey kaydırmayı sanal dokunmatik sürüklemeyle de dene.
                double top = sv.VerticalOffset;
                // Dragging the finger up by 260 DIP should move the list forward. More than 50 DIP
                // of offset counts as a real touch scroll.
                await TouchDrag(win, view.CartScroll, new Vector(0, -260));
                Check(sv.VerticalOffset > top + 50,
                    $"sepet listesi sanal dokunmatik dikey kaydırma: {top:0} → {sv.VerticalOffset:0}");
            }
        }
        // With 10 rows, a row whose name is over 60 characters must be at most 22 DIP taller than
        // the tallest other row, which allows one extra wrapped line. If no such row exists, the
        // check fails.
        Seed(10); await Pump(); root.UpdateLayout();

        // UZUN ÜRÜN ADI: en çok iki satıra sarılır.
        var rows = FindAll<ContentPresenter>(view.CartList).Where(c => c.Content is CartItemVM).ToList();
        var longRow = rows.FirstOrDefault(r => ((CartItemVM)r.Content).Name.Length > 60);
        double normalRow = rows.Where(r => r != longRow).Select(r => r.ActualHeight).DefaultIfEmpty(0).Max();
        bool twoLines = longRow != null && longRow.ActualHeight <= normalRow + 22;
        Check(twoLines, $"uzun ürün adı en çok iki satıra sarılır: uzun satır {longRow?.ActualHeight:0} DIP, normal satır {normalRow:0} DIP");

        // MİKTAR / SİL / GERİ AL
        var first = sale.Items[0];
        // Decreasing from quantity 1 is expected to keep the row and only set a message, rather
        // than delete it.
        first.Quantity = 1; sale.DecreaseCommand.Execute(first);
        await Pump();
        Check(sale.Items.Contains(first) && first.Quantity == 1,
            $"miktar 1'de “−” satırı silmez (bildirim: {sale.Message})");
        sale.IncreaseCommand.Execute(first);
        await Pump();
        Check(first.Quantity == 2, "“+” miktarı 2 yapar");
        // The remove and undo pair must restore the same row object at index 0, not just the same
        // count.
        int before = sale.Items.Count;
        sale.RemoveCommand.Execute(first);
        await Pump();
        Check(sale.Items.Count == before - 1 && sale.CanUndoRemove,
            $"sil: satır çıktı, “Geri al” görünür ({sale.Message})");
        Snap(win, Path.Combine(dir, "sil-geri-al.png"));
        sale.UndoRemoveCommand.Execute(null);
        await Pump();
        Check(sale.Items.Count == before && sale.Items[0] == first, "geri al: satır aynı yerine döndü");

        // KATEGORİ ŞERİDİ
        var savedChips = sale.Chips.ToList();
        foreach (int n in new[] { 5, 10, 30, 100 })
        {
            sale.Chips.Clear();
            // The "Tümü" chip has no id and a no-op action and starts selected. Every other chip
            // uses OpenChip, and every ninth chip gets a long name to stress the strip's width.
            sale.Chips.Add(new(null, "Tümü", _ => { }) { IsSelected = true });
            for (int i = 1; i < n; i++)
                sale.Chips.Add(new(Guid.NewGuid(),
                    i % 9 == 0 ? $"Temizlik ve Kişisel Bakım Ürünleri {i}" : $"Kategori {i:000}", OpenChip));
            await Pump();
            view.ChipsHost.UpdateLayout();
            var sv = view.ChipsHost;
            var list = view.ChipBounds();
            // Before any scrolling, the offset must be 0 and the first chip must fit entirely
            // inside the viewport.
            Check(sv.HorizontalOffset == 0 && list.Count > 0 && list[0].X >= 0 &&
                  list[0].X + list[0].W <= sv.ViewportWidth,
                $"{n} kategori: başlangıçta ilk kategori tamamen görünür (kaydırılabilir genişlik {sv.ScrollableWidth:0})");
            if (n == 100) Snap(win, Path.Combine(dir, "kategori-100-bas.png"));
            // The guard caps the loop at 200 steps in case the right arrow never disables. aligned
            // is cleared when any step, apart from the final one clamped at the end, stops off a
            // chip's left edge by 0.6 DIP or more.
            int guard = 0; bool aligned = true;
            while (view.ChipsRight.IsEnabled && guard < 200)
            {
                view.StepChips(1, true); await Pump();
                guard++;
                double off = sv.HorizontalOffset;
                if (off < sv.ScrollableWidth - .5 &&
                    !view.ChipBounds().Any(x => Math.Abs(x.X - off) < .6))
                    aligned = false;
            }
            var last = view.ChipBounds().Last();
            bool lastVisible = last.X + last.W <= sv.HorizontalOffset + sv.ViewportWidth + .5;
            Check(!view.ChipsRight.IsEnabled && lastVisible && aligned,
                $"{n} kategori: sağ okla {guard} adımda sona ulaşıldı, son kategori tamamen görünür={lastVisible}, " +
                $"her adım bir kategori başına hizalı={aligned}");
            if (n == 100) Snap(win, Path.Combine(dir, "kategori-100-son.png"));
            guard = 0;
            // Stepping left until the arrow disables must land back exactly at offset 0.
            while (view.ChipsLeft.IsEnabled && guard < 200) { view.StepChips(-1, true); await Pump(); guard++; }
            Check(sv.HorizontalOffset == 0, $"{n} kategori: sol okla {guard} adımda başa dönüldü");
            if (n == 100)
            {
                // Fare tekerleği şeridi de kaydırıyor: bir tekerlek adımı = bir
                // kategori.
                var wv = new MouseWheelEventArgs(Mouse.PrimaryDevice,
                    Environment.TickCount, -120) { RoutedEvent = UIElement.PreviewMouseWheelEvent };
                sv.RaiseEvent(wv);
                await Pump();
                Check(Math.Abs(sv.HorizontalOffset - view.ChipBounds()[1].X) < .6,
                    $"fare tekerleği: bir kategori ileri ({sv.HorizontalOffset:0} = 2. kategorinin başı)");
                sv.ScrollToHorizontalOffset(0); await Pump();
                // Starting from the selected "Tümü" chip at index 0, forty forward selections are
                // expected to select index 40 and scroll that chip fully into view.
                for (int i = 0; i < 40; i++) view.SelectChip(1);   // Ctrl basılı tutmayı yansıtır
                await Pump(); await Pump();
                int ix = sale.Chips.IndexOf(sale.Chips.First(c => c.IsSelected));
                var bound = view.ChipBounds()[ix];
                Check(ix == 40 && bound.X >= sv.HorizontalOffset - .5 &&
                      bound.X + bound.W <= sv.HorizontalOffset + sv.ViewportWidth + .5,
                    $"klavye (Ctrl+→): {ix + 1}. kategori seçildi ve görünür alana geldi");
                // “Tümü” düğmesi bütün kategoriler penceresini açar.
                view.AllCats.IsChecked = true; await Pump();
                var popup = view.AllCatsPopup;
                Check(popup.IsOpen, "“Tümü” düğmesi bütün kategoriler penceresini açar");
                if (popup.Child is FrameworkElement pe)
                    SnapElement(pe, Path.Combine(dir, "kategori-100-tumu-penceresi.png"));
                // The last chip is selected directly, and BringSelectedChipIntoView is then called
                // explicitly to reproduce the effect of picking it in the popup.
                sale.Chips[^1].IsSelected = true;           // pencerede “son” satırını seç:
                view.AllCats.IsChecked = false;
                view.BringSelectedChipIntoView(); await Pump();   // tıklamayla aynı doğrulama
                var last2 = view.ChipBounds().Last();
                Check(last2.X + last2.W <= sv.HorizontalOffset + sv.ViewportWidth + .5,
                    "pencereden seçilen son kategori şeritte görünür alana geldi");
                sv.ScrollToHorizontalOffset(0); await Pump();
                // Sanal dokunmatik yatay kaydırma; seçilen kategori değişmez.
                var selBefore = sale.Chips.First(c => c.IsSelected);
                // A 320 DIP leftward drag must scroll the strip by more than 100 DIP without
                // changing which chip is selected.
                await TouchDrag(win, sv, new Vector(-320, 0));
                Check(sv.HorizontalOffset > 100 &&
                      sale.Chips.First(c => c.IsSelected) == selBefore,
                    $"sanal dokunmatik yatay kaydırma: 0 → {sv.HorizontalOffset:0}, seçim değişmedi");
            }
        }
        sale.Chips.Clear();
        foreach (var ch in savedChips) sale.Chips.Add(ch);

        // BÖLÜCÜ: sepet oranı ayarlanabilir; geçersiz oran değerleri alınmaz.
        view.ApplyRatio(0.60); await Pump();
        Check(Math.Abs(view.CurrentRatio() - .60) < .02, $"bölücü: sepet oranı %60'a ayarlanabiliyor ({view.CurrentRatio() * 100:0})");
        view.ApplyRatio(0.90); await Pump();
        Check(view.CurrentRatio() <= 0.76, $"bölücü: geçersiz oran reddedilir, varsayılana döner ({view.CurrentRatio() * 100:0})");
        view.ApplyRatio(0.52); await Pump();
        Seed(5); await Pump();
        Snap(win, Path.Combine(dir, "satis-5-urun.png"));
        sale.Items.Clear(); await Pump();
        Snap(win, Path.Combine(dir, "satis-bos.png"));

        // SES: uygulamanın aynı SoundService'i; ayarlar kapalı/açık,
        // atlanan olay, çalma çağrıları ve okuma sesinin beklememesi.
        var snd = CalleLix.Desktop.Services.SoundService.Instance;
        // Played counts the sounds that were started. With sound disabled, a ScanOk call must
        // leave it unchanged.
        snd.Apply(new CalleLix.Application.TerminalConfig { SoundEnabled = false });
        int playedBefore = snd.Played;
        snd.Play(CalleLix.Application.SoundEvent.ScanOk);
        Check(snd.Played == playedBefore, $"ses kapalıyken hiçbir ses çalınmaz");
        // SoundDisabled names an event to mute. With "PayCard" muted, playing PayCard must not
        // raise the counter even though sound is on.
        snd.Apply(new CalleLix.Application.TerminalConfig
        { SoundEnabled = true, SoundVolume = 40, SoundDisabled = "PayCard" });
        playedBefore = snd.Played;
        snd.Play(CalleLix.Application.SoundEvent.PayCard);
        Check(snd.Played == playedBefore, $"kapatılan olay (kart seçimi) çalmaz");
        foreach (var ev in new[] { CalleLix.Application.SoundEvent.PaymentDone,
            CalleLix.Application.SoundEvent.ScanOk, CalleLix.Application.SoundEvent.ItemAdded,
            CalleLix.Application.SoundEvent.CriticalError })
        {
            playedBefore = snd.Played;
            snd.Play(ev);
            // After a 450 ms wait, the counter must have risen by one, or LastStatus must explain
            // why it did not. Either outcome counts as handled.
            await Task.Delay(450);
            Check(snd.Played == playedBefore + 1 || snd.LastStatus.Length > 0,
                $"ses çalma çağrısı: {ev} → {(snd.Played > playedBefore ? "Windows kabul etti" : snd.LastStatus)}");
        }
        // Okuma sesi çalma beklemez: 200 çağrı milisaniyelerde tamam.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < 200; i++) snd.Play(CalleLix.Application.SoundEvent.ScanOk);
        Check(sw.ElapsedMilliseconds < 200, $"200 hızlı okuma sesi arayüzü bekletmez ({sw.ElapsedMilliseconds} ms)");
        // A default TerminalConfig is applied at the end to leave the sound settings without the
        // QA overrides.
        snd.Apply(new CalleLix.Application.TerminalConfig());
        Serilog.Log.Information("QA satış SONUÇ: {Ok}/{All} denetim geçti, {Bad} sorun",
            _saleChecks - _saleProblems, _saleChecks, _saleProblems);
    }

    static void SetSize(Window win, double w, double h)
    {
        win.Width = w; win.Height = h;
        // The WPF size is set and the same size is pushed to the native window. The double values
        // are truncated to int pixels.
        SetWindowPos(new WindowInteropHelper(win).Handle, 0, 0, 0, (int)w, (int)h, 0x0002 | 0x0004 | 0x0010 | 0x0400);
    }

    /// <summary>
    /// Only WM_GETMINMAXINFO is handled. It raises the maximum tracking and window size to
    /// 4000×3000 and sets the minimum to 400×300, so that sizes larger than the screen can be
    /// requested. Every other message passes through unhandled.
    /// </summary>
    static nint AllowLargeWindow(nint h, int msg, nint w, nint l, ref bool handled)
    {
        const int WM_GETMINMAXINFO = 0x24;
        if (msg != WM_GETMINMAXINFO) return 0;
        // The structure behind lParam is read, changed and written back in place, which is how the
        // new limits reach Windows.
        var info = Marshal.PtrToStructure<MINMAXINFO>(l);
        info.MaxTrack = new PT { X = 4000, Y = 3000 };
        info.MaxSize = info.MaxTrack;
        info.MinTrack = new PT { X = 400, Y = 300 };
        Marshal.StructureToPtr(info, l, true);
        handled = true;
        return 0;
    }

    /// <summary>Sanal dokunmatik aygıtla sürükleme: basar, 12 adımda taşır,
    /// bırakır ve kaydırmanın oturmasını bekler.</summary>
    static async Task TouchDrag(Window win, FrameworkElement target, Vector delta)
    {
        // Touch starts at the horizontal centre, 30 DIP down or at half height for short elements,
        // and is converted into window coordinates.
        var start = target.TransformToAncestor(win).Transform(new Point(target.ActualWidth / 2, Math.Min(30, target.ActualHeight / 2)));
        var dev = new SimTouch(win, 99);
        dev.Down(start);
        await Task.Delay(30);
        // The move is split into 12 linear steps, 16 ms apart. For example, a (0, -260) delta
        // moves about 21.7 DIP per step.
        for (int i = 1; i <= 12; i++) { dev.Move(start + delta * (i / 12.0)); await Task.Delay(16); }
        dev.Up();
        // The 700 ms pause before pumping lets any scrolling that continues after the finger lifts
        // come to rest, before the caller reads offsets.
        await Task.Delay(700);
        await Pump();
    }

    /// <summary>Sayar; yalnız başarısızlık sorun sayısını artırır (GEÇTİ/SORUN günlüğe yazılır).</summary>
    static void Check(bool ok, string what)
    {
        // Every call counts as a check, and only a failure also counts as a problem. The final
        // summary therefore reports passes as checks minus problems.
        _saleChecks++;
        if (ok) { Serilog.Log.Information("QA satış GEÇTİ: {What}", what); return; }
        _saleProblems++;
        Serilog.Log.Warning("QA satış SORUN: {What}", what);
    }

    /// <summary>Öğenin <paramref name="ancestor"/> içindeki kapladığı alan (DIP).</summary>
    static Rect BoundsIn(FrameworkElement el, FrameworkElement ancestor) =>
        el.TransformToAncestor(ancestor).TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight));

    /// <summary>Öğenin sınırsız alanda istediği genişlik (yazının sarılmadan kapladığı yer).</summary>
    static double NaturalWidth(FrameworkElement el)
    {
        // Measuring with infinite space yields the width the content wants without wrapping.
        // Invalidating the measure stops that unconstrained size from standing in for the real
        // one.
        el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var w = el.DesiredSize.Width;
        // The next layout pass measures it again with its real constraint.
        el.InvalidateMeasure();
        return w;
    }

    /// <summary>
    /// Satış sepetini <paramref name="n"/> kaleme getirir: fazlası sondan çıkar, eksiği örnek
    /// adlarla (biri 60 karakterden uzun) eklenir. Satırlar kataloğa değil, yalnız ekrana aittir.
    /// </summary>
    static void Seed(int n)
    {
        // Seed works on the QuickSaleViewModel resolved from App.Services, not on an instance
        // passed in by the caller.
        var sale = App.Services.GetRequiredService<QuickSaleViewModel>();
        while (sale.Items.Count > n) sale.Items.RemoveAt(sale.Items.Count - 1);
        while (sale.Items.Count < n)
        {
            // Prices cycle with i % 7. For example, i = 3 gives 10 + 3 × 2.5 = 17.5, and i = 9
            // gives 10 + 2 × 2.5 = 15.
            var i = sale.Items.Count;
            sale.Items.Add(new CartItemVM
            {
                ProductId = Guid.NewGuid(), Name = SampleNames[i % SampleNames.Length],
                UnitPrice = 10m + i % 7 * 2.5m, VatRate = 10, Unit = CalleLix.Domain.UnitType.Piece,
                Quantity = 1, Changed = () => { },
            });
        }
    }

    /// <summary>QA kategori düğmesi: seçilince şeritteki diğer seçimleri kaldırır (katalog yüklenmez).</summary>
    static void OpenChip(CategoryChip c)
    {
        // Other chips are compared by reference, so only the clicked chip keeps its selection,
        // even if two chips have equal names.
        foreach (var other in App.Services.GetRequiredService<QuickSaleViewModel>().Chips)
            if (!ReferenceEquals(other, c)) other.IsSelected = false;
    }
}
