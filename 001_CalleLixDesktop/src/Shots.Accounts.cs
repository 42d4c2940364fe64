/*
 * Runs a scripted QA pass over the accounts and credit-sale screens and saves PNG snapshots of the
 * window along the way. AccountScenarioAsync takes every collaborator from the service provider
 * and drives the real view-model commands. Before each command that opens a dialog, it queues that
 * dialog's answer on the shared ScriptedDialogs queues, so the answers must be enqueued in the
 * order the commands will consume them. After each step it logs status, balance and stock so the
 * run can be checked from the log. SnapElement writes a rendered element to disk, or a marked
 * approximate drawing when the render comes out blank.
 */
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalleLix.Desktop;

internal static partial class Shots
{
    /// <summary>
    /// Elemanı elden boyayıp (RenderTargetBitmap) PNG’ye yazar. Görüntü tek renk (siyah/boş) çıkarsa
    /// yedek çizici (FallbackRenderer) ile yaklaşık bir çizim üretilir.
    /// </summary>
    private static void SnapElement(System.Windows.FrameworkElement el, string path)
    {
        el.UpdateLayout();
        // Sizes are rounded up so a fractional layout still fits. For example, an ActualWidth of
        // 120.3 gives a 121-pixel-wide bitmap. A zero size means the element has not been laid
        // out, and nothing is written.
        int w = (int)Math.Ceiling(el.ActualWidth), h = (int)Math.Ceiling(el.ActualHeight);
        if (w <= 0 || h <= 0) return;
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
            w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(el);
        var px = new int[w * h];
        // With Pbgra32, each int holds one whole pixel, so a stride of w * 4 bytes fills exactly
        // one array row per bitmap row.
        rtb.CopyPixels(px, w * 4, 0);
        // If every pixel equals the first one, the render produced a flat image. That image is not
        // saved; the fallback drawing is written in its place.
        if (Array.TrueForAll(px, p => p == px[0]))
        {
            // Tüm pikseller aynı: gerçek görüntü yerine yedek çiziciyle kroki üretilir.
            try
            {
                FallbackRenderer.Save(el, w, h, path, System.Windows.Media.Brushes.White,
                    "YAKLAŞIK ÇİZİM — ekran oturumu kopukken yedek çiziciyle üretildi; gerçek ekran görüntüsü değildir.");
            }
            catch (Exception ex) { Log.Warning(ex, "QA görüntü alınamadı"); }
            return;
        }
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        using var s = File.Create(path);
        enc.Save(s);
    }

