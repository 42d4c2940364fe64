/*
 * QA scenarios that drive the running app through its shell, view models and services, check the
 * outcomes and save screenshots under the given folder. Each scenario takes the service provider,
 * the main window, the screenshot folder and the shell, and most of them start from a signed-in
 * session. Navigation goes through shell.GoAsync, and each step awaits Pump or SettleAsync before
 * it reads state or takes a snapshot. Every scenario catches its own exception and logs it, so the
 * caller can run the next one. Most of them end back on the "sale" page. Two scenarios keep pass
 * and fail counters in shared static fields, which they reset at the start and log as a summary at
 * the end.
 */
using System.Diagnostics;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Desktop.ViewModels;
using CalleLix.Domain;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalleLix.Desktop;

/// <summary>
/// Kabul, ön muhasebe, çok kasiyer ve QUADANO_QA_SHOTS ile seçilen kısa senaryolar. Hepsi oturum
/// açmış yöneticiyle başlar; her hata günlüğe yazılır, sonraki senaryolar yine çalışır.
/// </summary>
internal static partial class Shots
{
    /// <summary>Ana sayfaların anahtarları (ShellViewModel.GoAsync), menü sırasıyla.</summary>
    private static readonly string[] MainPages =
        ["sale", "sales", "cash", "products", "stock", "accounts", "trade", "finance", "serials", "service",
         "reports", "staff", "settings", "license", "manage"];

