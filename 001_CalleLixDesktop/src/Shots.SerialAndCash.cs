/*
 * Runs two scripted end-to-end walkthroughs of the desktop app, one for serial and warranty
 * tracking and one for the cash drawer shift. Each pulls view models and services from the service
 * provider, sets their properties and runs their commands. It then logs the resulting status text
 * and saves window snapshots into dir. Dialogs are answered by ScriptedDialogs, so each answer
 * must be queued, or its delegate set, before the command that asks for it. Later steps find the
 * product, serials and sales that earlier steps created. The first exception in a scenario is
 * logged and skips every remaining step of that scenario.
 */
using System.Windows.Controls;
using CalleLix.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CalleLix.Desktop;

/// <summary>
/// Geliştirme ortamında ekran görüntüsü çıkarma kancaları.
/// </summary>
internal static partial class Shots
{
    /// <summary>
    /// Steps run strictly in order and depend on one another: the product saved in step 1 is the
    /// one stocked, sold, refunded and exchanged later, found again by name, barcode or serial
    /// text. Results are only logged, not asserted; a second sale of a sold serial is the one
    /// outcome logged at Error level.
    /// </summary>
    private static async Task SerialScenarioAsync(System.IServiceProvider sp, MainWindow win,
        string dir, ShellViewModel shell, QuickSaleViewModel sale)
    {
        try
        {
            // The cast throws InvalidCastException if the registered IDialogs is some other
            // implementation; the outer catch then logs it and the scenario does nothing.
            var dlg = (ScriptedDialogs)sp.GetRequiredService<Desktop.Services.IDialogs>();
            var products = sp.GetRequiredService<ProductsViewModel>();
            var vm = sp.GetRequiredService<SerialViewModel>();
            var sales = sp.GetRequiredService<SalesViewModel>();
            var svc = sp.GetRequiredService<CalleLix.Application.ISerialService>();

            // 1) Yeni ürün kartı: seri + garanti alanları, garanti 24 ay
            await shell.GoAsync("products");
            await Pump();
            products.NewCommand.Execute(null);
            products.Name = "Logitech Mouse";
            products.Barcode = "5099206000001";
            products.SalePrice = "899";
            products.PurchasePrice = "620";
            products.VatRate = 20;
            products.TrackSerial = true;
            products.TrackWarranty = true;
            products.WarrantyMonths = 24;
            // Prices are set as strings while VatRate and WarrantyMonths are numbers, matching the
            // property types the view model exposes.
            await products.SaveCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA seri: ürün kartı → “{Status}” (hata={Err})", products.Status, products.StatusError);
            Snap(win, System.IO.Path.Combine(dir, "20-urun-seri-garanti.png"));

            // 2) Seri ile stok girişi: 3 seri, irsaliye notu
            await shell.GoAsync("serials");
            await Pump();
            // First throws if the product saved in step 1 is not in the serial screen's product
            // list, which ends the scenario.
            vm.Product = vm.Products.First(p => p.Name == "Logitech Mouse");
            // Three serials separated by CRLF, the same separator that the log at step 3b replaces
            // when printing the box.
            vm.SerialsText = "LGT001\r\nLGT002\r\nLGT003";
            vm.Note = "Tedarikçi irsaliyesi 4521";
            Serilog.Log.Information("QA seri: giriş önizleme → {Count}", vm.CountText);
            await vm.StockInCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA seri: stok girişi → “{Status}” (hata={Err}); {Title}",
                vm.StockStatus, vm.StockStatusError, vm.UnitsTitle);

            // 3) Aynı seri iki kez girilirse servis reddeder
            vm.SerialsText = "LGT002";
            await vm.StockInCommand.ExecuteAsync(null);
            Serilog.Log.Information("QA seri: mükerrer seri girişi → “{Status}” (hata={Err})",
                vm.StockStatus, vm.StockStatusError);
            // Clears the box so the duplicate entry is not carried into the file import below.
            vm.SerialsText = "";

            // 3b) Dosyadan seri listesi al: ayraçlar, tekrarlar ve harf farkları birlikte
            var csv = System.IO.Path.Combine(dir, "qa-seri-listesi.csv");
            // Semicolon-separated file with a header row; UTF8Encoding(true) writes a byte order
            // mark. The rows hold LGT010, LGT011 and lgt010, which differ from LGT010 only in
            // letter case.
            System.IO.File.WriteAllText(csv,
                "Ürün;Seri No\r\nLogitech Mouse;LGT010\r\nLogitech Mouse;LGT011\r\nLogitech Mouse;lgt010\r\n",
                new System.Text.UTF8Encoding(true));
            vm.ImportFrom(csv);
            Serilog.Log.Information("QA seri: dosyadan al → “{Status}” (hata={Err}); kutu: {Text}",
                vm.StockStatus, vm.StockStatusError, vm.SerialsText.Replace("\r\n", ", "));
            await vm.StockInCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA seri: dosyadan stok girişi → “{Status}” (hata={Err}); {Title}",
                vm.StockStatus, vm.StockStatusError, vm.UnitsTitle);
            // The file is removed only after its stock-in has run; step 8 relies on LGT010 and
            // LGT011 from this import being in stock.
            System.IO.File.Delete(csv);

