/*
 * Scripted UI walkthroughs of the sales-history, product-catalog and stock screens. Each scenario
 * is driven through the view models taken from the service provider: it navigates with the shell,
 * sets properties or runs commands, waits a fixed delay or calls SettleAsync/Pump, then logs the
 * resulting rows, status texts and flags and saves window snapshots into dir. Steps run in a fixed
 * order, and later steps depend on data earlier steps created. Any exception is logged and ends
 * only the current scenario, so a failing step skips everything after it.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;
using CalleLix.Hardware.Printing;
using CalleLix.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalleLix.Desktop;

internal static partial class Shots
{
    /// <summary>
    /// Each search waits 400 ms before reading vm.Rows. Both scenarios end by navigating back to
    /// "sale", so the app is left on the sale screen.
    /// </summary>
    private static async Task SalesHistoryScenarioAsync(IServiceProvider sp, MainWindow win, string dir, ShellViewModel shell)
    {
        try
        {
            var vm = sp.GetRequiredService<SalesViewModel>();
            await shell.GoAsync("sales");
            await Task.Delay(400);
            await Pump();
            // Logs the initial state before any filter is set. The row count here is also captured
            // below as the baseline for the clear-filters check.
            Log.Information("QA geçmiş: bugün → {Summary}; {Count} satır; süzgeç etkin={Filters}",
                vm.Summary, vm.Rows.Count, vm.HasFilters);
            Log.Information("QA geçmiş: satırlar → {Rows}", Rows());

            // The searches run one after another through the same SearchText. Each one replaces
            // the previous text rather than combining with it, so every log shows one criterion at
            // a time.
            await Search("ÇİKOLATA");
            Log.Information("QA geçmiş: arama “ÇİKOLATA” (ürün, büyük harf) → {Rows}", Rows());
            await Search("8690000000097");
            Log.Information("QA geçmiş: arama barkod 8690000000097 → {Rows}", Rows());
            await Search("ali");
            Log.Information("QA geçmiş: arama “ali” (müşteri) → {Rows}; müşteri sütunu {Cust}",
                Rows(), string.Join(", ", vm.Rows.Select(r => r.Customer)));
            await Search("lgt002");
            Log.Information("QA geçmiş: arama “lgt002” (seri no) → {Rows}", Rows());
            await Search("deniz");
            Log.Information("QA geçmiş: arama “deniz” (personel) → {Rows}", Rows());
            await Search("3");
            Log.Information("QA geçmiş: arama “3” (fiş no) → {Rows}", Rows());

            // Takes the first row left by the last search. FirstOrDefault gives null when that
            // search matched nothing, and the detail log then shows whatever the view model holds
            // for no selection.
            vm.Selected = vm.Rows.FirstOrDefault();
            await Task.Delay(400); await Pump();
            Log.Information("QA geçmiş: ayrıntı → {Title} · {Date} · {State}; {Meta}; satırlar: {Lines}; toplamlar: {Totals}",
                vm.DTitle, vm.DDate, vm.DState, string.Join(", ", vm.DMeta.Select(m => m.Label + ": " + m.Value)),
                string.Join(" | ", vm.DLines.Select(l => $"{l.Qty} {l.Name} {l.Total}{(l.HasNote ? " (" + l.Note + ")" : "")}")),
                string.Join(" | ", vm.DTotals.Select(t => t.Label + " " + t.Value)));
            Snap(win, Path.Combine(dir, "41-gecmis-arama-ayrinti.png"));

            // A text expected to match nothing, used to capture the empty-state title and hint
            // before filters are cleared.
            await Search("böyle bir satış yok");
            Log.Information("QA geçmiş: sonuçsuz arama → boş={Empty}: “{Title}” — {Hint}",
                vm.IsEmpty, vm.EmptyTitle, vm.EmptyHint);
            Snap(win, Path.Combine(dir, "42-gecmis-sonuc-yok.png"));
            vm.ClearFiltersCommand.Execute(null);
            await Task.Delay(400); await Pump();

            // Baseline count with no filters, compared after ClearFiltersCommand to confirm that
            // clearing restores the full list.
            int all = vm.Rows.Count;
            vm.StatusFilter = SaleStatusFilter.Refunded;
            await Task.Delay(400);
            Log.Information("QA geçmiş: durum “İadesi olan” → {Rows}; {Summary}", Rows(), vm.Summary);
            // Each filter is reset before the next one is set, so the payment and staff results
            // are not narrowed by the earlier status filter.
            vm.StatusFilter = SaleStatusFilter.All;
            vm.PaymentFilter = PaymentFilter.Account;
            await Task.Delay(400);
            Log.Information("QA geçmiş: ödeme “Veresiye” → {Rows}", Rows());
            vm.PaymentFilter = PaymentFilter.All;
            // First throws if no staff option has this label. The catch then ends the scenario and
            // the remaining steps are not run.
            vm.UserId = vm.StaffOptions.First(o => o.Label == "Deniz Örnek").Value;
            await Task.Delay(400);
            Log.Information("QA geçmiş: personel “Deniz Örnek” → {Rows}; başkası var mı={Other}",
                Rows(), vm.Rows.Any(r => r.Cashier != "Deniz Örnek"));
            vm.ClearFiltersCommand.Execute(null);
            await Task.Delay(400);
            Log.Information("QA geçmiş: süzgeçleri temizle → {Count} satır (ilk durumla aynı={Same}); süzgeç etkin={Filters}; kasa süzgeci görünür={Term}",
                vm.Rows.Count, vm.Rows.Count == all, vm.HasFilters, vm.ShowTerminalFilter);

            // The sort key is passed as "Property:direction". Totals are logged with the current
            // culture's N2 format, unlike Rows(), which uses the invariant culture.
            vm.SortCommand.Execute("Total:desc"); await Task.Delay(400);
            Log.Information("QA geçmiş: tutara göre büyükten küçüğe → {Totals}",
                string.Join(", ", vm.Rows.Select(r => r.Total.ToString("N2"))));
            // Restores newest-first order before the period checks and the snapshot.
            vm.SortCommand.Execute("At:desc"); await Task.Delay(400);

            vm.Periods.First(p => p.Key == "yesterday").IsSelected = true;
            await Task.Delay(500); await Pump();
            Log.Information("QA geçmiş: dönem “Dün” → {Count} satır; boş durum: “{Title}”", vm.Rows.Count, vm.EmptyTitle);
            // Reselects today after checking yesterday, so the final snapshot shows the same
            // period as the start.
            vm.Periods.First(p => p.Key == "today").IsSelected = true;
            await Task.Delay(500); await Pump();
            Snap(win, Path.Combine(dir, "05-gecmis.png"));

            await shell.GoAsync("sale");
            await Pump();

            // Local functions are declared after their first use, which C# allows. Rows formats
            // each receipt number and total with the invariant culture, so the log text does not
            // change with the machine locale.
            string Rows() => string.Join(" / ", vm.Rows.Select(r => $"{r.ReceiptSeq} {r.Total.ToString("N2", CultureInfo.InvariantCulture)}"));
            async Task Search(string text) { vm.SearchText = text; await Task.Delay(400); }
        }
        catch (Exception ex) { Log.Error(ex, "QA satış geçmişi senaryosu başarısız"); }
    }

    /// <summary>
    /// Order matters: the product created here is the one the stock section picks, adjusts and
    /// filters.
    /// </summary>
    private static async Task CatalogScenarioAsync(IServiceProvider sp, MainWindow win, string dir, ShellViewModel shell)
    {
        try
        {
            // The cast throws InvalidCastException unless the registered IDialogs is
            // ScriptedDialogs. Its Confirms and Prompts queues supply the answers that the view
            // models' dialogs receive.
            var dlg = (ScriptedDialogs)sp.GetRequiredService<IDialogs>();
            var vm = sp.GetRequiredService<ProductsViewModel>();
            var stockVm = sp.GetRequiredService<StockViewModel>();

            // ----------------- Ürün arama / filtre / sıralama -------------------
            await shell.GoAsync("products");
            await SettleAsync();
            Log.Information("QA ürün: liste → {Summary}; ilk 5: {Names}", vm.Summary,
                string.Join(", ", vm.Rows.Take(5).Select(r => r.Name)));

            vm.Search = "ÇAY";
            await SettleAsync();
            Log.Information("QA ürün: arama “ÇAY” → {Names}", Names());

            vm.Search = "8690000000011";
            await SettleAsync();
            Log.Information("QA ürün: arama barkod → {Names}", Names());

            vm.Search = "";
            vm.CategoryFilter = vm.CategoryOptions.First(o => o.Label == "Manav").Value;
            await SettleAsync();
            Log.Information("QA ürün: kategori “Manav” → {Names}", Names());
            vm.CategoryFilter = Guid.Empty;

            vm.StockFilter = ProductStockFilter.Out;
            await SettleAsync();
            Log.Information("QA ürün: stok “Tükenen” → {Names}; boş durum: {Empty} “{Title}”",
                Names(), vm.IsEmpty, vm.EmptyTitle);
            vm.ClearFiltersCommand.Execute(null);
            await SettleAsync();

            vm.SortCommand.Execute("SalePrice:desc"); await SettleAsync();
            Log.Information("QA ürün: fiyata göre büyükten küçüğe → {Rows}",
                string.Join(", ", vm.Rows.Take(4).Select(r => $"{r.Name} {r.SalePrice:N2}")));
            vm.SortCommand.Execute("Name:asc"); await SettleAsync();

            // ------------------- Seçim → düzenleme → kaydetme -------------------
            vm.Selected = vm.Rows.First(r => r.Name == "Ekmek");
            await SettleAsync();
            Log.Information("QA ürün: seçim → kart “{Title}”: {Name}, fiyat {Price}, stok {Stock}; değişiklik var={Dirty}",
                vm.FormTitle, vm.Name, vm.SalePrice, vm.Stock, vm.IsDirty);

            // SalePrice is a string and uses a comma decimal. Changing it marks the form dirty
            // before another row is selected.
            vm.SalePrice = "13,50";
            // The false answer is queued before the selection change. The logged outcome shows
            // whether the card still holds the unsaved edit.
            dlg.Confirms.Enqueue(false); // “kaydedilmemiş değişiklik” → Hayır, seçim iptal
            vm.Selected = vm.Rows.First(r => r.Name == "Simit");
            await SettleAsync();
            Log.Information("QA ürün: değişiklik varken başka ürüne geçiş, onay reddedildi → kart hâlâ {Name} (fiyat {Price}), seçili satır {Sel}, değişiklik var={Dirty}; uyarı: {Text}",
                vm.Name, vm.SalePrice, vm.Selected?.Name, vm.IsDirty, dlg.Shown.LastOrDefault());

            // Saves the pending price edit still on the card. The list row for that product is
            // then read to confirm the new price reached the list.
            await vm.SaveCommand.ExecuteAsync(null);
            await SettleAsync();
            Log.Information("QA ürün: kaydet → “{Status}” (hata={Err}); listede Ekmek {Price}; değişiklik var={Dirty}",
                vm.Status, vm.StatusError, vm.Rows.First(r => r.Name == "Ekmek").SalePrice.ToString("N2"), vm.IsDirty);

            // ----------------------- Validasyon & checkbox-kategori -------------
            vm.NewCommand.Execute(null);
            await vm.SaveCommand.ExecuteAsync(null);
            Log.Information("QA ürün: adsız kaydet → “{Status}” (hata={Err})", vm.Status, vm.StatusError);

            // Stock 40 is below the critical level of 50, so this product is the one the low-stock
            // filter and the stock screen's suggestions are expected to list later.
            vm.Name = "Ayran 1L"; vm.Barcode = "8690000000288"; vm.SalePrice = "32,50";
            vm.PurchasePrice = "24"; vm.Stock = "40"; vm.CriticalStock = "50";
            // The queued text answers the prompt raised by AddCategoryCommand. The log then checks
            // that the new category became the form's CategoryId.
            dlg.Prompts.Enqueue("Süt Ürünleri");
            await vm.AddCategoryCommand.ExecuteAsync(null);
            Log.Information("QA ürün: satır içi kategori → “{Status}”; seçili kategori {Cat}",
                vm.Status, vm.Categories.FirstOrDefault(c => c.Id == vm.CategoryId)?.Name);

            await vm.SaveCommand.ExecuteAsync(null);
            await SettleAsync();
            Log.Information("QA ürün: yeni ürün → “{Status}” (hata={Err}); {Summary}; seçili {Sel}",
                vm.Status, vm.StatusError, vm.Summary, vm.Selected?.Name);

            // Reuses the barcode searched for earlier, which belongs to a different product, to
            // capture the duplicate-barcode error.
            vm.Barcode = "8690000000011"; // başka bir ürünün barkodu → engellenmeli
            await vm.SaveCommand.ExecuteAsync(null);
            Log.Information("QA ürün: başka ürünün barkoduyla kaydet → “{Status}” (hata={Err})", vm.Status, vm.StatusError);

            // Restores the product's own barcode. Saving again with a barcode the same product
            // already holds is expected to pass.
            vm.Barcode = "8690000000288";
            await vm.SaveCommand.ExecuteAsync(null); // aynı barkodla şu anki ürüne yeniden kaydet → geçmeli
            await SettleAsync();

            // ------------------- Stok filtresi · pasife al / tekrar aç -----------
            vm.StockFilter = ProductStockFilter.Low; await SettleAsync();
            Log.Information("QA ürün: stok “Kritik stokta” → {Names}", Names());
            await Pump();
            Snap(win, Path.Combine(dir, "43-urunler-suzgec.png"));
            vm.ClearFiltersCommand.Execute(null); await SettleAsync();

            vm.Selected = vm.Rows.First(r => r.Name == "Ayran 1L"); await SettleAsync();
            // Yes is queued for the deactivation confirm, after which the product is expected to
            // drop out of the active list.
            dlg.Confirms.Enqueue(true); // “Pasife alınsın mı?” → Evet
            await vm.ToggleActiveCommand.ExecuteAsync(null);
            await SettleAsync();
            Log.Information("QA ürün: pasife al → “{Status}”; aktif listede var mı={In}",
                vm.Status, vm.Rows.Any(r => r.Name == "Ayran 1L"));

            vm.StateFilter = ProductStateFilter.Passive; await SettleAsync();
            Log.Information("QA ürün: durum “Pasif ürünler” → {Names}", Names());
            // Takes the first passive row. No confirm answer is queued before this second toggle.
            vm.Selected = vm.Rows.First();
            await SettleAsync();
            await vm.ToggleActiveCommand.ExecuteAsync(null);
            await SettleAsync();
            vm.ClearFiltersCommand.Execute(null); await SettleAsync();
            Log.Information("QA ürün: yeniden aktifleştir → “{Status}”; aktif listede var mı={In}",
                vm.Status, vm.Rows.Any(r => r.Name == "Ayran 1L"));

            vm.Selected = vm.Rows.First(r => r.Name == "Ayran 1L"); await SettleAsync();
            Snap(win, Path.Combine(dir, "03-urunler.png"));

            // ------------------------------ Stok hareketleri -------------------
            await shell.GoAsync("stock"); await SettleAsync();
            Log.Information("QA stok: açılış → önerilen (kritik stokta) {Matches}; {Summary}",
                string.Join(", ", stockVm.Matches.Select(m => $"{m.Name} {m.Stock:0.###}")), stockVm.Summary);

            stockVm.ProductSearch = "ayran"; await SettleAsync();
            Log.Information("QA stok: ürün ara “ayran” → {Matches}", string.Join(", ", stockVm.Matches.Select(m => m.Name)));

            // Applies before any product is picked, to capture the error status for a missing
            // product.
            await stockVm.ApplyCommand.ExecuteAsync(null);
            Log.Information("QA stok: ürün seçmeden kaydet → “{Status}” (hata={Err})", stockVm.Status, stockVm.StatusError);

            // Picks the first match of the "ayran" search, which is expected to be the product
            // created above.
            stockVm.PickCommand.Execute(stockVm.Matches.First());
            await SettleAsync();
            Log.Information("QA stok: seçili → {Name} ({Sub}); mevcut stok {Stock}, {Crit}, kritik={Low}",
                stockVm.SelectedName, stockVm.SelectedSub, stockVm.CurrentStock, stockVm.CriticalText, stockVm.SelectedLow);

            stockVm.Quantity = "abc";
            await stockVm.ApplyCommand.ExecuteAsync(null);
            Log.Information("QA stok: geçersiz miktar → “{Status}” (hata={Err})", stockVm.Status, stockVm.StatusError);

            // If the saved stock of 40 holds, 24 in gives 64, above the critical 50, so the low
            // flag is expected to turn off. The waste of 3 below would then leave 61.
            stockVm.Type = StockMovementType.PurchaseIn; stockVm.Quantity = "24"; stockVm.Reason = "Tedarikçi irsaliyesi 7788";
            await stockVm.ApplyCommand.ExecuteAsync(null);
            await SettleAsync();
            Log.Information("QA stok: giriş 24 → “{Status}”; mevcut stok {Stock}, kritik={Low}",
                stockVm.Status, stockVm.CurrentStock, stockVm.SelectedLow);

            stockVm.Type = StockMovementType.Waste; stockVm.Quantity = "3"; stockVm.Reason = "Fire: son kullanma";
            await stockVm.ApplyCommand.ExecuteAsync(null);
            await SettleAsync();
            Log.Information("QA stok: çıkış 3 → “{Status}”; {Summary}", stockVm.Status, stockVm.Summary);

            // The view is limited to the picked product's movements for the log and snapshot, then
            // reset so later filters see every movement.
            stockVm.OnlySelected = true; await SettleAsync();
            Log.Information("QA stok: “Yalnızca seçili ürün” → {Rows}; {Summary}",
                string.Join(" / ", stockVm.Rows.Select(r => $"{r.Product} {r.TypeText} {r.QtyText} [{r.Reason}] {r.User}")), stockVm.Summary);
            Snap(win, Path.Combine(dir, "44-stok-secili-urun.png"));
            stockVm.OnlySelected = false;

            // The uppercase term is checked against the lowercase word in the reason entered
            // above.
            stockVm.Search = "İRSALİYE"; await SettleAsync();
            Log.Information("QA stok: arama “İRSALİYE” (açıklama) → {Rows}",
                string.Join(" / ", stockVm.Rows.Select(r => $"{r.Product} {r.QtyText} [{r.Reason}]")));
            stockVm.Search = "";
            // The log labels filter value 4 as sales and checks that every listed movement is
            // outgoing.
            stockVm.TypeFilter = 4; await SettleAsync();
            Log.Information("QA stok: tür “Satış” → {Count} hareket; tümü çıkış mı={AllOut}; {Summary}",
                stockVm.Rows.Count, stockVm.Rows.All(r => r.IsOut), stockVm.Summary);
            // TypeFilter goes back to 0 while an unmatched search text is set, so the empty-state
            // title is captured.
            stockVm.TypeFilter = 0; stockVm.Search = "böyle bir hareket yok"; await SettleAsync();
            Log.Information("QA stok: sonuçsuz arama → boş={Empty}: “{Title}”", stockVm.IsEmpty, stockVm.EmptyTitle);
            stockVm.ClearFiltersCommand.Execute(null); await SettleAsync();
            Snap(win, Path.Combine(dir, "04-stok.png"));
            await shell.GoAsync("sale"); await Pump();

            // Product names from the current list, joined for the filter logs.
            string Names() => string.Join(", ", vm.Rows.Select(r => r.Name));
        }
        catch (Exception ex) { Log.Error(ex, "QA ürün/stok senaryosu başarısız"); }
    }
}