    /// <summary>
    /// Kabul denetimi: oturumdaki kullanıcının menüsünde görünen her sayfa açılır, görünmeyen
    /// açılmaz; yönetim alanının her bölümü açılır. Her adım GEÇTİ/KALDI olarak günlüğe yazılır.
    /// </summary>
    private static async Task KabulScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell)
    {
        // The counters are zeroed first, so the summary logged at the end covers only this run.
        _kbOk = 0; _kbFail = 0;
        try
        {
            // This scenario's screenshots go into their own kabul-061 subfolder, which is created
            // if it is missing.
            dir = Path.Combine(dir, "kabul-061");
            Directory.CreateDirectory(dir);
            // A fixed 1366×768 window gives every screenshot of this run the same size.
            win.Width = 1366; win.Height = 768;
            Kb(shell.Session is not null, "oturum açık", shell.Session?.DisplayName);

            // The menu flags are read before each visit, the same ones the shell checks in GoAsync.
            var shown = new Dictionary<string, bool>
            {
                ["products"] = shell.NavProducts, ["stock"] = shell.NavStock, ["accounts"] = shell.NavAccounts,
                ["trade"] = shell.NavTrade, ["finance"] = shell.NavFinance, ["serials"] = shell.NavSerials,
                ["service"] = shell.NavService, ["reports"] = shell.NavReports, ["staff"] = shell.NavStaff,
                ["settings"] = shell.NavSettings, ["manage"] = shell.NavManage,
            };
            foreach (var page in MainPages)
            {
                // Pages with no menu flag in the dictionary (sale, sales, cash, license) count as
                // allowed.
                var allowed = shown.GetValueOrDefault(page, true);
                // The shell goes to "sale" first, so a refused visit leaves the shell on "sale".
                // If the target page were already open, a refused page would still look open and
                // the check would wrongly fail.
                await shell.GoAsync("sale");
                await shell.GoAsync(page);
                await SettleAsync();
                // The expected outcome depends on the flag. An allowed page must become current,
                // and a hidden one must not. For example, if NavStaff is false, GoAsync("staff")
                // must leave Page on "sale".
                Kb(allowed ? shell.Page == page : shell.Page != page,
                    allowed ? $"sayfa “{page}” açıldı" : $"menüde olmayan “{page}” açılmadı", $"açık sayfa {shell.Page}");
                // Only pages that actually opened are captured.
                if (allowed) Snap(win, Path.Combine(dir, $"k-{page}.png"));
            }

            // The management sections are checked only when the manage menu is shown for this
            // user.
            if (shell.NavManage)
            {
                var manage = sp.GetRequiredService<ManageViewModel>();
                await shell.GoAsync("manage");
                await SettleAsync();
                // ToList iterates a copy, so a change to Sections during OpenAsync does not break
                // the loop.
                foreach (var section in manage.Sections.ToList())
                {
                    await manage.OpenAsync(section.Key);
                    await SettleAsync();
                    // The section counts as opened only if the selection now carries the same key.
                    Kb(manage.Selected?.Key == section.Key, $"yönetim bölümü “{section.Name}” açıldı");
                    Snap(win, Path.Combine(dir, $"k-manage-{section.Key}.png"));
                }
            }
            await shell.GoAsync("sale");
            await Pump();
            Log.Information("QA kabul061 ÖZET: {Ok} geçti, {Fail} kaldı", _kbOk, _kbFail);
        }
        catch (Exception ex) { Log.Error(ex, "QA kabul061 senaryosu başarısız"); }
    }

    /// <summary>
    /// Ön muhasebe: tedarikçiden alış faturası (stok girer, borç doğar), müşteriye satış faturası
    /// (stok düşer, alacak doğar), faturaya bağlı tahsilat ve kısmi ödeme; açık belgeler ve cari
    /// bakiyeler denetlenir, alış/satış, finans ve cari ekranları çekilir.
    /// </summary>
    private static async Task OnMuhasebeScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell)
    {
        // The counters are reset so the summary reflects only this run.
        _omOk = 0; _omFail = 0;
        try
        {
            // The scenario needs a signed-in user. With no session the null-forgiving access
            // throws, and the catch below logs the failure.
            var by = shell.Session!;
            var cat = sp.GetRequiredService<ICatalogService>();
            var accounts = sp.GetRequiredService<IAccountService>();
            var trade = sp.GetRequiredService<ITradeService>();
            var finance = sp.GetRequiredService<IFinanceService>();

            // Existing QA accounts are reused, so a repeated run checks differences only.
            async Task<Guid> account(string code, string name, AccountType type) =>
                (await accounts.ListAsync(code)).FirstOrDefault(a => a.Code == code)?.Id
                ?? await accounts.CreateAsync(new AccountInput(code, name, type, null, null, null, null, null,
                    false, 0m, 30, true, "QA ön muhasebe"), 0m, by);
            var supplier = await account("QA-TED", "QA Kırtasiye Toptan", AccountType.Supplier);
            var customer = await account("QA-MUS", "QA Okul Kantini", AccountType.Customer);
            // The sale line uses price 40 and the purchase line uses price 25, both against this
            // one product.
            var book = await EnsureProduct(cat, "Defter A4 80 Yaprak", "9501", 40m, 25m, 0m);

            // Alış faturası: 10 × 25 + %20 KDV, tamamı teslim alınır.
            var stock0 = (await cat.GetProductAsync(book.Id))!.Stock;
            // Balances and stock are read before each document, so every check compares a
            // before/after difference rather than absolute values that an earlier run may have
            // changed.
            var supBal0 = await accounts.BalanceAsync(supplier);
            // The time-based document number gives a repeated run a different supplier invoice
            // number.
            var purchase = await trade.SaveDraftAsync(null, new TradeDocInput(TradeDocKind.Purchase, supplier,
                DateTime.UtcNow, DateTime.UtcNow.AddDays(30), "QA-A-" + DateTime.Now.ToString("HHmmss"), null,
                "QA alış faturası", false, 0m, [new TradeLineInput(book.Id, 10m, 25m, 20m)]), by);
            // The approved result replaces the draft, so No, Status and Total below are the
            // approved document's.
            purchase = await trade.ApproveAsync(purchase.Id, deliverAll: true, null, by);
            var stock1 = (await cat.GetProductAsync(book.Id))!.Stock;
            var supBal1 = await accounts.BalanceAsync(supplier);
            // Either Completed or Approved counts as a pass after approval with full delivery.
            Om(purchase.Status == TradeDocStatus.Completed || purchase.Status == TradeDocStatus.Approved,
                "alış faturası onaylandı", $"{purchase.No} {purchase.Status} {purchase.Total:N2}");
            // Stock must rise by exactly the 10 purchased units.
            Om(stock1 == stock0 + 10m, "alış teslimi stoğa girdi", $"{stock0} → {stock1}");
            // Math.Abs checks only the size of the change, not which way the balance moves. With a
            // total of 300, both 0 → 300 and 0 → -300 pass.
            Om(Math.Abs(supBal1 - supBal0) == purchase.Total, "tedarikçi bakiyesi fatura tutarı kadar değişti",
                $"{supBal0:N2} → {supBal1:N2}");

            // Satış faturası: 4 × 40 + %20 KDV, tamamı teslim edilir.
            var cusBal0 = await accounts.BalanceAsync(customer);
            // This invoice is created with a null document number, unlike the purchase.
            var saleDoc = await trade.SaveDraftAsync(null, new TradeDocInput(TradeDocKind.Sale, customer,
                DateTime.UtcNow, DateTime.UtcNow.AddDays(15), null, null, "QA satış faturası", false, 0m,
                [new TradeLineInput(book.Id, 4m, 40m, 20m)]), by);
            saleDoc = await trade.ApproveAsync(saleDoc.Id, deliverAll: true, null, by);
            var stock2 = (await cat.GetProductAsync(book.Id))!.Stock;
            var cusBal1 = await accounts.BalanceAsync(customer);
            // Stock must fall by exactly the 4 units sold. For example, 10 → 6.
            Om(stock2 == stock1 - 4m, "satış teslimi stoktan düştü", $"{stock1} → {stock2}");
            Om(Math.Abs(cusBal1 - cusBal0) == saleDoc.Total, "müşteri bakiyesi fatura tutarı kadar değişti",
                $"{cusBal0:N2} → {cusBal1:N2}");
            // An open amount equal to the full total means nothing has been allocated to the
            // invoice yet.
            Om((await finance.OpenDocumentsAsync(customer)).Any(d => d.Id == saleDoc.Id && d.Open == saleDoc.Total),
                "satış faturası açık belgelerde, tamamı ödenmemiş");

            // Faturaya bağlı nakit tahsilat: belge kapanır, bakiye eski yerine döner.
            await finance.RecordAsync(new FinanceInput(FinanceKind.Collection, customer, FinanceChannel.Cash,
                saleDoc.Total, null, "QA tahsilat", [new AllocationInput(saleDoc.Id, saleDoc.Total)], null,
                Guid.NewGuid()), by);
            // A fully allocated invoice must no longer appear among the customer's open documents.
            Om((await finance.OpenDocumentsAsync(customer)).All(d => d.Id != saleDoc.Id),
                "tahsilattan sonra satış faturası kapandı");
            // This check uses exact equality, so the collection must undo the invoice's effect on
            // the balance completely.
            Om(await accounts.BalanceAsync(customer) == cusBal0, "tahsilattan sonra müşteri bakiyesi eski yerinde");

            // Tedarikçiye yarım ödeme: belge açık kalır, açık tutar yarıya iner.
            var half = Math.Round(purchase.Total / 2, 2);
            // The half is rounded to cents, and the check below subtracts that rounded half. A
            // total of 300.01 gives a half of 150.00 (midpoint to even), so the expected open
            // amount is 150.01.
            await finance.RecordAsync(new FinanceInput(FinanceKind.Payment, supplier, FinanceChannel.Cash,
                half, null, "QA kısmi ödeme", [new AllocationInput(purchase.Id, half)], null, Guid.NewGuid()), by);
            // If the invoice is missing from the open list, open is null and the check fails.
            var open = (await finance.OpenDocumentsAsync(supplier)).FirstOrDefault(d => d.Id == purchase.Id);
            Om(open is not null && open.Open == purchase.Total - half, "kısmi ödemeden sonra alış faturası açık tutarı",
                open?.Open.ToString("N2"));

            // Each screen is checked to be current before its screenshot is saved.
            foreach (var (page, file) in new[] { ("trade", "om-01-alis-satis.png"), ("finance", "om-02-finans.png"),
                         ("accounts", "om-03-cariler.png") })
            {
                await shell.GoAsync(page);
                await SettleAsync();
                Om(shell.Page == page, $"“{page}” ekranı açıldı");
                Snap(win, Path.Combine(dir, file));
            }
            await shell.GoAsync("sale");
            await Pump();
            Log.Information("QA önmuhasebe ÖZET: {Ok} geçti, {Fail} kaldı", _omOk, _omFail);
        }
        catch (Exception ex) { Log.Error(ex, "QA ön muhasebe senaryosu başarısız"); }
    }

    /// <summary>
    /// Aynı kasada iki kasiyer: kasiyer Ali Demir (ali, PIN 4821) PIN ile girer, nakit satış yapar,
    /// kasasını sayarak yöneticiye devreder; yönetici yeniden girer, devir ve açık kasalar günlüğe
    /// yazılır. Sonraki senaryolar (yönetim) bu kasiyeri kullanır.
    /// </summary>
    private static async Task MultiCashierScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell, LoginViewModel login, QuickSaleViewModel sale)
    {
        try
        {
            // The cast works only when IDialogs is the scripted implementation. Otherwise it
            // throws, and the catch below logs the scenario as failed.
            var dlg = (ScriptedDialogs)sp.GetRequiredService<IDialogs>();
            var staff = sp.GetRequiredService<IStaffService>();
            var shifts = sp.GetRequiredService<IShiftManagement>();
            var owner = shell.Session!;
            // The cashier is created only if missing, so repeated runs reuse the same account.
            if ((await staff.ListAsync()).All(s => s.Username != "ali"))
                await staff.CreateAsync(new StaffInput("ali", "Ali Demir", Role.Cashier, true, null), "kasiyer123", "4821", owner);

            // Kasiyer PIN ile girer.
            await shell.LogoutCommand.ExecuteAsync(null);
            await Pump();
            // First throws if no "ali" tile is offered, which ends the scenario through the catch.
            login.SelectCommand.Execute(login.Tiles.First(t => t.Tile.Username == "ali"));
            // The PIN is typed one digit at a time through the same command the keypad uses.
            foreach (var ch in "4821") login.DigitCommand.Execute(ch.ToString());
            await login.LoginCommand.ExecuteAsync(null);
            // A fixed wait plus a pump gives sign-in time to finish before the session is read as
            // the cashier's.
            await Task.Delay(600);
            await Pump();
            var ali = shell.Session!;
            Log.Information("QA çok kasiyer: PIN ile giriş → {User} ({Role})", ali.DisplayName, ali.Role);

            // Kasiyerin nakit satışı: ödeme yanıtı komuttan önce sıraya konur.
            await shell.GoAsync("sale");
            // The cart is emptied so the payment below covers only these two entries.
            sale.Items.Clear();
            foreach (var code in new[] { "8690000000059", "2*8690000000073" })
            {
                sale.SearchText = code;
                await sale.SubmitCommand.ExecuteAsync(null);
            }
            // The payment answer must be queued before PayCommand runs, because the command asks
            // the dialog for it during execution.
            dlg.Pays.Enqueue(new[] { new CheckoutPayment(PaymentMethod.Cash, sale.Total, 50m) });
            await sale.PayCommand.ExecuteAsync("Cash");
            await Pump();
            Log.Information("QA çok kasiyer: {User} nakit satış → “{Msg}” (hata={Err})", ali.DisplayName, sale.Message,
                sale.MessageIsError);
            Snap(win, Path.Combine(dir, "26-kasiyer-satis.png"));

            // Devir: sayılan tutar beklenen nakittir, teslim alan yönetici.
            var cash = sp.GetRequiredService<CashViewModel>();
            await shell.GoAsync("cash");
            await Pump();
            // With no open shift for the cashier, the expected cash falls back to 0.
            var aliShift = await shifts.GetOpenAsync(ali.Id);
            var expected = aliShift is { } id ? (await shifts.SummaryAsync(id)).ExpectedCash : 0m;
            // The counted amount equals the expected cash, so the handover should show no
            // difference. The owner is named as the receiver.
            dlg.Handovers.Enqueue(new HandoverAnswer(expected, "QA vardiya devri", owner));
            await cash.HandoverCommand.ExecuteAsync(null);
            await Task.Delay(600);
            await Pump();
            Log.Information("QA çok kasiyer: devir → “{Status}” (hata={Err}); oturum {Session}",
                cash.Status, cash.StatusError, shell.Session?.DisplayName ?? "yok");
            Snap(win, Path.Combine(dir, "27-kasa-devri.png"));

            // Yönetici yeniden girer (devir oturumu değiştirmiş olabilir).
            if (shell.Session is not null) await shell.LogoutCommand.ExecuteAsync(null);
            await Pump();
            login.SelectCommand.Execute(login.Tiles.First(t => t.Tile.Username == "yonetici"));
            login.Password = "demo1234";
            await login.LoginCommand.ExecuteAsync(null);
            await Task.Delay(600);
            await Pump();
            // The handovers queried are today's in UTC, and the open-shift listing also reaches
            // back to yesterday.
            var today = DateTime.UtcNow.Date;
            var handovers = await shifts.HandoversAsync(today, today.AddDays(1));
            var openShifts = await shifts.ListForAsync(shell.Session!, today.AddDays(-1), today.AddDays(1), openOnly: true);
            Log.Information("QA çok kasiyer: devirler → {Handovers}; açık kasalar → {Open}",
                string.Join(" / ", handovers.Select(h => $"{h.From} → {h.To} beklenen {h.Expected:N2} sayılan {h.Counted:N2} fark {h.Difference:N2}")),
                string.Join(" / ", openShifts.Select(s => $"{s.Cashier} beklenen {s.ExpectedCash:N2}")));
            await shell.GoAsync("cash");
            await Pump();
            Snap(win, Path.Combine(dir, "28-kasalar-yonetici.png"));
            await shell.GoAsync("sale");
            await Pump();
        }
        catch (Exception ex) { Log.Error(ex, "QA çok kasiyer senaryosu başarısız"); }
    }

    /// <summary>
    /// Sayfa önbelleği: her ana sayfa iki kez açılır; ilk (soğuk) ve ikinci (sıcak) açılış süreleri
    /// günlüğe yazılır, sıcak açılışın görüntüsü alınır.
    /// </summary>
    private static async Task CacheScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell)
    {
        try
        {
            foreach (var page in MainPages)
            {
                // Each timing covers the navigation plus one pump.
                var sw = Stopwatch.StartNew();
                await shell.GoAsync(page);
                await Pump();
                var cold = sw.ElapsedMilliseconds;
                // Returning to "sale" between the two visits makes the second visit a real
                // navigation rather than a no-op.
                await shell.GoAsync("sale");
                await Pump();
                sw.Restart();
                await shell.GoAsync(page);
                await Pump();
                var warm = sw.ElapsedMilliseconds;
                // The page is checked only after both visits. A refused page is still timed, but
                // only its refusal is logged.
                if (shell.Page != page) { Log.Information("QA önbellek: “{Page}” açılmadı (yetki/menü)", page); continue; }
                Log.Information("QA önbellek: “{Page}” ilk açılış {Cold} ms, ikinci açılış {Warm} ms", page, cold, warm);
                Snap(win, Path.Combine(dir, $"c-{page}.png"));
            }
            await shell.GoAsync("sale");
            await Pump();
        }
        catch (Exception ex) { Log.Error(ex, "QA önbellek senaryosu başarısız"); }
    }

    /// <summary>
    /// Çok istemci: çalışma kipi (tek kasa / merkeze bağlı), kayıtlı kasalar ve açık vardiyaları;
    /// yönetimde Kasalar ve Merkez bölümleri çekilir.
    /// </summary>
    private static async Task MultiClientScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell)
    {
        try
        {
            // Every registered terminal is listed, with a marker on the one this app runs as.
            var terminals = await sp.GetRequiredService<ITerminalService>().ListAsync();
            Log.Information("QA istemci: kip {Mode}; kasa “{Name}”; {Count} kasa → {Rows}", shell.ModeText,
                shell.TerminalName, terminals.Count, string.Join(" / ", terminals.Select(t =>
                    $"{t.Name}{(t.IsThis ? " (bu)" : "")} · {t.MachineName} · {(t.IsActive ? "etkin" : "pasif")} · son {t.LastSeenAt:dd.MM HH:mm} · vardiya {t.OpenShiftBy ?? "-"}")));
            var manage = sp.GetRequiredService<ManageViewModel>();
            await shell.GoAsync("manage");
            await Pump();
            foreach (var key in new[] { "terminals", "merkez" })
            {
                // A section the management area does not offer is logged and skipped instead of
                // failing.
                if (manage.Sections.All(s => s.Key != key)) { Log.Information("QA istemci: “{Key}” bölümü yok", key); continue; }
                await manage.OpenAsync(key);
                await SettleAsync();
                Snap(win, Path.Combine(dir, $"i-{key}.png"));
            }
            // This reads the merkez section's state after the loop, whether or not that section
            // was opened.
            Log.Information("QA istemci: merkez lisansı “{State}”; {Count} bağlantı satırı",
                manage.Merkez.LicenseState, manage.Merkez.Items.Count);
            await shell.GoAsync("sale");
            await Pump();
        }
        catch (Exception ex) { Log.Error(ex, "QA istemci senaryosu başarısız"); }
    }

    /// <summary>Sekmeler: yönetim alanının her bölümü sırayla açılır ve çekilir.</summary>
    private static async Task TabsScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell)
    {
        try
        {
            var manage = sp.GetRequiredService<ManageViewModel>();
            await shell.GoAsync("manage");
            await Pump();
            Log.Information("QA sekme: {Count} bölüm → {Sections}", manage.Sections.Count,
                string.Join(", ", manage.Sections.Select(s => s.Name)));
            // Screenshot names are numbered in opening order with two digits, such as
            // s01-<key>.png.
            var n = 0;
            foreach (var section in manage.Sections.ToList())
            {
                await manage.OpenAsync(section.Key);
                await SettleAsync();
                Snap(win, Path.Combine(dir, $"s{++n:00}-{section.Key}.png"));
            }
            await shell.GoAsync("sale");
            await Pump();
        }
        catch (Exception ex) { Log.Error(ex, "QA sekme senaryosu başarısız"); }
    }

    /// <summary>Lisans ekranı: lisans durumu, modüller ve kalan gün günlüğe yazılır, ekran çekilir.</summary>
    private static async Task LicScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell)
    {
        try
        {
            // The licence state is read from the gate before the screen opens, and the log then
            // compares it with what the screen shows.
            var info = sp.GetRequiredService<ILicenseGate>().Current;
            var vm = sp.GetRequiredService<LicenseViewModel>();
            await shell.GoAsync("license");
            await Pump();
            Log.Information("QA lisans: {Status} · no {No} · {Type} · kalan {Days} gün · modüller {Modules} · kasa çipi “{Chip}”; ekran “{Title}”",
                info.Status, info.LicenseNo ?? "-", info.TypeName ?? "-", info.DaysLeft?.ToString() ?? "-",
                string.Join(", ", info.Modules), shell.LicenseChip, vm.StatusTitle);
            Snap(win, Path.Combine(dir, "l01-lisans.png"));
            await shell.GoAsync("sale");
            await Pump();
        }
        catch (Exception ex) { Log.Error(ex, "QA lisans senaryosu başarısız"); }
    }

    /// <summary>
    /// Restoran profili: ayarlardaki işletme profili "restaurant" yapılır; çözülen profil ve görünen
    /// menüler günlüğe yazılır, satış ve yönetim ekranları çekilir; eski profil geri yazılır.
    /// </summary>
    private static async Task RestaurantScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        ShellViewModel shell)
    {
        try
        {
            var settings = sp.GetRequiredService<ISettingsService>();
            var before = await settings.GetAsync();
            // The profile change is saved as the signed-in user, and the module state is refreshed
            // so the menu flags logged below reflect the new profile.
            await settings.SaveAsync(before with { BusinessProfile = "restaurant" }, shell.Session!.Id);
            await shell.RefreshModuleStateAsync();
            Log.Information("QA restoran: profil “restaurant” → {Profile}; menü: cari={A} alış-satış={T} finans={F} seri={S} servis={V}",
                BusinessProfiles.Find("restaurant").Name, shell.NavAccounts, shell.NavTrade, shell.NavFinance,
                shell.NavSerials, shell.NavService);
            await shell.GoAsync("sale");
            await Pump();
            Snap(win, Path.Combine(dir, "r01-restoran-satis.png"));
            await shell.GoAsync("manage");
            await Pump();
            Snap(win, Path.Combine(dir, "r02-restoran-yonetim.png"));
            // Settings are read again and only BusinessProfile is restored, so any other change
            // saved meanwhile is kept.
            await settings.SaveAsync((await settings.GetAsync()) with { BusinessProfile = before.BusinessProfile },
                shell.Session!.Id);
            // The second refresh brings the menu flags back to the restored profile before the
            // scenario returns.
            await shell.RefreshModuleStateAsync();
            await shell.GoAsync("sale");
            await Pump();
        }
        catch (Exception ex) { Log.Error(ex, "QA restoran senaryosu başarısız"); }
    }
}