            // 4) Satış: barkodla okutma seri seçtirir, doğru seri satılır
            await shell.GoAsync("sale");
            await Pump();
            // Replaces the serial picker: it receives the product name, the available units and
            // the requested count. It returns only LGT002, and First throws if that serial is not
            // offered.
            dlg.Serials = (name, available, count) =>
            {
                Serilog.Log.Information("QA seri: seçim penceresi “{Name}” — stokta {Avail}, {Count} adet istenir",
                    name, string.Join(", ", available.Select(a => a.Serial)), count);
                return [available.First(a => a.Serial == "LGT002")];
            };
            sale.SearchText = "5099206000001";
            await sale.SubmitCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA seri: sepete ekleme → “{Msg}”; satır: {Line}", sale.Message,
                string.Join(" | ", sale.Items.Select(i => $"{i.Quantity:0} × {i.Name} [{i.SerialText}]")));
            Snap(win, System.IO.Path.Combine(dir, "21-satis-seri-secili.png"));
            // The payment must be queued before PayCommand runs, because the scripted dialog takes
            // its answer from this queue.
            dlg.Pays.Enqueue([new CalleLix.Application.CheckoutPayment(CalleLix.Domain.PaymentMethod.Cash, sale.Total, 900)]);
            await sale.PayCommand.ExecuteAsync("Cash");
            await Pump();
            Serilog.Log.Information("QA seri: satış → “{Msg}” (hata={Err})", sale.Message, sale.MessageIsError);

            // 5) Seri sorgula: LGT002 satıldı
            await shell.GoAsync("serials");
            await Pump();
            // The query is lower case while the serial was entered in upper case; the logged
            // result shows how the search treats the difference.
            vm.Query = "lgt002";
            await vm.SearchCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA seri: sorgu LGT002 → ürün {Product}, durum {Status}, " +
                "giriş {In}, satış {Sold}, işlem {Receipt}, personel {By}, garanti {Ws} – {We}, {W}; " +
                "geçmiş: {Hist}", vm.RProduct, vm.RStatus, vm.RStockIn, vm.RSoldAt, vm.RReceipt,
                vm.RSoldBy, vm.RWarrantyStart, vm.RWarrantyEnd, vm.RWarranty,
                string.Join(" / ", vm.History.Select(h => h.Text)));
            Snap(win, System.IO.Path.Combine(dir, "22-seri-sorgulama.png"));

            // 5b) Garanti belgesi: PDF'e kaydet ve yazdır
            var pdf = System.IO.Path.Combine(dir, "qa-garanti-LGT002.pdf");
            // The queued path answers the save prompt raised by the argument-less certificate run;
            // the file's existence and length are then logged.
            dlg.Prompts.Enqueue(pdf);
            await vm.CertificateCommand.ExecuteAsync(null);
            Serilog.Log.Information("QA seri: garanti belgesi (PDF) → “{Status}” (hata={Err}); dosya {Exists} {Bytes} bayt",
                vm.QueryStatus, vm.QueryStatusError, System.IO.File.Exists(pdf),
                System.IO.File.Exists(pdf) ? new System.IO.FileInfo(pdf).Length : 0);
            // The "print" run queues no path; its outcome is read from the last entry in the
            // scripted dialog's Printed list.
            await vm.CertificateCommand.ExecuteAsync("print");
            Serilog.Log.Information("QA seri: garanti belgesi yazdır → “{Status}”; belge “{Title}”",
                vm.QueryStatus, dlg.Printed.LastOrDefault()?.Title);
            // Removes the certificate only if the save actually produced it.
            if (System.IO.File.Exists(pdf)) System.IO.File.Delete(pdf);

            // 5c) Satılmış seri tekrar satılamaz: okutma da servis de reddeder
            await shell.GoAsync("sale");
            await Pump();
            sale.SearchText = "LGT002";
            await sale.SubmitCommand.ExecuteAsync(null);
            Serilog.Log.Information("QA seri: satılmış seriyi okutma → “{Msg}” (hata={Err}); sepet {Count} kalem",
                sale.Message, sale.MessageIsError, sale.Items.Count);
            // The product is re-read so the direct checkout below uses its stored id, name, price
            // and VAT rate rather than view model text.
            var mouse = await sp.GetRequiredService<CalleLix.Application.ICatalogService>().FindByBarcodeAsync("5099206000001");
            // Single requires exactly one serial record matching LGT002 and throws otherwise.
            var sold = (await svc.FindAsync("LGT002")).Single();
            // If CompleteAsync returns normally, the Error line records that the sold serial was
            // accepted. A PosException is the rejection path, while any other exception escapes to
            // the outer catch and ends the scenario.
            try
            {
                var checkout = sp.GetRequiredService<CalleLix.Application.IStandardCheckoutService>();
                await checkout.CompleteAsync(new CalleLix.Application.CheckoutRequest(
                    Guid.NewGuid(), shell.Session.Id,
                    new[] { new CalleLix.Application.CheckoutLine(mouse.Id, mouse.Name, 1,
                        mouse.SalePrice, mouse.VatRate, 0, SerialIds: new[] { sold.Id }) },
                    new[] { new CalleLix.Application.CheckoutPayment(CalleLix.Domain.PaymentMethod.Cash, mouse.SalePrice, 0) }));
                Serilog.Log.Error("QA seri: HATA — satılmış seri ikinci kez satılabildi");
            }
            catch (CalleLix.Application.PosException rejected)
            {
                Serilog.Log.Information("QA seri: satılmış seriyle ikinci satış (servis) → reddedildi: {Msg}", rejected.Message);
            }
            sale.SearchText = "LGT003";
            await sale.SubmitCommand.ExecuteAsync(null);
            // The first message is saved because the second submit of the same serial overwrites
            // sale.Message.
            var first = sale.Message;
            sale.SearchText = "LGT003";
            await sale.SubmitCommand.ExecuteAsync(null);
            Serilog.Log.Information("QA seri: seri okutarak ekleme → “{First}”; aynı seri ikinci kez → “{Second}” (hata={Err}); sepet {Qty} adet",
                first, sale.Message, sale.MessageIsError, sale.Items.Sum(i => i.Quantity));
            // Clears the lines added by these scans so they are not left in the sale screen's
            // cart.
            sale.Items.Clear();

            // 6) İade: satır seçilir, seri seçilerek iade edilir
            await shell.GoAsync("sales");
            await Pump();
            // Takes whichever sale heads the Rows list; the refund below acts on that sale's first
            // line and that line's first serial.
            sales.Selected = sales.Rows.First();
            // A fixed 300 ms pause between changing the selection and running the refund, not tied
            // to any completion signal.
            await Task.Delay(300);
            // Scripted refund answer: quantity 1 of the first line, returning the first serial of
            // that line, paid back in cash with a reason text. Indexing throws if the line has no
            // serials.
            dlg.Refund = (s, lines, _) => new CalleLix.Application.RefundRequest(Guid.NewGuid(), s.Id,
                [new CalleLix.Application.RefundLineRequest(lines[0].SaleLineId, 1, true, [lines[0].Serials[0].Id])],
                CalleLix.Domain.PaymentMethod.Cash, "QA: müşteri vazgeçti");
            await sales.RefundCommand.ExecuteAsync(null);
            await Pump();
            var refundStatus = sales.Status;
            // The product is fetched again so the logged stock reflects the refund rather than the
            // earlier read in step 5c.
            var after = await sp.GetRequiredService<CalleLix.Application.ICatalogService>().FindByBarcodeAsync("5099206000001");
            Serilog.Log.Information("QA seri: iade → “{Status}”; stok {Stock}", refundStatus, after.Stock);

            // 7) İade edilen seri sisteme geri döndü
            await shell.GoAsync("serials");
            await Pump();
            vm.Query = "LGT002";
            await vm.SearchCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA seri: iade sonrası sorgu → durum {Status}, son satış işlem {Receipt}, {W}; geçmiş: {Hist}",
                vm.RStatus, vm.RReceipt, vm.RWarranty, string.Join(" / ", vm.History.Select(h => h.Text)));
            Snap(win, System.IO.Path.Combine(dir, "23-seri-iade-sonrasi.png"));

            // 8) Seri değişim: LGT010 satılır, stoktaki LGT011 ile değiştirilir
            var pair = (await svc.FindAsync("LGT010")).Single();
            var checkout2 = sp.GetRequiredService<CalleLix.Application.IStandardCheckoutService>();
            await checkout2.CompleteAsync(new CalleLix.Application.CheckoutRequest(
                Guid.NewGuid(), shell.Session.Id,
                [new CalleLix.Application.CheckoutLine(mouse.Id, mouse.Name, 1,
                    mouse.SalePrice, mouse.VatRate, 0, SerialIds: new[] { pair.Id })],
                [new CalleLix.Application.CheckoutPayment(CalleLix.Domain.PaymentMethod.Cash, mouse.SalePrice, mouse.SalePrice)]));
            // Querying LGT010 loads it into the serial screen, so the exchange command below acts
            // on this serial.
            vm.Query = "LGT010";
            await vm.SearchCommand.ExecuteAsync(null);
            await Pump();
            // The exchange dialogs are scripted in the order they will be asked: the replacement
            // picker returns LGT011, the prompt returns the fault reason, and the confirmation
            // answers false.
            dlg.Serials = (name, available, _) =>
            {
                Serilog.Log.Information("QA seri: değişim seçimi “{Name}” — stokta {Avail}", name,
                    string.Join(", ", available.Select(a => a.Serial)));
                return [available.First(a => a.Serial == "LGT011")];
            };
            dlg.Prompts.Enqueue("QA: sol tuş arızalı");
            dlg.Confirms.Enqueue(false);
            await vm.ExchangeCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA seri: değişim → “{Status}” (hata={Err}); sorgu {Serial} {State}, {W}; geçmiş: {Hist}",
                vm.QueryStatus, vm.QueryStatusError, vm.RSerial, vm.RStatus, vm.RWarranty,
                string.Join(" / ", vm.History.Select(h => h.Text)));
            Snap(win, System.IO.Path.Combine(dir, "23b-seri-degisim.png"));
            // Ends on the sale screen.
            await shell.GoAsync("sale");
            await Pump();
        }
        catch (System.Exception ex)
        {
            Serilog.Log.Error(ex, "QA seri senaryosu başarısız");
        }
    }

    /// <summary>
    /// Works on the shift that is currently open for shell.Session. It adjusts the opening amount
    /// and records cash moves, then closes the shift with a 10 TL shortfall, first without a note
    /// and then with one. It prints and exports the report and opens a new shift.
    /// </summary>
    private static async Task CashScenarioAsync(System.IServiceProvider sp, MainWindow win, string dir, ShellViewModel shell)
    {
        try
        {
            var dlg = (ScriptedDialogs)sp.GetRequiredService<Desktop.Services.IDialogs>();
            var vm = sp.GetRequiredService<CashViewModel>();
            await shell.GoAsync("cash");
            await Pump();
            // Separator entries are dropped and each remaining line is logged as its trimmed label
            // followed by its value.
            Serilog.Log.Information("QA kasa: açılış → {Title}; beklenen {Expected}; kalemler: {Lines}", vm.MyTitle, vm.ExpectedBig,
                string.Join(" | ", vm.MyLines.Where(l => !l.Separator).Select(l => l.Label.Trim() + " " + l.Value)));

            // 1) Açılış tutarı düzeltilir; giriş, çıkış ve gider kaydedilir
            dlg.Amounts.Enqueue(1000);
            await vm.FixOpeningCommand.ExecuteAsync(null);
            dlg.CashMoves.Enqueue((200m, "Bozuk para"));
            await vm.CashInCommand.ExecuteAsync(null);
            dlg.CashMoves.Enqueue((500m, "Bankaya yatırıldı"));
            await vm.CashOutCommand.ExecuteAsync(null);
            dlg.CashMoves.Enqueue((75.50m, "Temizlik malzemesi"));
            await vm.ExpenseCommand.ExecuteAsync(null);
            await Pump();
            // The log text states the arithmetic for these four moves, 1,000 + 200 − 500 − 75.50 =
            // 624.50. ExpectedBig is logged next to it so the two can be compared.
            Serilog.Log.Information("QA kasa: açılış 1.000 + giriş 200 − çıkış 500 − gider 75,50 sonrası beklenen {Expected}; son mesaj “{Status}”", vm.ExpectedBig, vm.Status);
            Snap(win, System.IO.Path.Combine(dir, "24-kasa-acik.png"));

            // 2) 10 TL eksikle açıklamasız kapanış denenir
            var shifts = sp.GetRequiredService<CalleLix.Application.IShiftManagement>();
            // openId.Value assumes a shift is open for this session; it is read only to fetch the
            // expected cash from the summary.
            var openId = await sp.GetRequiredService<CalleLix.Application.IShiftManagement>().GetOpenAsync(shell.Session.Id);
            var summary = await shifts.SummaryAsync(openId.Value);
            var expected = summary.ExpectedCash;
            // The counted amount is 10 below the service's expected cash, and the note is null;
            // step 3 repeats the same amount with a note.
            dlg.Closings.Enqueue((expected - 10, null));
            await vm.CloseMineCommand.ExecuteAsync(null);
            Serilog.Log.Information("QA kasa: 10 TL eksik, açıklamasız kapanış → “{Status}” (hata={Err}); kasa açık={Open}",
                vm.Status, vm.StatusError, vm.IsOpen);

            // 3) Aynı fark açıklamayla kapatılır
            dlg.Closings.Enqueue((expected - 10, "10 TL para üstü hatası"));
            await vm.CloseMineCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA kasa: kapanış → “{Status}”; kasa açık={Open}; geçmiş: {Hist}", vm.Status, vm.IsOpen,
                string.Join(" / ", vm.History.Select(h => $"{h.Cashier} {h.Closed} beklenen {h.Expected} sayılan {h.Counted} fark {h.Difference}")));

            // 4) Seçili vardiyanın nakit hareketleri ve ayrıntısı
            Serilog.Log.Information("QA kasa: seçili vardiya “{Title}” — {Moves} nakit hareketi; ayrıntı: {Lines}",
                vm.DetailTitle, vm.Moves.Count,
                string.Join(" | ", vm.DetailLines.Where(l => !l.Separator).Select(l => l.Label.Trim() + " " + l.Value)));
            Snap(win, System.IO.Path.Combine(dir, "25-kasa-kapanis.png"));

            // 5) Yazdır ve vardiya raporu iş kaydının durumunu al
            await vm.PrintCommand.ExecuteAsync(null);
            // A fixed 700 ms pause before reading the print job list.
            await Task.Delay(700);
            var jobs = await sp.GetRequiredService<CalleLix.Application.IPrintService>().GetJobsAsync(50);
            Serilog.Log.Information("QA kasa: yazdır → “{Status}”; vardiya raporu işi: {Job}", vm.Status,
                jobs.Where(j => j.Kind == CalleLix.Domain.PrintJobKind.ShiftReport).Select(j => j.Status.ToString()).FirstOrDefault() ?? "YOK");

            // 6) PDF ve Excel olarak dışa aktar
            foreach (var ext in new[] { "pdf", "xlsx" })
            {
                var path = System.IO.Path.Combine(dir, "vardiya-raporu." + ext);
                // Any earlier export is deleted first, so the existence and size logged below come
                // from this run only.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                // The queued path answers the save prompt for this iteration's export.
                dlg.Prompts.Enqueue(path);
                await vm.ExportCommand.ExecuteAsync(ext);
                Serilog.Log.Information("QA kasa: {Ext} → {Size} bayt (hata={Err})", ext,
                    System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length : 0, vm.StatusError);
            }

            // 7) Yeni vardiya açılır
            vm.OpeningText = "250";
            await vm.OpenCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA kasa: yeni vardiya → “{Status}”; açık={Open}; beklenen {Expected}",
                vm.Status, vm.IsOpen, vm.ExpectedBig);
        }
        catch (System.Exception ex)
        {
            Serilog.Log.Error(ex, "QA kasa senaryosu başarısız");
        }
    }
}
