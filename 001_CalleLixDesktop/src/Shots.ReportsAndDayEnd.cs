/*
 * Drives two QA scenarios, one for the reports screen and one for day end, through view models and
 * services taken from the service provider. Before each command that opens a dialog, the matching
 * answer is queued on the scripted dialogs: a save path, a day-close answer or a yes/no
 * confirmation. Each step's outcome goes to Serilog, and window snapshots are saved into the given
 * directory. Both scenarios open the reports screen first and return to the sale screen at the
 * end. Any exception is caught and logged as a failed scenario.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalleLix.Desktop;

// Ekran görüntüsü ve davranış doğrulaması: QA senaryolarını sürer, sonuçları
// günlüğe ve ekran görüntülerine işler.
internal static partial class Shots
{
    // Raporlar ekranını sürer: her raporu seçip yürütür, seçilen raporları
    // Excel/PDF/CSV olarak dışa aktarır, sıralamayı ve rapor içi aramayı
    // doğrular; sonuçları günlüğe + görüntüye işler.
    private static async Task ReportsScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell)
    {
        // Any exception here ends the scenario at that step. It is logged by the catch below and
        // not rethrown, so the return to the sale screen is also skipped.
        try
        {
            // The cast requires the registered IDialogs to be ScriptedDialogs. If it is not, the
            // cast throws and the catch logs the scenario as failed.
            var dlg = (ScriptedDialogs)sp.GetRequiredService<Services.IDialogs>();
            var vm = sp.GetRequiredService<ReportsViewModel>();
            await shell.GoAsync("reports");
            await Pump();

            // Marks the "month" period as selected. The fixed 300 ms wait comes before the report
            // count and the From/To dates are logged.
            vm.Periods.First(p => p.Key == "month").IsSelected = true;  // QA verisi farklı aylarda
            await Task.Delay(300);
            Log.Information("QA rapor: {Count} rapor listelendi; dönem {From:dd.MM.yyyy}–{To:dd.MM.yyyy}",
                vm.Reports.Count, vm.From, vm.To);

            // Iterates over a ToList copy, so a change to Reports while a report runs cannot break
            // the enumeration.
            foreach (var r in vm.Reports.ToList())
            {
                vm.Selected = r;
                await vm.RunAsync();
                await Pump();
                Log.Information("QA rapor: {Name} → {Rows} satır (hata={Err}) · {Footer}",
                    r.Name, vm.Rows.Count, vm.StatusError, vm.Footer);
                // For these two keys, each row with a non-empty first cell is logged as
                // "label=values". For example, the row ["Nakit ", "10", "", "5"] becomes
                // "Nakit=10/5".
                if (r.Def.Key is "sales-summary" or "payments")
                    Log.Information("QA rapor:   {Lines}", string.Join(" | ",
                        vm.Rows.Where(x => x[0].Length > 0).Select(x => x[0].Trim() + "=" +
                            string.Join("/", x.Skip(1).Where(c => c.Length > 0)))));

                // Only these three report keys are exported, each as xlsx, pdf and csv. The sales
                // summary is also snapshotted before its exports.
                if (r.Def.Key is "sales-summary" or "products" or "shifts")
                {
                    if (r.Def.Key == "sales-summary")
                        Snap(win, Path.Combine(dir, "26-rapor-satis-ozeti.png"));
                    foreach (var ext in new[] { "xlsx", "pdf", "csv" })
                    {
                        var path = Path.Combine(dir, "rapor-" + r.Def.Key + "." + ext);
                        // Deleting the file first means the size logged below is 0 when an export
                        // writes nothing, not the size of an older file.
                        if (File.Exists(path)) File.Delete(path);
                        // The path is queued before the command runs, so the save dialog that the
                        // export opens receives this path.
                        dlg.Prompts.Enqueue(path);   // kaydet iletişim kutusu yönlendirmesi
                        await vm.ExportCommand.ExecuteAsync(ext);
                        Log.Information("QA rapor:   {Ext} → {Size} bayt (hata={Err})", ext,
                            File.Exists(path) ? new FileInfo(path).Length : 0, vm.StatusError);
                    }
                }
            }

            // Sütun sıralama: ürün listesinde büyükten küçüğe + satır içi arama +
            // sonuçsuz arama (boş durum kartı).
            vm.Selected = vm.Reports.First(x => x.Def.Key == "products");
            await vm.RunAsync();
            await Pump();
            // Ciro/tutar sütunu (Türkçe), yoksa rakam sütunu — backend kolon sırasına güvenme.
            int revCol = Array.FindIndex(vm.Table.Headers,
                h => h.StartsWith("Ciro", StringComparison.OrdinalIgnoreCase)
                     || h.StartsWith("Tutar", StringComparison.OrdinalIgnoreCase));
            // Used only when no header starts with "Ciro" or "Tutar". It takes NumericColumns'
            // first entry, or column 1 when that gives null.
            if (revCol < 0) revCol = vm.Table.NumericColumns?.FirstOrDefault() ?? 1;
            // The sort argument has the form "index:desc", for example "3:desc".
            vm.SortCommand.Execute($"{revCol}:desc");
            await Pump();
            // Cells that do not parse count as 0. The check is true only when the parsed values
            // never increase: [120, 80, 80, 5] passes, while [80, 120] fails.
            var sorted = vm.Rows.Select(r => Fmt.TryDec(r[revCol], out var n) ? n : 0m).ToList();
            Log.Information("QA rapor: ürün raporu “{Col}” sütununa göre büyükten küçüğe → {Vals} (sayısal sıra doğru={Ok})",
                vm.Table.Headers[revCol], string.Join(", ", sorted.Take(5).Select(n => n.ToString("N2"))),
                sorted.SequenceEqual(sorted.OrderByDescending(n => n)));

            vm.RowSearch = "ÇİKOLATA";
            await Pump();
            Log.Information("QA rapor: rapor içi arama “ÇİKOLATA” → {Count} ({Rows})",
                vm.RowCount, string.Join(" / ", vm.Rows.Select(r => r[0])));
            // Uses a term that matches no row, so IsEmpty and EmptyTitle show the empty-state
            // card.
            vm.RowSearch = "böyle bir ürün yok";
            await Pump();
            Log.Information("QA rapor: sonuçsuz rapor içi arama → boş={Empty} “{Title}”", vm.IsEmpty, vm.EmptyTitle);
            // Clearing the search restores the full row list before the snapshot.
            vm.RowSearch = ""; await Pump();
            Snap(win, Path.Combine(dir, "27-rapor-urun.png"));

            await shell.GoAsync("sale"); await Pump();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "QA rapor senaryosu başarısız");
        }
    }

    // Gün sonu: mutabakat bölümleri (KDV, vardiya, personel, kategori, ürün),
    // vardiya ve personel kapsamlı görünüm, PDF/Excel çıktısı, fiş ve gün
    // kapanışı. Kapatılmış günün ikinci kez kapatılamadığını ve raporunun
    // değişmediğini de doğrular.
    private static async Task DayEndScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell)
    {
        try
        {
            var dlg = (ScriptedDialogs)sp.GetRequiredService<Services.IDialogs>();
            var reports = sp.GetRequiredService<ReportsViewModel>();
            // The day-end view model belongs to the reports view model. The service is resolved
            // separately so that closing and rebuilding the day can be checked without the UI.
            var vm = reports.DayEnd;
            var svc = sp.GetRequiredService<IDayEndService>();

            await shell.GoAsync("reports");
            await Pump();
            // Selects the day-end report, then runs the day-end view model directly.
            reports.Selected = reports.Reports.First(n => n.Def.Key == "day-end");
            await vm.RunAsync();
            await Pump();

            // Keeps this first, unscoped report. It serves as the reference for the totals
            // compared after the day is closed.
            var r = vm.Report;
            Log.Information("QA gün sonu: {Title} · {Scope}", vm.Title, vm.ScopeText);
            Log.Information("QA gün sonu: kartlar → net {Net} ({NetSub}) · {Count} satış ({CountSub}) · iade {Refund} · beklenen nakit {Cash} ({CashSub}) · brüt kâr {Profit} ({ProfitSub})",
                vm.NetText, vm.NetSub, vm.CountText, vm.CountSub, vm.RefundText, vm.CashText, vm.CashSub, vm.ProfitText, vm.ProfitSub);
            // Logs four reconciliation checks as booleans. Net must equal cash + card + account;
            // for example, 600 + 300 + 100 = 1000. Gross minus discount must equal net. The VAT
            // totals must sum to NetAfterRefunds. The shifts' expected cash must sum to
            // ExpectedCash.
            Log.Information("QA gün sonu: mutabakat → net {Net} = nakit {Cash} + kart {Card} + veresiye {Acc} ({Ok1}); brüt {Gross} − indirim {Disc} = net ({Ok2}); KDV toplamı {Vat} = iade sonrası net {After} ({Ok3}); beklenen nakit = vardiyaların toplamı {ShiftSum} ({Ok4})",
                r.NetSales, r.CashSales, r.CardSales, r.AccountSales, r.NetSales == r.CashSales + r.CardSales + r.AccountSales,
                r.Gross, r.DiscountTotal, r.Gross - r.DiscountTotal == r.NetSales,
                r.Vat.Sum(v => v.Total), r.NetAfterRefunds, r.Vat.Sum(v => v.Total) == r.NetAfterRefunds,
                r.Shifts.Sum(s => s.Expected), r.Shifts.Sum(s => s.Expected) == r.ExpectedCash);
            Log.Information("QA gün sonu: cari tahsilat {Coll} ciroya eklenmedi; uyarılar: {Warn}",
                r.CashCollections + r.CardCollections, string.Join(" | ", vm.Warnings));
            Log.Information("QA gün sonu: tablolar → KDV {Vat} satır, vardiya {Shifts}, personel {Staff}, kategori {Cat}, ürün {Prod}",
                vm.VatRows.Count, vm.ShiftRows.Count, vm.StaffRows.Count, vm.CategoryRows.Count, vm.ProductRows.Count);
            Snap(win, Path.Combine(dir, "28-gun-sonu.png"));

            // Vardiya kapsamlı görünüm: arşivli vardiyanın kendi satışları.
            var closedShift = vm.ShiftOptions.Skip(1).First();
            vm.ShiftId = closedShift.Value;
            await vm.RunAsync();
            await Pump();
            Log.Information("QA gün sonu: vardiya kapsamı “{Label}” → {Scope}: {Count} satış, net {Net}, beklenen nakit {Cash}, kapanış düğmesi etkin={Can}",
                closedShift.Label, vm.ScopeText, vm.CountText, vm.NetText, vm.CashText, vm.CanClose);
            // Resetting to Guid.Empty clears the shift scope, so the staff run below is filtered
            // by user only.
            vm.ShiftId = Guid.Empty;

            // Personel kapsamı (QA kasiyerleri).
            vm.UserId = vm.StaffOptions.First(o => o.Label == "Selin Ekinci").Value;
            await vm.RunAsync(); await Pump();
            Log.Information("QA gün sonu: personel kapsamı → {Scope}: {Count} satış, net {Net}",
                vm.ScopeText, vm.CountText, vm.NetText);
            Snap(win, Path.Combine(dir, "29-gun-sonu-personel.png"));
            vm.UserId = Guid.Empty;

            // Yesterday and Today date presets.
            vm.YesterdayCommand.Execute(null); await Task.Delay(400); await Pump();
            Log.Information("QA gün sonu: dün ({From:dd.MM.yyyy}) → {Count} satış, net {Net}", vm.From, vm.CountText, vm.NetText);
            vm.TodayCommand.Execute(null); await Task.Delay(400); await Pump();

            // PDF/Excel export.
            foreach (var ext in new[] { "pdf", "xlsx" })
            {
                // Same pattern as the report exports: delete the old file, queue the save path,
                // run the export, then log the size.
                var path = System.IO.Path.Combine(dir, "gun-sonu-raporu." + ext);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                dlg.Prompts.Enqueue(path);
                vm.ExportCommand.Execute(ext);
                Log.Information("QA gün sonu: {Ext} → {Size} bayt (hata={Err})", ext,
                    System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length : 0, vm.StatusError);
            }

            // Termal/A4 çıktıları.
            await vm.PrintThermalCommand.ExecuteAsync(null);
            // Waits a fixed 800 ms after the thermal print, then reads the print jobs.
            await Task.Delay(800);
            // 80mm / 58mm no-scroll limit proof (widest line length).
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "gun-sonu-fis-80mm.txt"),
                DayEndFormatter.Thermal(vm.Report, 80));
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "gun-sonu-fis-58mm.txt"),
                DayEndFormatter.Thermal(vm.Report, 58));
            var jobs = await sp.GetRequiredService<IPrintService>().GetJobsAsync(50);
            // Logs the status of the first returned print job. Lines are split on '\n' with '\r'
            // trimmed, so CRLF endings do not add one to the widest line compared against 80 and
            // 58.
            Log.Information("QA gün sonu: fiş → “{Status}”; yazdırma işi {Job}; 80 mm en uzun satır {W80}, 58 mm en uzun satır {W58}", vm.Status, jobs.First().Status,
                DayEndFormatter.Thermal(vm.Report, 80).Split('\n').Max(l => l.TrimEnd('\r').Length),
                DayEndFormatter.Thermal(vm.Report, 58).Split('\n').Max(l => l.TrimEnd('\r').Length));
            vm.PrintA4Command.Execute(null);
            Log.Information("QA gün sonu: A4 → “{Status}”", vm.Status);

            // Açık kasa var → kapanış onaylanmaz, sonra onayla kapanır.
            dlg.DayCloses.Enqueue(new Desktop.Services.DayCloseAnswer("QA kapanışı"));
            dlg.Confirms.Enqueue(false);        // onay → hayır
            await vm.CloseDayCommand.ExecuteAsync(null);
            Log.Information("QA gün sonu: açık kasa varken kapanış, onay verilmedi → “{Status}” (hata={Err}); kapalı={Closed}",
                vm.Status, vm.StatusError, vm.IsClosed);
            // Logs the last message shown by the scripted dialogs, with newlines replaced by " | "
            // to keep it on one line.
            Log.Information("QA gün sonu: uyarı penceresi → {Text}",
                dlg.Shown.LastOrDefault()?.Replace("\n", " | "));

            // Kapatma: bu kez onaylanır.
            dlg.DayCloses.Enqueue(new Desktop.Services.DayCloseAnswer("QA kapanışı"));
            dlg.Confirms.Enqueue(true);         // onay → evet
            await vm.CloseDayCommand.ExecuteAsync(null);
            await Pump();
            Log.Information("QA gün sonu: kapanış → “{Status}”; {Close}; kapanış düğmesi etkin={Can}",
                vm.Status, vm.CloseText, vm.CanClose);

            // Kapatılmış gün: servis ikinci kapatmayı reddeder, rapor değişmez.
            try
            {
                // Calls the service directly, bypassing the view model. A PosException is the
                // expected rejection; a successful second close is logged as an error. Any other
                // exception type reaches the outer catch.
                await svc.CloseDayAsync(vm.From, null, true, shell.Session);
                Log.Error("QA gün sonu: HATA — gün ikinci kez kapatılabildi");
            }
            catch (PosException ex)
            {
                Log.Information("QA gün sonu: ikinci kapanış (servis) → reddedildi: {Msg}", ex.Message);
            }
            // Rebuilds the report for the same From/To with no shift or user filter. Its net and
            // sale count are compared with r, captured before any scoping or closing. The number
            // of close records is counted over the 30 days up to From.
            var frozen = await svc.BuildAsync(
                new DayQuery(vm.From, vm.To, null, null, null), shell.Session);
            Log.Information("QA gün sonu: rapor yeniden alındı → net {Net}, {Count} satış (aynı={Same}); kapanış kaydı sayısı {N}",
                frozen.NetSales, frozen.SaleCount, frozen.NetSales == r.NetSales && frozen.SaleCount == r.SaleCount,
                (await svc.ClosesAsync(vm.From.AddDays(-30), vm.From)).Count);
            Snap(win, Path.Combine(dir, "30-gun-sonu-kapali.png"));

            // Returns to the sale screen, but only when every step above completed.
            await shell.GoAsync("sale"); await Pump();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "QA gün sonu senaryosu başarısız");
        }
    }
}
