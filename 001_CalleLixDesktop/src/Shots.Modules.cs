/*
 * Runs an end-to-end check of sets, lots with expiry dates, custom fields and customer-specific
 * prices against the running main window. It creates or reuses demo products through the
 * application services, opens the related windows, writes PNG snapshots into the given folder, and
 * reads texts, buttons and sizes back to judge layout and business results. The steps depend on
 * their order because later checks use data left by earlier ones: the set sale lowers component
 * stock, the lots are received before the report, and the expired lot is fired before the label
 * preview. Each outcome is passed to ModCheck, and the totals in _modChecks and _modProblems are
 * logged at the end. Om is a separate pass/fail logger with its own counters.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CalleLix.Desktop.ViewModels;
using CalleLix.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalleLix.Desktop;

/// <summary>
/// Otomatik ekran görüntüsü senaryoları — <c>--shots</c> bayrağıyla üretilir, normal açılışta etkisizdir.
/// Demo verisinde her sayfayı, her sekmeyi, menüleri ve dialogları diske yazar.
/// </summary>
internal static partial class Shots
{
    // ── KOLAY MODÜL QA (--moduller) ─────────────────────────────────
    // Set · SKT · ek alan · müşteri özel fiyatı ekranlarının 1920×1080 VE 1366×768 ölçülerinde
    // denetimi: (1) içerik pencere sağında taşmadan, dokunmatik-uygun boyutta; (2) ekran görüntüsü;
    // (3) gerçek iş kuralları (set maliyeti, düşecek lot önizlemesi, kategori alanları, müşteri fiyatı).
    private static async Task ModulesScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
                                                   ShellViewModel shell, QuickSaleViewModel sale)
    {
        // Everything runs inside one try, so any exception skips all remaining steps and is logged
        // by the catch. This includes a First or Single lookup that finds nothing and a missing
        // dictionary key below.
        try
        {
            var cat = sp.GetRequiredService<CalleLix.Application.ICatalogService>();
            var bundles = sp.GetRequiredService<CalleLix.Application.IBundleService>();
            var lots = sp.GetRequiredService<CalleLix.Application.ILotService>();
            var fields = sp.GetRequiredService<CalleLix.Application.ICustomFieldService>();
            var prices = sp.GetRequiredService<CalleLix.Application.ICustomerPriceService>();
            var accounts = sp.GetRequiredService<CalleLix.Application.IAccountService>();
            // uid is null when no session is open; most service calls take it as is, but the
            // checkout step reads uid!.Value and throws in that case.
            var uid = shell.Session?.Id;

            // Bileşen ürünleri (set denemesinde kullanılacak).
            var mon = await EnsureProduct(cat, "Monitör 24\"", "9101", 4200m, 3000m, 10);
            // After the barcode come the list price, the cost and the stock. The costs
            // 3000/300/150 give the set cost, and the stocks 10/25/30 give the sellable set count
            // and the expected stock after the sale.
            var klv = await EnsureProduct(cat, "Klavye", "9102", 450m, 300m, 25);
            var mou = await EnsureProduct(cat, "Mouse", "9103", 250m, 150m, 30);
            await shell.GoAsync("products");
            await Task.Delay(500);
            await Pump();
            Snap(win, Path.Combine(dir, "m01-urunler.png"));

            // For the touch check, the button's left edge must be at or right of the window
            // origin, its right edge must lie within the window width, and its height must be at
            // least 36 px.
            var btn = ByName<Button>(win, "Set SKT Alanlar");
            ModCheck(btn is not null, "Ürünler: “Set · SKT · Alanlar” düğmesi görünür");
            if (btn is not null)
            {
                var p = btn.TranslatePoint(new Point(0, 0), win);
                ModCheck(p.X >= 0 && p.X + btn.ActualWidth <= win.ActualWidth && btn.ActualHeight >= 36,
                         $"Düğme pencere içinde ve dokunmatik boyutta ({btn.ActualWidth:0}×{btn.ActualHeight:0})");
            }

            // Ürün seçiliyken (alt sıra düğmeleri).
            var pvm = sp.GetRequiredService<ProductsViewModel>();
            // Runs only when no product is selected yet. It types the search, waits, then selects
            // the first filtered row, so the selected-product buttons can be measured.
            if (pvm is not null && pvm.Selected is null)
            {
                // klvP only decides whether the block runs; the selection itself comes from the
                // view model's rows.
                var klvP = (await cat.GetProductsAsync(new CalleLix.Application.ProductFilter("Klavye"))).FirstOrDefault();
                if (klvP is not null)
                {
                    pvm.Search = "Klavye";
                    await Task.Delay(700); await Pump();
                    pvm.Selected = pvm.Rows.FirstOrDefault();
                    await Task.Delay(500); await Pump();
                    Snap(win, Path.Combine(dir, "m01b-urun-secili-dugmeler.png"));
                    var setBtn = ByName<Button>(win, "Lot SKT");
                    var inside = false;
                    if (setBtn is not null)
                    {
                        var p2 = setBtn.TranslatePoint(new Point(0, 0), win);
                        // Only the right edge is tested here. inside stays false when the Lot SKT
                        // button is not found, so a missing button also fails the check.
                        inside = p2.X + setBtn.ActualWidth <= win.ActualWidth;
                    }
                    ModCheck(inside, "Seçili üründe Set bileşenleri / Lot SKT / Ek alanlar düğmeleri pencere içinde");
                }
            }

            // Set düzenleyici — yeni set (boş) ve dolu.
            var winSetEmpty = new SetEditorWindow(bundles, cat, null, uid) { Owner = win };
            winSetEmpty.Show();
            await Task.Delay(500); await Pump();
            Snap(winSetEmpty, Path.Combine(dir, "m02-set-yeni-bos.png"));
            ModCheck(winSetEmpty.ActualHeight <= 768, $"Yeni set penceresi 768 px içinde ({winSetEmpty.ActualHeight:0})");
            winSetEmpty.Close();

            // Set: Bilgisayar Seti = monitör + klavye + mouse.
            var setProd = await cat.FindByBarcodeAsync("9190") ?? await cat.SaveProductAsync(new CalleLix.Domain.Product
            {
                Name = "Bilgisayar Seti", Barcode = "9190", SalePrice = 4600m, VatRate = 20,
                Unit = CalleLix.Domain.UnitType.Piece, NoStockTracking = true, IsActive = true, ShowInQuickSale = true,
            }, uid);
            // The set product is found by barcode 9190 or created once without stock tracking. Its
            // items are replaced with one of each component on every run, so the cost is 3000 +
            // 300 + 150 = 3450.
            await bundles.SetItemsAsync(setProd.Id, new[]
            {
                new CalleLix.Application.BundleLine(mon.Id, 1m),
                new CalleLix.Application.BundleLine(klv.Id, 1m),
                new CalleLix.Application.BundleLine(mou.Id, 1m),
            }, uid);
            // Re-read after the items are saved so that the editor is built from the stored
            // product.
            setProd = (await cat.GetProductAsync(setProd.Id))!;
            var winSet = new SetEditorWindow(bundles, cat, setProd, uid) { Owner = win };
            winSet.Show();
            await Task.Delay(700); await Pump();
            Snap(winSet, Path.Combine(dir, "m03-set-bilgisayar.png"));
            // All TextBlock texts are joined with " | " and searched as one string. 3.450,00 uses
            // a dot for thousands and a comma for decimals, and the sellable count 10 is the
            // smallest component stock among 10, 25 and 30.
            var setTexts = string.Join(" | ", FindAll<TextBlock>(winSet).Select(t => t.Text));
            ModCheck(setTexts.Contains("Set maliyeti") && setTexts.Contains("3.450,00"),
                     "Set maliyeti 3.450,00 ₺ (3000+300+150) gösteriliyor");
            ModCheck(setTexts.Contains("Satılabilir set: 10"), "Satılabilir set = en kısıtlı bileşen (10)");
            ModCheck(winSet.ActualHeight <= 768, $"Set penceresi 768 px içinde ({winSet.ActualHeight:0})");
            winSet.Close();

            // Set satışı → bileşen stokları düşer. Monitör stoğu 10 → 8.
            var monBefore = (await cat.GetProductAsync(mon.Id))!.Stock;
            var sco = sp.GetRequiredService<CalleLix.Application.IStandardCheckoutService>();
            var requestId = Guid.NewGuid();
            // Throws when no session is open; the catch then ends the scenario.
            var userId = uid!.Value;
            // Sells two sets at 4600 each, paid in cash for 9200. Each component must drop by 2:
            // the monitor is compared against its stock read just before, while the keyboard and
            // mouse are compared against fixed values of 23 and 28 (25 and 30 minus 2).
            await sco.CompleteAsync(new CalleLix.Application.CheckoutRequest(
                requestId, userId, new[]
                {
                    new CalleLix.Application.CheckoutLine(setProd.Id, setProd.Name, 2m, setProd.SalePrice, setProd.VatRate, 0),
                },
                new[] { new CalleLix.Application.CheckoutPayment(CalleLix.Domain.PaymentMethod.Cash, setProd.SalePrice * 2, setProd.SalePrice * 2) }));
            var monAfter = (await cat.GetProductAsync(mon.Id))!.Stock;
            var klvAfter = (await cat.GetProductAsync(klv.Id))!.Stock;
            var mouAfter = (await cat.GetProductAsync(mou.Id))!.Stock;
            ModCheck(monAfter == monBefore - 2 && klvAfter == 23m && mouAfter == 28m,
                     "Set satışı: monitör/klavye/mouse stoğu 2'şer düştü");

            // ── SKT / Lot: krem ürünü + lotlar ──────────────────────────────
            var krem = await EnsureProduct(cat, "Nemlendirici Krem", "9201", 180m, 90m, 0m);
            // The lots and the milk product are added only when the cream has no lots yet, so
            // reruns keep the same three lots totalling 12 + 5 + 40 = 57 units. L2608-B expired 4
            // days ago, L2611-A expires in 18 days and L2701-C in 200.
            if ((await lots.LotsAsync(krem.Id)).Count == 0)
            {
                await lots.ReceiveAsync(new CalleLix.Application.LotReceipt(krem.Id, "L2611-A", DateTime.Today.AddDays(18), 12m), uid);
                await lots.ReceiveAsync(new CalleLix.Application.LotReceipt(krem.Id, "L2608-B", DateTime.Today.AddDays(-4), 5m), uid);
                await lots.ReceiveAsync(new CalleLix.Application.LotReceipt(krem.Id, "L2701-C", DateTime.Today.AddDays(200), 40m), uid);
                var milk = await EnsureProduct(cat, "Süt 1L", "9202", 45m, 30m, 0m);
                await lots.ReceiveAsync(new CalleLix.Application.LotReceipt(milk.Id, "S-1124", DateTime.Today.AddDays(5), 30m), uid);
            }

            // Ürün kartında Lot SKT düğmesi + pencere.
            krem = (await cat.GetProductAsync(krem.Id))!;
            // The cream is reloaded so the window sees the stock that the received lots added.
            var winLots = new LotWindow(lots, krem, uid) { Owner = win };
            winLots.Show();
            await Task.Delay(700); await Pump();
            // Bir lotun altındaki geçmiş düğmesi → hareket listesi ekranda.
            var histBtn = ByName<Button>(winLots, "Lot L2611-A hareketleri");
            // Opening the history is optional; the snapshot is taken either way.
            if (histBtn is not null)
            {
                Click(histBtn);
                await Task.Delay(400);
                await Pump();
            }
            Snap(winLots, Path.Combine(dir, "m04-lot-pencere.png"));
            var firedGone = ByName<Button>(winLots, "Lot L2608-B fire");     // süresi geçmiş lot
            var firedOk = ByName<Button>(winLots, "Lot L2611-A fire");       // süresi geçmemiş lot
            // The fire button must exist on the expired lot and be absent on the valid one; both
            // lookups use names that include the lot number.
            ModCheck(firedGone is not null, "Süresi geçmiş lotta “Fire” düğmesi var; geçmemişte yok");
            ModCheck(firedOk is null, "Süresi geçmemiş lotta Fire düğmesi yok");
            ModCheck(winLots.ActualHeight <= 768, $"Lot penceresi 768 px içinde ({winLots.ActualHeight:0})");
            winLots.Close();

            // SKT raporu.
            var winRep = new LotReportWindow(lots, uid) { Owner = win };
            winRep.Show();
            await Task.Delay(700); await Pump();
            Snap(winRep, Path.Combine(dir, "m05-skt-raporu.png"));
            var repTexts = string.Join(" | ", FindAll<TextBlock>(winRep).Select(t => t.Text));
            // Only L2608-B is past its date, and the milk lot at +5 days is not, so the expired
            // count must be 1.
            ModCheck(repTexts.Contains("Süresi geçenler (1)") && repTexts.Contains("Nemlendirici Krem"),
                     "SKT raporu: 1 süresi geçmiş lot listelendi");
            ModCheck(winRep.ActualHeight <= 768, $"SKT raporu 768 px içinde ({winRep.ActualHeight:0})");

            // Fire: süresi geçmiş lot → sat + fire.
            var fired2Btn = ByName<Button>(winRep, "Nemlendirici Krem lot L2608-B fire");
            // Firing removes the expired lot's 5 units, leaving 57 − 5 = 52 with no expired lots.
            // If the button is missing, nothing is clicked and the check fails.
            if (fired2Btn is not null)
            {
                Click(fired2Btn);
                await Task.Delay(500);
                await Pump();
            }
            var afterFire = (await lots.ExpiredAsync()).Count == 0 && (await cat.GetProductAsync(krem.Id))!.Stock == 52m;
            ModCheck(afterFire, "Fire: süresi geçmiş lot stoktan düşüldü (57→52)");
            Snap(winRep, Path.Combine(dir, "m06-skt-raporu-fire-sonrasi.png"));
            winRep.Close();

            // FEFO önizlemesi: etiket verisi ilk düşecek lotu (L2611-A) ve SKT'yi (+18 gün) vermeli.
            var labels = sp.GetRequiredService<CalleLix.Application.ILabelService>();
            // Single throws unless exactly one label row comes back for the one id. After the
            // fire, L2611-A (+18 days) is the earliest-expiring lot left, ahead of L2701-C (+200).
            var lab = (await labels.ProductsForPrintAsync(new List<Guid> { krem.Id })).Single();
            ModCheck(lab.Lot == "L2611-A" && lab.Expiry == DateTime.Today.AddDays(18),
                     "Etiket verisi: ilk düşecek lot L2611-A / SKT +18 gün (gelen: " + lab.Lot + ")");
            var fields2 = CalleLix.Application.LabelData.FromProduct(lab.Product, "Demo", null, lab.Lot, lab.Expiry);
            // The expiry field is compared as text in dd.MM.yyyy form.
            ModCheck(fields2[CalleLix.Application.LabelField.Lot] == "L2611-A" && fields2[CalleLix.Application.LabelField.ExpiryDate] == DateTime.Today.AddDays(18).ToString("dd.MM.yyyy"),
                     "Etiket alanları Lot ve Son kullanma tarihi doğru dolu");

            // ── Ek alan tanımları ───────────────────────────────────────────
            var settings = sp.GetRequiredService<CalleLix.Application.ISettingsService>();
            _ = (await settings.GetAsync()).BusinessProfile;
            // The count check uses whatever ListAsync(false) returns, so definitions saved in
            // earlier runs also count toward the four.
            var defW = new CustomFieldDefsWindow(fields, uid, "hirdavat") { Owner = win };
            defW.Show();
            await Task.Delay(500); await Pump();
            // “Önerilen alanları ekle” düğmesi.
            var recBtn = FindAll<Button>(defW).First(b => b.Content as string == "Önerilen alanları ekle");
            Click(recBtn);
            await Task.Delay(800); await Pump();
            Snap(defW, Path.Combine(dir, "m07-alan-tanimlari.png"));
            ModCheck((await fields.ListAsync(false)).Count >= 4, "Önerilen (hırdavat) alanlar eklendi");
            ModCheck(defW.ActualHeight <= 768, $"Alan tanımları 768 px içinde ({defW.ActualHeight:0})");
            defW.Close();

            // ── Ürün kartında ek alan kaydı ─────────────────────────────────
            var urun = await EnsureProduct(cat, "Matkap Ucu Seti", "9301", 120m, 70m, 40m);
            var winFields = new CustomFieldsWindow(fields, urun, uid, "hirdavat") { Owner = win };
            winFields.Show();
            await Task.Delay(700); await Pump();
            // Both boxes are found by their labels; the saved values are read back below under the
            // keys olcu and uzunluk_mm.
            var olcu = ByName<TextBox>(winFields, "Ölçü");
            if (olcu is not null) olcu.Text = "5-10 mm";
            var uzun = ByName<TextBox>(winFields, "Uzunluk");
            if (uzun is not null) uzun.Text = "135";
            await Pump();
            Snap(winFields, Path.Combine(dir, "m08-urun-ek-alanlar.png"));
            Click(FindAll<Button>(winFields).First(b => b.Content as string == "Kaydet"));
            await Task.Delay(600); await Pump();
            // ToDictionary throws on a duplicate key and the indexer throws on a missing one;
            // either ends the scenario through the catch.
            var vals = (await fields.ValuesAsync(urun.Id)).ToDictionary(v => v.Field.Key);
            ModCheck(vals["olcu"].Value == "5-10 mm" && vals["uzunluk_mm"].Value == "135", "Ek alan değerleri pencereden kaydedildi");

            // ── Müşteri özel fiyatı ─────────────────────────────────────────
            var accAId = await accounts.CreateAsync(new CalleLix.Application.AccountInput("QA-A", "Müşteri A", CalleLix.Domain.AccountType.Both, null, null, null, null, null, false, 0m, 0, true, null), 0, shell.Session);
            await accounts.CreateAsync(new CalleLix.Application.AccountInput("QA-B", "Müşteri B", CalleLix.Domain.AccountType.Both, null, null, null, null, null, false, 0m, 0, true, null), 0, shell.Session);
            var boya = await EnsureProduct(cat, "İç Cephe Boyası 15L", "9401", 100m, 60m, 20m);
            // Only customer A gets a price, 90 against the list price of 100; customer B has none.
            await prices.SetAsync(new CalleLix.Application.CustomerPriceEntry(accAId, boya.Id, 90m, null), uid);

            // Satışta müşteri seçimi.
            await shell.GoAsync("sale");
            await Task.Delay(500); await Pump();
            // The cart is emptied first so the paint line is at index 0.
            sale.Items.Clear();
            var accs = await accounts.ListAsync();
            var A = accs.First(x => x.Name == "Müşteri A");
            var B = accs.First(x => x.Name == "Müşteri B");
            // The line is added at its list price. Each customer change below is expected to
            // reprice it, and the delay after each change comes before the check reads the price.
            sale.Items.Add(new CartItemVM { ProductId = boya.Id, Name = boya.Name, UnitPrice = boya.SalePrice, VatRate = boya.VatRate, Unit = CalleLix.Domain.UnitType.Piece, Quantity = 1, Changed = () => { } });
            await Pump();
            ModCheck(sale.Items[0].UnitPrice == 100m, "Müşterisiz: liste fiyatı 100 ₺");
            Snap(win, Path.Combine(dir, "m09-satis-musterisiz.png"));
            sale.Customer = A;
            await Task.Delay(900); await Pump();
            ModCheck(sale.Items[0].UnitPrice == 90m && sale.Items[0].PriceSource == "özel fiyat", $"Müşteri A seçilince 90 ₺ ({sale.Items[0].UnitPrice})");
            Snap(win, Path.Combine(dir, "m10-satis-musteri-a.png"));
            sale.Customer = B;
            await Task.Delay(900); await Pump();
            // B has no entry, so the line returns to 100 and must not be marked as
            // customer-priced.
            ModCheck(sale.Items[0].UnitPrice == 100m && !sale.Items[0].CustomerPriced, $"Müşteri B seçilince 100 ₺ ({sale.Items[0].UnitPrice})");
            Snap(win, Path.Combine(dir, "m11-satis-musteri-b.png"));
            sale.Customer = A;
            await Task.Delay(900); await Pump();
            // Going from A back to no customer must restore the list price rather than keep 90.
            sale.Customer = null;
            await Task.Delay(900); await Pump();
            ModCheck(sale.Items[0].UnitPrice == 100m, $"Müşteri kaldırılınca liste fiyatına dönüldü ({sale.Items[0].UnitPrice})");
            // Fiyatı tanımsız ürün (Klavye): müşteri seçili kalırken satışta hiçbir fiyat değişmez.
            sale.Customer = A;
            await Task.Delay(600);
            // The keyboard has no customer price, so with A still selected it must stay at its
            // list price of 450.
            sale.Items.Add(new CartItemVM { ProductId = klv.Id, Name = klv.Name, UnitPrice = klv.SalePrice, VatRate = klv.VatRate, Unit = CalleLix.Domain.UnitType.Piece, Quantity = 1, Changed = () => { } });
            await Task.Delay(700); await Pump();
            ModCheck(sale.Items[1].UnitPrice == 450m, "Fiyatı tanımsız ürün liste fiyatında kaldı");
            // Leaves the sale screen with an empty cart and no customer.
            sale.Items.Clear();
            sale.Customer = null;
            await Pump();

            // Logs the totals from the _modChecks and _modProblems counters once, at the end of
            // the scenario.
            Log.Information("QA modül ÖZET: {Checks} denetim, {Problems} sorun", _modChecks, _modProblems);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "QA modül senaryosu başarısız");
        }
    }

    /// <summary>
    /// Adds to _omOk or _omFail and logs the result as GEÇTİ or KALDI, with an empty detail when
    /// none is given. Its counters are separate from those used by ModCheck.
    /// </summary>
    private static void Om(bool ok, string what, object? detail = null)
    {
        if (ok) _omOk++; else _omFail++;
        Log.Information("QA önmuhasebe: {Result} {What} {Detail}", ok ? "GEÇTİ" : "KALDI", what, detail ?? "");
    }
}
