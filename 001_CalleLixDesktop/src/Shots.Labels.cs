/*
 * Drives the label part of the QA screenshot run and holds the small UI and data helpers the
 * scenarios use. LabelScenarioAsync first makes sure two QA label templates exist, then opens the
 * designer, label printers and batch print windows in turn, capturing each one. It then saves
 * three file-backed printer profiles and prints through each of them, logging the result. Finally
 * it renders preview PNGs of the templates at set DPIs. The helpers count module checks in the
 * shared _modChecks and _modProblems counters, search a WPF visual tree by type or automation
 * name, raise button clicks, and look up or create products by barcode.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Printing;
using System.Text.Json;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Desktop.ViewModels;
using CalleLix.Desktop.Views;
using CalleLix.Domain;
using CalleLix.Hardware;
using CalleLix.Remote;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalleLix.Desktop;

/// <summary>QA ekran görüntüsü üreticisi.</summary>
static partial class Shots
{
    /// <summary>
    /// Everything runs inside one try block, so the first failure logs an error and ends the rest
    /// of the scenario without throwing to the caller; later windows and files are then not
    /// produced.
    /// </summary>
    static async Task LabelScenarioAsync(IServiceProvider sp, MainWindow win, string dir, ShellViewModel shell)
    {
        try
        {
            var gate = sp.GetRequiredService<ILicenseGate>();
            var labels = sp.GetRequiredService<ILabelService>();
            var cat = sp.GetRequiredService<ICatalogService>();
            var tr = sp.GetRequiredService<IPrinterTransport>();
            // Only logs whether the label-designer module is present; the scenario goes on either
            // way, and printing is gated later by LabelPrinting.Precheck.
            Log.Information("QA etiket: modül {Has}", gate.HasModule("label-designer"));
            // Ürünler sayfası etiket düğmeleriyle
            await shell.GoAsync("products");
            // Each capture waits a fixed delay and awaits Pump before Snap, giving the window time
            // to update before the image is taken.
            await Task.Delay(400);
            await Pump();
            Snap(win, Path.Combine(dir, "e01-urunler-etiket-dugmeleri.png"));
            // ---- Tasarım kaydı
            var design = LabelPresets.Starter(50, 30);
            // The extra right-aligned size field only reaches storage when the 50x30 template is
            // first created; on later runs an existing template of that name is reused as it is,
            // so editing this element will not change it.
            design.Elements.Add(new LabelElement
            {
                Kind = LabelElementKind.Field, Field = LabelField.Size, Prefix = "Beden ",
                X = 32, Y = 7, W = 16.5, H = 3.5, Align = TextAlign.Right, FontPt = 6, Z = 9,
            });
            // Varsa yeniden kullanılır.
            var tpl = (await labels.TemplatesAsync()).FirstOrDefault(t => t.Name == "QA Raf 50x30")
                      ?? await labels.SaveAsync(new LabelTemplate { Name = "QA Raf 50x30" }, design, shell.Session?.Id);
            // The template list is fetched again here; this small template uses the starter layout
            // unchanged.
            var small = (await labels.TemplatesAsync()).FirstOrDefault(t => t.Name == "QA Küçük 30x20")
                        ?? await labels.SaveAsync(
                            new LabelTemplate { Name = "QA Küçük 30x20" },
                            LabelPresets.Starter(30, 20), shell.Session?.Id);
            // ---- Tasarlayıcı penceresi
            var settings = await sp.GetRequiredService<ISettingsService>().GetAsync();
            var company = settings.BusinessName;
            // Owner is set to the main window for the designer and for the printer and print
            // windows below.
            var dw = new LabelDesignerWindow(labels, cat, gate, tr, shell.Session, company) { Owner = win };
            dw.Show();
            await Task.Delay(900);
            await Pump();
            Snap(dw, Path.Combine(dir, "e02-tasarimci.png"));
            // 1024x700'e sığma
            dw.Width = 1024; dw.Height = 700;
            await Task.Delay(400);
            await Pump();
            Snap(dw, Path.Combine(dir, "e02b-tasarimci-1024.png"));
            dw.Close();
            // ---- Etiket yazıcıları penceresi
            var outDir = Path.Combine(AppPaths.DataDir, "qa-etiket-cikti");
            Directory.CreateDirectory(outDir);
            var profiles = new List<LabelPrinterProfile>
            {
                new() { Name = "QA TSPL (dosya)", Language = LabelLanguage.Tspl,
                        Connection = PrinterConnection.WindowsQueue, PrinterName = outDir,
                        Dpi = 203, IsDefault = true, DefaultTemplateId = tpl.Id },
                new() { Name = "QA ZPL 300 DPI (dosya)", Language = LabelLanguage.Zpl,
                        Connection = PrinterConnection.WindowsQueue, PrinterName = outDir,
                        Dpi = 300 },
                new() { Name = "QA Windows sürücüsü (PDF dosyası)",
                        Language = LabelLanguage.WindowsDriver,
                        Connection = PrinterConnection.WindowsQueue, PrinterName = outDir,
                        Dpi = 203 },
            };
            // The profiles are stored in the data directory before the printers window is created.
            LabelPrinterStore.Save(AppPaths.DataDir, profiles);
            var pw = new LabelPrintersWindow(tr, gate) { Owner = win };
            pw.Show();
            await Task.Delay(500);
            await Pump();
            Snap(pw, Path.Combine(dir, "e03-etiket-yazicilari.png"));
            pw.Close();
            // ---- Toplu etiket baskısı penceresi
            var all = await cat.GetProductsAsync(new ProductFilter(null, null, false, false, false, 4));
            // Keeps at most three products that have a barcode. If none qualify, items is empty
            // and items[0] in the preview loop throws, which the catch logs.
            var prods = all.Where(p => !string.IsNullOrEmpty(p.Barcode)).Take(3).Select(p => p.Id).ToList();
            var bw = new LabelPrintWindow(labels, cat, gate, tr, shell.Session, company, prods) { Owner = win };
            bw.Show();
            await Task.Delay(900);
            await Pump();
            Snap(bw, Path.Combine(dir, "e04-toplu-baski.png"));
            bw.Close();
            // ---- Gerçek baskı testi: dosyaya TSPL/ZPL/Windows-PDF (ekrana yazılmaz).
            var rows = await labels.ProductsForPrintAsync(prods);
            var items = rows.Select(r => new LabelPrinting.Item(
                LabelData.FromProduct(r.Product, company, r.Discounted), 2, r.Product.Name)).ToList();
            foreach (var p in profiles)
            {
                // A non-null Precheck result is a blocking reason: that profile is logged and
                // skipped, and the remaining profiles are still tried.
                var blocked = LabelPrinting.Precheck(gate, LabelDesign.From(tpl), items, p);
                if (blocked != null) { Log.Information("QA etiket baskı engellendi ({P}): {B}", p.Name, blocked); continue; }
                var pr = await LabelPrinting.PrintAsync(p, LabelDesign.From(tpl), items, tr, CancellationToken.None);
                Log.Information("QA etiket baskı ({P}): {Sent} · {Count} · {Msg}", p.Name, pr.Sent, pr.Labels, pr.Message);
            }
            // Çıktı dosyalarının (komut/PDF) varlığı + önizleme PNG'leri
            foreach (var f in Directory.GetFiles(outDir))
                Log.Information("QA etiket çıktı dosyası: {F} ({L} bayt)", Path.GetFileName(f), new FileInfo(f).Length);
            // Both previews of the 50x30 template use 203 and 300 DPI, and the 30x20 template is
            // shown at 203; all three use the first item's data.
            var views = new[] { (tpl, 203, "e05-onizleme-50x30-203dpi.png"),
                                (tpl, 300, "e06-onizleme-50x30-300dpi.png"),
                                (small, 203, "e07-onizleme-30x20-203dpi.png") };
            foreach (var (t, dpi, fileName) in views)
            {
                var design2 = LabelDesign.From(t);
                var data = items[0].Data;
                var src = LabelRenderer.ToBitmapSource(LabelRenderer.Render(design2, data, dpi).Bitmap);
                // The stream is disposed at the end of each iteration, so every PNG is closed
                // before the next one is written.
                using var fs = File.Create(Path.Combine(dir, fileName));
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
                enc.Save(fs);
            }
        }
        catch (Exception ex) { Log.Error(ex, "QA etiket senaryosu başarısız"); }
    }

    /// <summary>
    /// Every call adds to the check count, and only failing calls add to the problem count, so the
    /// two counters together give checks run versus checks failed.
    /// </summary>
    static void ModCheck(bool ok, string what)
    {
        _modChecks++;
        if (ok) { Log.Information("QA modül GEÇTİ: {What}", what); return; }
        _modProblems++;
        Log.Warning("QA modül SORUN: {What}", what);
    }

    /// <summary>
    /// Returns the first element in visual-tree order whose AutomationProperties.Name equals name
    /// exactly, or null.
    /// </summary>
    static T? ByName<T>(System.Windows.DependencyObject root, string name) where T : System.Windows.DependencyObject =>
        FindChild<T>(root, t => System.Windows.Automation.AutomationProperties.GetName(t) == name);

    /// <summary>Görsel ağaçta kökten başlayarak (kök dahil) T türündeki bütün öğeler, belge sırasıyla.</summary>
    static IEnumerable<T> FindAll<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    {
        // This is a depth-first, pre-order walk: the root comes before its children, and the
        // children are visited in index order.
        if (root is T self) yield return self;
        // Only visuals have visual children; a Run or other content element ends the walk there.
        if (root is not (System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)) yield break;
        // Results are produced lazily, so FirstOrDefault in FindChild stops the walk at the first
        // match.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var t in FindAll<T>(System.Windows.Media.VisualTreeHelper.GetChild(root, i)))
                yield return t;
    }

    /// <summary>Görsel ağaçta koşula uyan ilk T; koşul yoksa ilk T, bulunamazsa null.</summary>
    static T? FindChild<T>(System.Windows.DependencyObject root, Func<T, bool>? match = null)
        where T : System.Windows.DependencyObject =>
        FindAll<T>(root).FirstOrDefault(t => match is null || match(t));

    /// <summary>
    /// Raising ClickEvent directly runs only the routed Click handlers; it does not go through the
    /// button's own OnClick.
    /// </summary>
    static void Click(System.Windows.Controls.Button b) =>
        b.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

    /// <summary>
    /// An existing product with the barcode is returned unchanged, and its name, prices and stock
    /// are not updated. Only when none is found is a new active piece-unit product saved, with 20
    /// VAT and quick-sale on.
    /// </summary>
    static async Task<Product> EnsureProduct(ICatalogService cat, string name, string barcode,
        decimal price, decimal cost, decimal stock)
    {
        var by = await cat.FindByBarcodeAsync(barcode);
        if (by != null) return by;
        return await cat.SaveProductAsync(new Product
        {
            Name = name, Barcode = barcode, SalePrice = price, PurchasePrice = cost,
            VatRate = 20, Stock = stock, Unit = UnitType.Piece, IsActive = true, ShowInQuickSale = true,
        }, null);
    }
}
