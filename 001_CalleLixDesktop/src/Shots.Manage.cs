/*
 * Drives the desktop app's management area as a scripted QA run, logging what each screen shows
 * and saving numbered screenshots. It works through the overview, categories, campaigns,
 * terminals, the audit log, and backup and restore. Along the way it moves between the manage and
 * sale pages, so a category edit or a campaign can be checked on the sale screen. Dialog answers
 * are queued on the scripted dialogs object before the command that asks for them, and one backup
 * taken mid-run is the restore target later. The run ends by checking what a cashier is denied,
 * then logging back in as manager.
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
    /// <summary>Yönetim alanı ekranlarının ekran görüntüleri.</summary>
    private static async Task ManageScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell, LoginViewModel login, QuickSaleViewModel sale)
    {
        // Any exception from any step, including the First lookups below that find no match, is
        // caught at the end, logged and swallowed, so the rest of the scenario is skipped and the
        // caller keeps running.
        try
        {
            // The cast throws if the registered IDialogs is another type; it is needed because
            // Prompts, Confirms, Pays and Shown exist only on ScriptedDialogs.
            var dlg = (ScriptedDialogs)sp.GetRequiredService<IDialogs>();
            var manage = sp.GetRequiredService<ManageViewModel>();
            var day = sp.GetRequiredService<IDayEndService>();
            var salesSvc = sp.GetRequiredService<ISalesService>();
            // Navigation is followed by a short wait and Pump so that the view models have loaded
            // before their values are read.
            await shell.GoAsync("manage");
            await Task.Delay(500);
            await Pump();

            var ov = manage.Overview;
            // A report for today alone, with the same day as start and end, gives figures to
            // compare against the overview cards.
            var todayDay = await day.TodayAsync();
            var dayReport = await day.BuildAsync(new DayQuery(todayDay, todayDay), shell.Session);
            Log.Information("QA yönetim: bölümler → {Sections}; açık bölüm {Selected}",
                string.Join(", ", manage.Sections.Select(s => s.Name)), manage.Selected?.Name);
            Log.Information("QA yönetim: genel bakış {Day} → net satış {Net} ({Sub}); {Compare}; nakit {Cash} · kart {Card} · veresiye {Acc}; kasadaki nakit {Exp} ({ExpSub}); brüt kâr {Profit} ({ProfitSub}); cari alacak {Debt} ({DebtSub})",
                ov.DayText, ov.NetSales, ov.SalesSub, ov.CompareText, ov.Cash, ov.Card, ov.Account, ov.ExpectedCash, ov.CashSub, ov.Profit, ov.ProfitSub, ov.Debt, ov.DebtSub);
            // Each report amount goes through Fmt.M and is compared as a string with the
            // overview's displayed text, so the logged flags are true only when both sides render
            // identically.
            Log.Information("QA yönetim: gün sonu raporuyla karşılaştırma → net {Net} (aynı={S1}), nakit {Cash} (aynı={S2}), kart {Card} (aynı={S3}), veresiye {Acc} (aynı={S4}), kâr {Profit} (aynı={S5})",
                Fmt.M(dayReport.NetSales), Fmt.M(dayReport.NetSales) == ov.NetSales,
                Fmt.M(dayReport.CashSales), Fmt.M(dayReport.CashSales) == ov.Cash,
                Fmt.M(dayReport.CardSales), Fmt.M(dayReport.CardSales) == ov.Card,
                Fmt.M(dayReport.AccountSales), Fmt.M(dayReport.AccountSales) == ov.Account,
                Fmt.M(dayReport.Profit), Fmt.M(dayReport.Profit) == ov.Profit);
            Log.Information("QA yönetim: son 7 gün → {Week}; {Total}",
                string.Join(" | ", ov.Week.Select(w => w.Day + ": " + w.Value + (w.IsToday ? " (bugün)" : ""))), ov.WeekTotal);
            // An empty alert list is logged as "(yok)" rather than an empty string, so an empty
            // list is easy to tell apart from a missing value.
            Log.Information("QA yönetim: uyarılar → {Alerts}",
                ov.Alerts.Count == 0 ? "(yok)" : string.Join(" | ", ov.Alerts.Select(b => (b.Critical ? "[KRİTİK] " : "") + b.Text)));
            // The same "(yok)" placeholder covers empty shift and low-stock lists, and "-" stands
            // in when there are no recent sales.
            Log.Information("QA yönetim: açık kasalar → {Shifts}; {StockTitle} → {Stock}; son satışlar {Sales} satır (ilk: {First})",
                ov.OpenShifts.Count == 0 ? "(yok)" : string.Join(" / ", ov.OpenShifts.Select(s => $"{s.Cashier} {s.Expected} ({s.Sales})")),
                ov.StockTitle, ov.LowStock.Count == 0 ? "(yok)" : string.Join(" / ", ov.LowStock.Select(s => $"{s.Product} {s.Stock} ({s.Critical})")),
                ov.RecentSales.Count, ov.RecentSales.FirstOrDefault() is { } r ? $"{r.No} {r.Time} {r.Cashier} {r.Payment} {r.Total}" : "-");
            Snap(win, Path.Combine(dir, "34-yonetim-genel-bakis.png"));

            // «Kasa ›» bağlantısı.
            ov.GoCommand.Execute("cash");
            await Task.Delay(400);
            await Pump();
            // The page is logged after the "cash" link runs, to show where it navigated; the next
            // call returns to manage.
            Log.Information("QA yönetim: “Kasa ›” bağlantısı → açık sayfa {Page}", shell.Page);
            await shell.GoAsync("manage");
            await Pump();

            // Kategoriler.
            await openSection("categories");
            var cats = manage.Categories;
            Log.Information("QA yönetim: kategoriler → {Rows}",
                string.Join(" / ", cats.Items.Select(x => $"{x.Name} ({x.ProductCount})")));
            // The first add uses a new name; the second, below, repeats it in lower case, and its
            // Status and StatusError are logged to show how a case-only duplicate is handled.
            cats.NewName = "Dondurma"; await cats.AddCommand.ExecuteAsync(null);
            Log.Information("QA yönetim: kategori ekle → “{Status}” (hata={Err}); seçili {Sel}; {Count} kategori",
                cats.Status, cats.StatusError, cats.Selected?.Name, cats.Items.Count);
            cats.NewName = "dondurma"; await cats.AddCommand.ExecuteAsync(null);
            Log.Information("QA yönetim: aynı adla ikinci kez → “{Status}” (hata={Err})", cats.Status, cats.StatusError);
            // NewName is cleared so leftover text from the add test does not carry into later
            // steps.
            cats.NewName = "";
            cats.Selected = cats.Items.First(x => x.Name == "Dondurma");
            // The prompt answer must be queued before RenameCommand runs, because the command
            // takes it as the new name for the selected category.
            dlg.Prompts.Enqueue("Dondurulmuş Gıda"); await cats.RenameCommand.ExecuteAsync(null);
            Log.Information("QA yönetim: ad değiştir → “{Status}”", cats.Status);
            // Two "up" moves on the renamed category; the resulting order of all names is logged.
            await cats.MoveCommand.ExecuteAsync("up"); await cats.MoveCommand.ExecuteAsync("up");
            Log.Information("QA yönetim: iki kez yukarı → sıra: {Rows}", string.Join(", ", cats.Items.Select(x => x.Name)));
            await cats.ToggleCommand.ExecuteAsync(null);
            Log.Information("QA yönetim: boş kategori pasife al → “{Status}”; düğme “{Toggle}”", cats.Status, cats.ToggleText);
            cats.Selected = cats.Items.First(x => x.Name == "İçecek");
            // A false answer is queued so that the confirmation for deactivating a category that
            // has products is declined; IsActive and the last shown dialog text are then logged.
            dlg.Confirms.Enqueue(false);
            await cats.ToggleCommand.ExecuteAsync(null);
            Log.Information("QA yönetim: ürünlü kategori pasife alma onayı reddedildi → durum {Active}; uyarı: {Text}",
                cats.Selected?.IsActive, dlg.Shown.LastOrDefault()?.Replace("\n", " "));
            Snap(win, Path.Combine(dir, "35-yonetim-kategoriler.png"));

            // Satış ekranındaki kategori düğmeleri.
            await shell.GoAsync("sale");
            await Pump();
            // The sale screen's category chips are read after the edits, to show whether the
            // rename, move and deactivation reached the sale page.
            Log.Information("QA yönetim: satış ekranı kategori düğmeleri → {Chips}",
                string.Join(", ", sale.Chips.Select(x => x.Name)));
            await shell.GoAsync("manage");
            await Pump();

            // Kampanyalar.
            await openSection("campaigns");
            var camps = manage.Campaigns;
            camps.NewCommand.Execute(null);
            camps.Name = "Kola 3 al 2 öde";
            camps.Kind = CampaignKind.BuyXPayY;
            // First throws if no product has this label; Value is what ProductId takes.
            camps.ProductId = camps.Products.First(x => x.Label == "Kola 2.5L").Value;
            camps.BuyQty = "3"; camps.PayQty = "2";
            await camps.SaveCommand.ExecuteAsync(null);
            Log.Information("QA kampanya: kaydet → “{Status}” (hata={Err}); liste: {Rows}", camps.Status, camps.StatusError,
                string.Join(" / ", camps.Items.Select(x => $"{x.Name} · {x.Rule} · {x.Target} · {x.State}")));
            camps.NewCommand.Execute(null);
            // A second campaign with a 150 percent discount on the first category tests an
            // out-of-range value; only its Status and error flag are logged.
            camps.Name = "Hatalı"; camps.Kind = CampaignKind.PercentOff; camps.ForCategory = true;
            camps.CategoryId = camps.Categories.First().Value; camps.Value = "150";
            await camps.SaveCommand.ExecuteAsync(null);
            Log.Information("QA kampanya: %150 → “{Status}” (hata={Err})", camps.Status, camps.StatusError);
            Snap(win, Path.Combine(dir, "35b-yonetim-kampanyalar.png"));
            // Kampanyayı görmek için 3 adet Kola tarat: ilk 2 tam fiyat, 3. bedava olur.
            await shell.GoAsync("sale");
            await Pump();
            // The search text combines a count and a barcode with "*", so one submit adds three of
            // the same product.
            sale.SearchText = "3*8690000000080"; await sale.SubmitCommand.ExecuteAsync(null);
            await Pump();
            Log.Information("QA kampanya: sepet 3 × Kola → ara toplam {Sub}, toplam {Total}, satır: {Line}",
                sale.SubtotalText, sale.TotalText, sale.Items.FirstOrDefault()?.DiscountText);
            Snap(win, Path.Combine(dir, "35c-satis-kampanya.png"));
            // The cart is paid in cash with sale.Total passed for both payment amounts; the result
            // may be null, hence the null-conditional reads below.
            var campaignSale = await sale.CompleteSaleAsync(new[] { new CheckoutPayment(PaymentMethod.Cash, sale.Total, sale.Total) });
            await Pump();
            Log.Information("QA kampanya: satış → #{Seq} tutar {Total}; “{Msg}”", campaignSale?.ReceiptSeq, campaignSale?.Total, sale.Message);
            await shell.GoAsync("manage"); await Pump();
            await openSection("campaigns");
            camps.Selected = camps.Items.First(x => x.Name == "Kola 3 al 2 öde");
            // Usage is read after the sale, so it reflects the campaign sale just completed.
            Log.Information("QA kampanya: kullanım → {Usage}", camps.Selected.Usage);
            await camps.ToggleCommand.ExecuteAsync(null);
            Log.Information("QA kampanya: durdur → “{Status}”", camps.Status);
            await shell.GoAsync("sale");
            await Pump();
            // The same three items are scanned again after the campaign is stopped, so the total
            // can be compared with the discounted one.
            sale.SearchText = "3*8690000000080"; await sale.SubmitCommand.ExecuteAsync(null);
            await Pump();
            Log.Information("QA kampanya: durdurulduktan sonra sepet → toplam {Total} (kampanyasız 164,70 beklenir)", sale.TotalText);
            // The cart is emptied without paying, so this check adds no sale to the counts used in
            // the restore test.
            sale.Items.Clear();
            await shell.GoAsync("manage"); await Pump();

            // Kasalar.
            await openSection("terminals");
            var terms = manage.Terminals;
            Log.Information("QA yönetim: kasalar → {Rows}",
                string.Join(" / ", terms.Items.Select(x => $"{x.Name} · {x.Machine} · {x.State} · {x.OpenShift}")));
            // "Ön Kasa" is queued as the answer to the rename prompt; the sidebar's TerminalName
            // is logged to show whether the shell picked up the new name.
            dlg.Prompts.Enqueue("Ön Kasa");
            await terms.RenameCommand.ExecuteAsync(null);
            Log.Information("QA yönetim: kasa adı → “{Status}”; kenar çubuğu “{Name}”", terms.Status, shell.TerminalName);
            // Deactivating the terminal that is in use is attempted and its status and error are
            // logged.
            await terms.ToggleCommand.ExecuteAsync(null);
            Log.Information("QA yönetim: kullanılan kasayı pasife alma → “{Status}” (hata={Err})", terms.Status, terms.StatusError);
            Snap(win, Path.Combine(dir, "36-yonetim-kasalar.png"));
            // The name is changed back to "Kasa 1", so the later overview log shows the restored
            // name.
            dlg.Prompts.Enqueue("Kasa 1");
            await terms.RenameCommand.ExecuteAsync(null);

            // İşlem kayıtları.
            await openSection("audit");
            var audit = manage.Audit;
            Log.Information("QA yönetim: işlem kayıtları (son 7 gün) → {Count}; ilk: {First}",
                audit.CountText, audit.Rows.FirstOrDefault() is { } ar ? $"{ar.At:HH:mm:ss} {ar.User} · {ar.Action} · {ar.Detail}" : "-");
            // The search term is upper-case Turkish with a dotted İ; the matching rows are logged.
            audit.Text = "KATEGORİ"; await audit.RunCommand.ExecuteAsync(null);
            Log.Information("QA yönetim: arama “KATEGORİ” → {Count}: {Rows}", audit.CountText,
                string.Join(" / ", audit.Rows.Select(x => x.Action + ": " + x.Detail)));
            audit.Text = "";
            // No run command follows the staff filter; the only thing between setting it and
            // reading the rows is the 400 ms wait.
            audit.UserId = audit.StaffOptions.First(x => x.Label == "Ali Demir").Value;
            await Task.Delay(400);
            Log.Information("QA yönetim: personel süzgeci Ali Demir → {Count}; başka personelin kaydı var mı={Other}",
                audit.CountText, audit.Rows.Any(x => x.User != "Ali Demir"));
            // Guid.Empty clears the staff filter before the screenshot.
            audit.UserId = Guid.Empty; await Task.Delay(400);
            await Pump();
            Snap(win, Path.Combine(dir, "37-yonetim-islem-kayitlari.png"));
            foreach (var ext in new[] { "xlsx", "pdf" })
            {
                var path = Path.Combine(dir, "islem-kayitlari." + ext);
                // Any old file is deleted first, so the logged size comes from this export; a
                // missing file is logged as 0 bytes.
                if (File.Exists(path)) File.Delete(path);
                // The queued prompt answer is the save path that the export command takes.
                dlg.Prompts.Enqueue(path);
                await audit.ExportCommand.ExecuteAsync(ext);
                Log.Information("QA yönetim: işlem kayıtları {Ext} → {Size} bayt (hata={Err})", ext,
                    File.Exists(path) ? new FileInfo(path).Length : 0, audit.StatusError);
            }
            await openSection("backup");
            var bk = manage.Backup;
            Log.Information("QA yönetim: yedekleme → {Last}; klasör {Folder}", bk.LastText, bk.Folder);
            // This backup, taken before the extra sale below, is the one the restore goes back to.
            await bk.BackupNowCommand.ExecuteAsync(null);
            Log.Information("QA yönetim: şimdi yedek al → “{Status}” (hata={Err}); listede {Count} yedek",
                bk.Status, bk.StatusError, bk.Items.Count);
            await bk.VerifyCommand.ExecuteAsync(null);
            Log.Information("QA yönetim: doğrula → “{Status}”", bk.Status);
            bk.AutoHours = 12; await Task.Delay(300);
            // The saved AutoBackupHours is read straight from the settings service, to check that
            // setting the property alone persisted the 12-hour value.
            Log.Information("QA yönetim: otomatik yedek sıklığı 12 saat → “{Status}”; kayıtlı ayar {Hours}", bk.Status,
                (await sp.GetRequiredService<ISettingsService>().GetAsync()).AutoBackupHours);
            await Pump();
            Snap(win, Path.Combine(dir, "38-yonetim-yedekleme.png"));
            // Geri yükleme.
            var sales0 = await salesCount();
            await shell.GoAsync("sale");
            await Pump();
            // Scanning one item leaves an open cart, so the first restore attempt runs while a
            // sale is in progress.
            sale.SearchText = "8690000000134"; await sale.SubmitCommand.ExecuteAsync(null);
            await shell.GoAsync("manage");
            await openSection("backup");
            // The first item in the backup list is the restore target each time.
            bk.Selected = bk.Items.First();
            await bk.RestoreCommand.ExecuteAsync(null);
            Log.Information("QA yönetim: açık sepet varken geri yükleme → “{Status}” (hata={Err})", bk.Status, bk.StatusError);
            await shell.GoAsync("sale");
            await Pump();
            // The queued payment lets PayCommand finish without a real dialog, which closes the
            // open cart and adds one sale.
            dlg.Pays.Enqueue(new[] { new CheckoutPayment(PaymentMethod.Cash, sale.Total, sale.Total) });
            await sale.PayCommand.ExecuteAsync("Cash");
            await Pump();
            var sales1 = await salesCount();
            await shell.GoAsync("manage");
            await openSection("backup");
            bk.Selected = bk.Items.First();
            // The first confirmation is declined; the count before and after must both equal
            // sales1.
            dlg.Confirms.Enqueue(false);
            await bk.RestoreCommand.ExecuteAsync(null);
            var sales2 = await salesCount();
            Log.Information("QA yönetim: geri yükleme onayı reddedildi → satış sayısı {Count} (değişmedi={Same}); onay metni: {Text}",
                sales2, await salesCount() == sales1, dlg.Shown.LastOrDefault()?.Replace("\n", " "));
            // The second confirmation is accepted, and a longer wait follows before the counts and
            // session are read.
            dlg.Confirms.Enqueue(true);
            await bk.RestoreCommand.ExecuteAsync(null);
            await Task.Delay(600); await Pump();
            Log.Information("QA yönetim: geri yükleme → yedekten önce {Before} satış, yedekten sonra {After}, geri yüklemeden sonra {Now} (yedekteki sayıya döndü={Ok}); oturum {Session}; giriş notu: “{Notice}”",
                sales0, sales1, await salesCount(), await salesCount() == sales0, shell.Session?.DisplayName ?? "yok", login.Notice);
            Snap(win, Path.Combine(dir, "39-geri-yukleme-sonrasi-giris.png"));
            // The cashier tile with username "ali" is chosen and the PIN is entered one digit at a
            // time through DigitCommand.
            login.SelectCommand.Execute(login.Tiles.First(x => x.Tile.Username == "ali"));
            foreach (var ch in "4821") login.DigitCommand.Execute(ch.ToString());
            await login.LoginCommand.ExecuteAsync(null);
            await Task.Delay(600); await Pump();
            await shell.GoAsync("manage"); await Pump();
            // Kasiyer artık yedek alamaz.
            string denied;
            // The services are called directly as the cashier; a PosException's message is
            // recorded as the denial, a success is logged as an error text, and any other
            // exception ends the scenario through the outer catch.
            try { await sp.GetRequiredService<IOverviewService>().BuildAsync(shell.Session); denied = "HATA: açıldı"; }
            catch (PosException ex) { denied = ex.Message; }
            string deniedBackup;
            try { await sp.GetRequiredService<IBackupService>().CreateAsync("Elle", shell.Session); deniedBackup = "HATA: yedek alındı"; }
            catch (PosException ex) { deniedBackup = ex.Message; }
            Log.Information("QA yönetim: kasiyer {User} → menüde Yönetim={Nav}, yönetim başlığı={Group}, açık sayfa {Page}; genel bakış servisi: “{Denied}”; yedek servisi: “{DeniedBackup}”",
                shell.Session?.DisplayName, shell.NavManage, shell.NavManageGroup, shell.Page, denied, deniedBackup);
            Snap(win, Path.Combine(dir, "40-kasiyer-menusu.png"));
            await shell.LogoutCommand.ExecuteAsync(null);
            await Pump();
            // The manager logs back in, with a password set on the property instead of PIN digits.
            login.SelectCommand.Execute(login.Tiles.First(x => x.Tile.Username == "yonetici"));
            login.Password = "demo1234";
            await login.LoginCommand.ExecuteAsync(null);
            await Task.Delay(600); await Pump();
            await shell.GoAsync("manage");
            // Going to the overview again shows the figures and alerts after the restore.
            await openSection("overview");
            Log.Information("QA yönetim: geri yükleme sonrası genel bakış → net satış {Net}; uyarılar: {Alerts}; kasa “{Terminal}”",
                manage.Overview.NetSales, string.Join(" | ", manage.Overview.Alerts.Select(x => x.Text)), shell.TerminalName);
            // The scenario leaves the app on the sale page.
            await shell.GoAsync("sale");
            await Pump();

            // Selects a section by Key; First throws if no section has that key, and the wait and
            // Pump let the section load.
            async Task openSection(string section)
            {
                manage.Selected = manage.Sections.First(x => x.Key == section);
                await Task.Delay(400);
                await Pump();
            }

            async Task<int> salesCount()
            {
                // Counts every sale from fifty years ago up to tomorrow in UTC, so every stored
                // sale is included; only the search result's Total is returned.
                return (await salesSvc.SearchAsync(new SalesQuery(DateTime.UtcNow.AddYears(-50), DateTime.UtcNow.AddDays(1)))).Total;
            }
        }
        catch (Exception ex)
        {
            // Failures are logged with the exception and not rethrown.
            Log.Error(ex, "QA yönetim senaryosu başarısız");
        }
    }
}