    /// <summary>
    /// Cari/Veresiye penceresini gerçek akış üstünden sürer: yeni cari kartı, cari satış, tahsilat, iade,
    /// limit aşımı reddi ve peşinatlı veresiye.
    /// </summary>
    private static async Task AccountScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell, QuickSaleViewModel sale)
    {
        try
        {
            // The cast throws if IDialogs is registered as any other type. The outer catch then
            // logs the failure and ends the scenario.
            var dlg = (ScriptedDialogs)sp.GetRequiredService<CalleLix.Desktop.Services.IDialogs>();
            var vm = sp.GetRequiredService<AccountsViewModel>();
            var sales = sp.GetRequiredService<SalesViewModel>();
            var cat = sp.GetRequiredService<ICatalogService>();

            // Senaryo bir ürün istiyor; barkodu kataloğa ekle.
            await cat.SaveProductAsync(new Product
            {
                Name = "Ayçiçek Yağı 5L", Barcode = "8690000000196",
                SalePrice = 500m, PurchasePrice = 410m, VatRate = 1m, Stock = 40m,
            }, shell.Session.Id);

            // Yeni cari kartı (ticari alıcı): veresiye, 5.000 limit, 30 gün vade.
            await shell.GoAsync("accounts");
            await Pump();
            // The edit answer is queued before NewCommand runs, so the account form is filled
            // without user input. This account gets a 5000 limit and a 30-day due period.
            dlg.Edits.Enqueue((new AccountInput(null, "Ali Çelik", AccountType.Customer, "0532 111 22 33",
                null, "Moda Cad. No:4 Kadıköy", null, null,
                HasCreditLimit: true, CreditLimit: 5000m, DueDays: 30, IsActive: true, Notes: null), 0m));
            await vm.NewCommand.ExecuteAsync(null);
            await Pump();
            Log.Information("QA cari: yeni cari → “{Status}” (hata={Err}); listede {Count} cari, seçili {Sel}",
                vm.Status, vm.StatusError, vm.Rows.Count, vm.Title);

            // Hızlı satış: 3 adet → cari yoklaması → müşteri → veresiye → cari.
            await shell.GoAsync("sale");
            await Pump();
            sale.SearchText = "3*8690000000196";
            await sale.SubmitCommand.ExecuteAsync(null);
            // The pick is queued before PickCustomerCommand executes, because the command takes
            // its answer from this queue.
            dlg.Picks.Enqueue(vm.Rows.First(r => r.Row.Name == "Ali Çelik").Row);   // Enter-tarama yoklaması
            sale.PickCustomerCommand.Execute(null);                                 // müşteri = Ali Çelik
            await Pump();
            Snap(win, Path.Combine(dir, "16-satis-musteri-secili.png"));            // Sepet başlığı "Müşteri: …"
            // The down payment is zero, so the full 3 × 500 = 1500 goes onto the account.
            dlg.CreditSales.Enqueue(new CreditSaleAnswer(0m, PaymentMethod.Cash));  // Cari = veresiye
            await sale.PayCommand.ExecuteAsync("Account");
            await Pump();
            // Message and its error flag are copied now, before later steps overwrite them.
            var (msg, err) = (sale.Message, sale.MessageIsError);
            var oilAfterCreditSale = await cat.FindByBarcodeAsync("8690000000196");
            // The null-forgiving operator throws if the barcode is missing. The outer catch
            // handles that case.
            Log.Information("QA cari: CARİ (veresiye) → “{Msg}” (hata={Err}); stok {Stock}", msg, err, oilAfterCreditSale!.Stock);
            Log.Information("QA cari: onay penceresi metni → {Text}",
                dlg.Shown.LastOrDefault()?.Replace("\n", " | "));

            // Cari detayı: ekstre 1 satış hareketi, bakiye 1.500, çekilebilir limit 3.500.
            await shell.GoAsync("accounts");
            await Pump();
            // The expected figures are a 1500 balance after the sale and 5000 − 1500 = 3500 of
            // limit still available.
            Log.Information("QA cari: satış sonrası → {Label} {Balance}; ekstrede {Rows} hareket; {Limit}",
                vm.BalanceLabel, vm.BalanceBig, vm.Statement.Count, vm.LimitText);

            // Tahsilat: 500 TL nakit al → bakiye 1.000.
            dlg.Collections.Enqueue((500m, PaymentMethod.Cash, (string?)null));
            await vm.CollectCommand.ExecuteAsync(null);
            await Pump();
            Log.Information("QA cari: 500 TL tahsilat → “{Status}”; {Label} {Balance}; ekstrede {Rows} hareket",
                vm.Status, vm.BalanceLabel, vm.BalanceBig, vm.Statement.Count);
            Snap(win, Path.Combine(dir, "17-cariler-ekstre.png"));                  // aktif mod, bakiye var

            // Geçmiş penceresi — cari satışı. İade: kısmi, hasarlı ambalaj.
            await shell.GoAsync("sales");
            await Pump();
            // First throws if no row's payment summary contains "Cari". The account sale from the
            // earlier step must therefore be listed.
            sales.Selected = sales.Rows.First(r => r.PaymentSummary.Contains("Cari"));
            await Task.Delay(300);                                                  // yeniden-yükleme turu
            // The delegate refunds quantity 1 of the first line of the selected sale, credited
            // back to the account. For a 500 unit price, this lowers the 1000 balance to 500.
            dlg.Refund = (s, lines, onAccount) => new RefundRequest(Guid.NewGuid(), s.Id,
                [new RefundLineRequest(lines[0].SaleLineId, 1m, true, null)], PaymentMethod.Account, "QA: hasarlı ambalaj");
            await sales.RefundCommand.ExecuteAsync(null);
            await Pump();
            var oilAfterRefund = await cat.FindByBarcodeAsync("8690000000196");
            Log.Information("QA cari: iade → “{Status}”; stok {Stock}", sales.Status, oilAfterRefund!.Stock);
            Snap(win, Path.Combine(dir, "18-gecmis-iade.png"));                     // sağda Son işlemler bandı

            // Hareket sırası: ekstre dökümü.
            await shell.GoAsync("accounts");
            await Pump();
            Log.Information("QA cari: iade sonrası → {Label} {Balance}; ekstre: {Rows}",
                vm.BalanceLabel, vm.BalanceBig,
                string.Join(" / ", vm.Statement.Reverse().Select(r => $"{r.Type} {r.Debit}{r.Credit} → {r.Balance}")));

            // Limit aşımı: 10 adet = 5.000 → limit aşılır, net red, sepet korunur.
            await shell.GoAsync("sale");
            await Pump();
            // From the 500 balance left after the refund, 10 × 500 = 5000 more gives 5500, which
            // is over the 5000 limit. The sale is expected to be refused with the cart kept.
            sale.SearchText = "10*8690000000196";
            await sale.SubmitCommand.ExecuteAsync(null);
            dlg.Picks.Enqueue(vm.Rows.First(r => r.Row.Name == "Ali Çelik").Row);
            sale.PickCustomerCommand.Execute(null);
            dlg.CreditSales.Enqueue(new CreditSaleAnswer(0m, PaymentMethod.Cash));
            await sale.PayCommand.ExecuteAsync("Account");
            await Pump();
            Log.Information("QA cari: limit aşımı denemesi → “{Msg}” (hata={Err}); sepet {Count} kalem korundu",
                sale.Message, sale.MessageIsError, sale.Items.Count);
            Snap(win, Path.Combine(dir, "19-satis-limit-asimi.png"));
            // The refused cart and customer are cleared here so they do not carry into the next
            // sale.
            sale.Items.Clear();
            sale.Customer = null;

            // Veresiyesi kapalı, limitsiz cari: peşinatlı cari satışta borç farkı ölçülür.
            await shell.GoAsync("accounts");
            await Pump();
            dlg.Edits.Enqueue((new AccountInput(null, "Veli Demir", AccountType.Customer, "0533 222 33 44",
                null, null, null, null, HasCreditLimit: false, CreditLimit: 0m, DueDays: 0, IsActive: true, Notes: null), 0m));
            await vm.NewCommand.ExecuteAsync(null);
            await Pump();
            // The balance is read before the sale, so the logged difference covers this sale
            // alone.
            var before = vm.Rows.First(r => r.Row.Name == "Veli Demir").Row.Balance;
            await shell.GoAsync("sale");
            await Pump();
            sale.SearchText = "2*8690000000196";
            await sale.SubmitCommand.ExecuteAsync(null);
            dlg.Picks.Enqueue(vm.Rows.First(r => r.Row.Name == "Veli Demir").Row);
            sale.PickCustomerCommand.Execute(null);
            // With 2 × 500 = 1000 and 300 paid up front, the account should rise by 1000 − 300 =
            // 700.
            dlg.CreditSales.Enqueue(new CreditSaleAnswer(300m, PaymentMethod.Cash));  // 300 peşinat
            await sale.PayCommand.ExecuteAsync("Account");
            await Pump();
            await shell.GoAsync("accounts");
            await Pump();
            var veliAfter = vm.Rows.First(r => r.Row.Name == "Veli Demir").Row.Balance;
            Log.Information("QA cari: peşinatlı veresiye → “{Msg}” (hata={Err}); borç {Before} → {After} (fark {Diff}, beklenen 700)",
                sale.Message, sale.MessageIsError, before, veliAfter, veliAfter - before);
        }
        catch (Exception ex) { Log.Error(ex, "QA cari senaryosu başarısız"); }
    }
}
