/*
 * Runs QA screenshot scenarios inside the running WPF app. RunAsync reads the QUADANO_QA_SHOTS
 * environment variable and sends control to one scenario method; if none matches, it makes two
 * timed captures of the main window. Each scenario resolves view models and services from the
 * service provider, drives commands or opens real windows, and waits for the UI to settle with
 * Pump or WaitUntil. It then saves windows to the given folder with Snap and writes outcomes
 * through Serilog. The pass/fail counters are static fields that are only ever incremented, so
 * each summary covers every check run so far in the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;

namespace CalleLix.Desktop;

internal static partial class Shots
{
    /// <summary>
    /// Static flag set by the first uniform capture in Snap, so the fallback warning is logged once
    /// per process and not once per screenshot.
    /// </summary>
    private static bool _fallbackLogged;
    private static int _modProblems, _modChecks;
    private static int _omOk, _omFail;
    private static int _saleProblems, _saleChecks;

    /// <summary>QUADANO_QA_SHOTS values that the dispatcher below runs as a scenario.</summary>
    private static readonly string[] NamedScenarios =
        ["stok", "yonetim", "kabul061", "rapor", "cache", "front", "systray", "istemci", "personel", "yedek",
         "sekme", "lisans", "restoran"];

    /// <summary>QA ekran görüntüsü senaryolarını ortam değişkenine göre çalıştırır.</summary>
    public static async Task RunAsync(IServiceProvider sp, MainWindow win, string dir)
    {
        // Any exception from resolving services or from a scenario is logged here and swallowed,
        // so a failed QA run never brings the application down.
        try
        {
            // These three view models are resolved before the switch, so even the default branch
            // needs them registered; a missing registration throws and ends up in the catch below.
            var shell = sp.GetRequiredService<Desktop.ViewModels.ShellViewModel>();
            var login = sp.GetRequiredService<Desktop.ViewModels.LoginViewModel>();
            var sale = sp.GetRequiredService<Desktop.ViewModels.QuickSaleViewModel>();
            // An unset variable yields null, which matches no case and falls to the default
            // branch; "systray" is matched but does nothing here.
            switch (Environment.GetEnvironmentVariable("QUADANO_QA_SHOTS"))
            {
                case "stok":
                    await CatalogScenarioAsync(sp, win, dir, shell); break;
                case "yonetim":
                    await ManageScenarioAsync(sp, win, dir, shell, login, sale); break;
                case "kabul061":
                    await KabulScenarioAsync(sp, win, dir, shell); break;
                case "rapor":
                    await ReportsScenarioAsync(sp, win, dir, shell); break;
                case "cache":
                    await CacheScenarioAsync(sp, win, dir, shell); break;
                case "front":
                    await SaleScreenScenarioAsync(sp, win, dir, shell, sale); break;
                case "systray":
                    break;
                case "istemci":
                    await MultiClientScenarioAsync(sp, win, dir, shell); break;
                case "personel":
                    await StaffScenarioAsync(sp, win, dir, shell, login, sale); break;
                case "yedek":
                    await BackupScenarioAsync(sp, win, dir, shell); break;
                case "sekme":
                    await TabsScenarioAsync(sp, win, dir, shell); break;
                case "lisans":
                    await LicScenarioAsync(sp, win, dir, shell); break;
                case "restoran":
                    await RestaurantScenarioAsync(sp, win, dir, shell); break;
                default:
                    // Fixed waits of 4.5 s and then 3 s give startup time to render; they are not
                    // tied to any UI state.
                    await Task.Delay(4500);
                    Snap(win, Path.Combine(dir, "01-ana-ekran.png"));
                    await Task.Delay(3000);
                    Snap(win, Path.Combine(dir, "02-ana-ekran-2.png"));
                    break;
            }
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "QA görüntü çekimi başarısız"); }
    }

    /// <summary>
    /// Personel ve giriş akışı: personel oluşturma → çıkış → yanlış ve doğru
    /// PIN ile giriş → kasiyerin indirim, Personel sayfası ve stok girişi
    /// yetkisinin olmaması → kasiyerle nakit satış → yönetici ile giriş ve
    /// personel etkinliği görünümü. Ekran görüntülerini verilen klasöre yazar.
    /// </summary>
    private static async Task StaffScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        Desktop.ViewModels.ShellViewModel shell, Desktop.ViewModels.LoginViewModel login,
        Desktop.ViewModels.QuickSaleViewModel sale)
    {
        // This inner catch lets a failure at any step end only this scenario, and it logs the
        // error with the scenario name.
        try
        {
            var staffVm = sp.GetRequiredService<Desktop.ViewModels.StaffViewModel>();
            // Emptying the cart first means the cashier sale later contains only the two items
            // scanned in this scenario.
            sale.Items.Clear();
            await shell.GoAsync("staff");
            await Pump();
            // NewCommand runs before the fields are set, so the values go into a fresh record
            // rather than into whatever row was selected.
            staffVm.NewCommand.Execute(null);
            staffVm.DisplayName = "Mehmet Kaya";
            staffVm.Username = "mehmet";
            staffVm.NewPassword = "kasiyer123";
            staffVm.NewPin = "4821";
            await staffVm.SaveCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA personel: oluşturma → {Status} (hata={Err}), listede {Count} personel",
                staffVm.Status, staffVm.StatusError, staffVm.Rows.Count);
            Snap(win, Path.Combine(dir, "11-personel.png"));

            // Çıkış → giriş ekranı; kullanıcı seçilip PIN ile giriş
            await shell.LogoutCommand.ExecuteAsync(null);
            await Pump();
            Snap(win, Path.Combine(dir, "12-giris-personel-secimi.png"));
            // First throws if no tile has the username "mehmet", for example when the save above
            // failed; the outer catch then skips every later step.
            login.SelectCommand.Execute(login.Tiles.First(t => t.Tile.Username == "mehmet"));
            // Digits are sent one at a time, the way keypad presses would be. "9999" is the wrong
            // PIN, and the log records whether a session was opened anyway and which error was
            // shown.
            foreach (var ch in "9999") login.DigitCommand.Execute(ch.ToString());
            await login.LoginCommand.ExecuteAsync(null);
            await Pump();
            Serilog.Log.Information("QA personel: yanlış PIN → oturum {Session}, mesaj “{Err}”",
                shell.Session?.DisplayName ?? "yok", login.Error);
            // The correct PIN is typed on the same screen, and the screenshot is taken before it
            // is submitted so the PIN entry state is captured.
            foreach (var ch in "4821") login.DigitCommand.Execute(ch.ToString());
            await Pump();
            Snap(win, Path.Combine(dir, "13-giris-pin.png"));
            await login.LoginCommand.ExecuteAsync(null);
            // The extra 600 ms after login gives post-login navigation and menu updates time to
            // run before the Nav flags are read.
            await Task.Delay(600);
            await Pump();
            Serilog.Log.Information("QA personel: PIN ile giriş → {User} ({Role}); menü: ürünler={P} stok={S} personel={St} ayarlar={A}",
                shell.Session?.DisplayName, shell.Session?.Role,
                shell.NavProducts, shell.NavStock, shell.NavStaff, shell.NavSettings);

            // Kasiyer oturumu: 2 ürün eklenir, sepet indirimi denenir.
            sale.SearchText = "8690000000011"; // Süt 1L
            // Each barcode is put in SearchText and submitted, which is the path a scanner entry
            // takes into the cart.
            await sale.SubmitCommand.ExecuteAsync(null);
            sale.SearchText = "8690000000059"; // Çikolata
            await sale.SubmitCommand.ExecuteAsync(null);
            // The cart discount is attempted as the cashier; Message and MessageIsError show
            // whether it was refused.
            sale.CartDiscountDialogCommand.Execute(null);
            await Pump();
            Serilog.Log.Information("QA personel: kasiyer indirim denemesi → “{Msg}” (hata={Err})",
                sale.Message, sale.MessageIsError);
            Snap(win, Path.Combine(dir, "14-kasiyer-yetkisiz-indirim.png"));

            // Kasiyer Personel sayfasını açamaz.
            await shell.GoAsync("staff");
            // Logging the current page after GoAsync("staff") shows whether navigation for the
            // cashier was refused or allowed.
            Serilog.Log.Information("QA personel: kasiyer Personel sayfasını açmayı denedi → açık sayfa {Page}",
                shell.Page);
            var cat = sp.GetRequiredService<CalleLix.Application.ICatalogService>();
            // First throws if the search returns no product, and that aborts the scenario through
            // the outer catch.
            var milk = (await cat.GetProductsAsync(new("Süt 1L", Take: 500))).First();
            try
            {
                // Calls the service directly so the permission check is tested without the UI.
                // Reaching the next line means the change went through and is logged as an error.
                // A PosException is the expected refusal, and any other exception goes to the
                // outer catch.
                await cat.AdjustStockAsync(milk.Id, 50m, CalleLix.Domain.StockMovementType.StockIn,
                    "QA", shell.Session!.Id);
                Serilog.Log.Error("QA personel: HATA — kasiyer stok değiştirebildi");
            }
            catch (CalleLix.Application.PosException ex)
            {
                Serilog.Log.Information("QA personel: kasiyer stok girişi (servis) → reddedildi: {Msg}", ex.Message);
            }
            // The cast expects the registered IDialogs to be ScriptedDialogs; otherwise it throws.
            // The queued payment answers the pay dialog, so PayCommand completes without a person
            // at the screen.
            var scripted = (ScriptedDialogs)sp.GetRequiredService<Desktop.Services.IDialogs>();
            scripted.Pays.Enqueue(new[] { new CalleLix.Application.CheckoutPayment(
                CalleLix.Domain.PaymentMethod.Cash, sale.Total, 50m, null) });
            await sale.PayCommand.ExecuteAsync("Cash");
            Serilog.Log.Information("QA personel: NAKİT → “{Msg}” (hata={Err}), sepet {Count} kalem",
                sale.Message, sale.MessageIsError, sale.Items.Count);
            var sales = sp.GetRequiredService<CalleLix.Application.ISalesService>();
            // Looks up sales within one day either side of now in UTC, up to 500 rows, and logs
            // the cashier on the first row to show which user the sale was recorded under.
            var hist = (await sales.GetHistoryAsync(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), 500)).First();
            Serilog.Log.Information("QA personel: satış #{Seq} {Total} → kasiyer “{Cashier}”",
                hist.ReceiptSeq, hist.Total, hist.Cashier);

            // Kasiyerden çıkış, yönetici ile giriş ve personel etkinliği.
            await shell.LogoutCommand.ExecuteAsync(null);
            await Pump();
            login.SelectCommand.Execute(login.Tiles.First(t => t.Tile.Username == "yonetici"));
            // The administrator signs in with a password instead of a PIN, so both login paths are
            // covered.
            login.Password = "demo1234";
            await login.LoginCommand.ExecuteAsync(null);
            await Task.Delay(600);
            await Pump();
            await shell.GoAsync("staff");
            await Pump();
            // Setting Selected is what loads the activity data, so a 500 ms wait and a Pump come
            // before the counts are read.
            staffVm.Selected = staffVm.Rows.First(x => x.Row.Username == "mehmet");
            await Task.Delay(500);
            await Pump();
            Serilog.Log.Information("QA personel: etkinlik → {Summary}; {Sales} satış satırı, {Shifts} vardiya, {Hist} geçmiş kaydı",
                staffVm.ActivitySummary, staffVm.RecentSales.Count, staffVm.Shifts.Count, staffVm.History.Count);
            Snap(win, Path.Combine(dir, "15-personel-etkinlik.png"));
            // Returns to the sale page so later runs or manual use start from the usual screen.
            await shell.GoAsync("sale");
            await Pump();
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "QA personel senaryosu başarısız"); }
    }

    /// <summary>
    /// Waits until the dispatcher has worked down to ApplicationIdle priority (layout and rendering
    /// done), pauses 250 ms for timers and async loads, then waits for idle again. It requires
    /// Application.Current to be set.
    /// </summary>
    private static async Task Pump()
    {
        var d = System.Windows.Application.Current.Dispatcher;
        await d.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        await Task.Delay(250);
        await d.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Capture pipeline: lay out the window, render its root content to a 96-dpi bitmap, then
    /// either save the PNG or switch to the fallback renderer when the render is blank.
    /// </summary>
    private static void Snap(Window w, string path)
    {
        // UpdateLayout runs first so that ActualWidth and ActualHeight reflect the current content
        // rather than an older layout pass.
        w.UpdateLayout();
        var rooted = (FrameworkElement)w.Content;
        // Margins are added so the bitmap covers the element's offset as well; a 1000×700 root
        // with a 10 px margin on every side gives a 1020×720 image.
        var width = (int)(rooted.ActualWidth + rooted.Margin.Left + rooted.Margin.Right);
        var height = (int)(rooted.ActualHeight + rooted.Margin.Top + rooted.Margin.Bottom);
        // At 96 dpi, device-independent units map one-to-one to pixels, so width and height are
        // the pixel size too.
        var bmp = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(rooted);
        // Ekran oturumu kopukken WPF boş (tek renk) görüntü çizer.
        var px = new int[width * height];
        // Pbgra32 uses 4 bytes per pixel, so the stride is width*4 and each int in px holds
        // exactly one pixel.
        bmp.CopyPixels(px, width * 4, 0);
        // When every pixel equals the first one, the render is treated as blank.
        if (Array.TrueForAll(px, p => p == px[0]))
        {
            if (!_fallbackLogged)
            {
                _fallbackLogged = true;
                Serilog.Log.Warning(
                    "QA görüntü: ekran oturumu kopuk, WPF çizemiyor → görüntüler YEDEK ÇİZİCİ ile üretiliyor (yaklaşık çizim; gerçek ekran görüntüsü değil)");
            }
            // If the fallback also fails, only a warning naming the file is logged and no image is
            // written; the return below prevents the blank bitmap from being saved.
            try
            {
                Desktop.Services.FallbackRenderer.Save(rooted, width, height, path, w.Background,
                    "YAKLAŞIK ÇİZİM — ekran oturumu kopukken yedek çiziciyle üretildi; gerçek ekran görüntüsü değildir (yerleşim kontrolü için).");
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "QA görüntü ALINAMADI: {File}", Path.GetFileName(path));
            }
            return;
        }
        // In the normal path the real render is encoded as a single-frame PNG; File.Create
        // overwrites any earlier file with the same name.
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>
    /// Yedek ve geri yükleme denetimi: merkez, yedek alma, ayar, kurtarma
    /// anahtarı ve geri yükleme pencereleri gerçek pencerelerle açılır; yedek
    /// gerçekten alınır, özeti doğrulanır; yanlış anahtar hatası ve pencere
    /// yüksekliği sınanır.
    /// </summary>
    private static int _bkProblems, _bkChecks;

    /// <summary>
    /// Every call counts as a check, and only failures add to _bkProblems; passes are logged at
    /// Information level and failures at Warning level.
    /// </summary>
    private static void BkCheck(bool ok, string what)
    {
        _bkChecks++;
        if (ok) Serilog.Log.Information("QA yedek GEÇTİ: {What}", what);
        else { _bkProblems++; Serilog.Log.Warning("QA yedek SORUN: {What}", what); }
    }

    /// <summary>
    /// Polls the condition every 150 ms until it is true or the time limit (20 s by default) runs
    /// out. A timeout returns quietly, so callers must test the outcome again themselves.
    /// </summary>
    private static async Task WaitUntil(Func<bool> cond, int ms = 20000)
    {
        var t = DateTime.UtcNow;
        while (!cond() && (DateTime.UtcNow - t).TotalMilliseconds < ms) await Task.Delay(150);
    }

    private static async Task BackupScenarioAsync(IServiceProvider sp, MainWindow win, string dir,
        Desktop.ViewModels.ShellViewModel shell)
    {
        try
        {
            // The backup center service supplies the history and the recovery key text used to
            // fill in and check the windows below.
            var center = sp.GetRequiredService<Application.IBackupCenter>();
            var user = shell.Session;
            await shell.GoAsync("manage");
            await Pump();

            // ---- 1) Yedek merkezi (boş) ----
            var center1 = new Views.BackupCenterWindow(user!) { Owner = win };
            // Each window gets 700 ms plus a Pump after Show so it can load and lay out before it
            // is captured or measured.
            center1.Show(); await Task.Delay(700); await Pump();
            Snap(center1, Path.Combine(dir, "y01-merkez-bos.png"));
            foreach (var name in new[] { "Şimdi Yedek Al", "Yedeği Geri Yükle", "Otomatik Yedekleme Ayarları",
                "Yedek Bütünlüğünü Kontrol Et", "Yedek Klasörünü Aç", "Kurtarma Anahtarı" })
                BkCheck(ByName<System.Windows.Controls.Button>(center1, name) != null, $"Merkez: “{name}” düğmesi var");
            // 768 px is the height limit used for every window in this scenario, checked against
            // ActualHeight after layout.
            BkCheck(center1.ActualHeight <= 768, $"Merkez penceresi 768 px içinde ({center1.ActualHeight:0})");
            center1.Close();

            // ---- 2) Yedek al (gerçek) ----
            var backupNow = new Views.BackupNowWindow(user!) { Owner = win };
            backupNow.Show(); await Task.Delay(700); await Pump();
            // Picks the destination button whose text starts with "Bu bilgisayar" before starting;
            // First throws if no such button exists.
            Click(FindAll<System.Windows.Controls.Button>(backupNow).First(b => (b.Content as string)?.StartsWith("Bu bilgisayar") == true));
            await Pump();
            Click(FindAll<System.Windows.Controls.Button>(backupNow).First(b => b.Content as string == "Yedeği Başlat"));
            // Waits for either the success text or the failure text, so a failed backup ends the
            // wait early instead of using the full 20 s.
            await WaitUntil(() => string.Join(" ", FindAll<System.Windows.Controls.TextBlock>(backupNow).Select(t => t.Text)).Contains("Yedek tamamlandı")
                || string.Join(" ", FindAll<System.Windows.Controls.TextBlock>(backupNow).Select(t => t.Text)).Contains("Yedek alınamadı"));
            await Pump();
            var doneTxt = string.Join(" | ", FindAll<System.Windows.Controls.TextBlock>(backupNow).Select(t => t.Text));
            Snap(backupNow, Path.Combine(dir, "y02-yedek-alindi.png"));
            // Passes only if the success text and a .kposbackup file name both appear in the
            // window's text.
            BkCheck(doneTxt.Contains("Yedek tamamlandı ve doğrulandı") && doneTxt.Contains(".kposbackup"),
                "Şimdi Yedek Al: dosya yazıldı ve doğrulandı bildirimi");
            BkCheck(backupNow.ActualHeight <= 768, $"Yedek alma penceresi 768 px içinde ({backupNow.ActualHeight:0})");
            backupNow.Close();

            // ---- 3) Merkez geçmişiyle + geri yükleme özeti ----
            var lastOk = center.History().FirstOrDefault(h => h.Ok);
            // If lastOk is null this check fails, and its use with ! in the restore form below
            // then throws and ends the scenario through the catch.
            BkCheck(lastOk != null && File.Exists(lastOk!.Path) && lastOk.Path.EndsWith(".kposbackup"),
                "Geçmişte başarılı kayıt ve dosya var");
            var center2 = new Views.BackupCenterWindow(user!) { Owner = win };
            center2.Show(); await Task.Delay(700); await Pump();
            Snap(center2, Path.Combine(dir, "y03-merkez-gecmis.png"));
            var hist = string.Join(" | ", FindAll<System.Windows.Controls.TextBlock>(center2).Select(t => t.Text));
            BkCheck(hist.Contains("Doğrulandı") && hist.Contains("disk arızasına karşı yeterli değildir"),
                "Merkez: geçmiş satırı ve yerel yedek uyarısı görünür");
            center2.Close();

            var restore = new Views.RestoreWindow(user!, false) { Owner = win };
            restore.Show(); await Task.Delay(500); await Pump();
            // The restore form is filled with the file path from history and the real recovery
            // key, so the summary shown comes from an actual check of that file.
            ByName<System.Windows.Controls.TextBox>(restore, "Yedek dosyası")!.Text = lastOk!.Path;
            ByName<System.Windows.Controls.TextBox>(restore, "Kurtarma anahtarı")!.Text = center.GetOrCreateRecoveryKeyText();
            Click(FindAll<System.Windows.Controls.Button>(restore).First(b => b.Content as string == "Doğrula ve özeti göster"));
            // Same two-way wait as for the backup: either "Yedek doğrulandı" or "başarısız" ends
            // it.
            await WaitUntil(() => string.Join(" ", FindAll<System.Windows.Controls.TextBlock>(restore).Select(t => t.Text)).Contains("Yedek doğrulandı")
                || string.Join(" ", FindAll<System.Windows.Controls.TextBlock>(restore).Select(t => t.Text)).Contains("başarısız"));
            await Pump();
            var sumTxt = string.Join(" | ", FindAll<System.Windows.Controls.TextBlock>(restore).Select(t => t.Text));
            Snap(restore, Path.Combine(dir, "y04-geri-yukle-ozet.png"));
            BkCheck(sumTxt.Contains("İşletme:") && sumTxt.Contains("Geri yüklenecek:") && sumTxt.Contains("tarihinde oluşturulmuştur") && sumTxt.Contains("Yedek doğrulandı"),
                "Geri yükleme: işletme, tarih, sürüm, veri özeti ve tarih uyarısı gösterildi");
            // First throws if the "Geri Yükle" button is missing; otherwise the check passes only
            // when the button is enabled after verification.
            BkCheck(FindAll<System.Windows.Controls.Button>(restore).First(b => b.Content as string == "Geri Yükle").IsEnabled,
                "Geri Yükle düğmesi doğrulamadan sonra etkin");
            BkCheck(restore.ActualHeight <= 768, $"Geri yükleme penceresi 768 px içinde ({restore.ActualHeight:0})");
            // Yanlış anahtar hatası
            ByName<System.Windows.Controls.TextBox>(restore, "Kurtarma anahtarı")!.Text = "YANLIS-ANAHTAR";
            // A wrong key is submitted in the same window. A fixed 1.5 s wait is used instead of
            // WaitUntil, and then the error text is checked.
            Click(FindAll<System.Windows.Controls.Button>(restore).First(b => b.Content as string == "Doğrula ve özeti göster"));
            await Task.Delay(1500); await Pump();
            var sumTxt2 = string.Join(" ", FindAll<System.Windows.Controls.TextBlock>(restore).Select(t => t.Text));
            BkCheck(sumTxt2.Contains("Kurtarma anahtarı geçersiz"), "Yanlış/yanlış yazılmış anahtar anlaşılır hatayla reddedildi");
            restore.Close();

            // ---- 4) Ayarlar, kurtarma anahtarı, ilk kurulum ----
            var settings = new Views.BackupSettingsWindow(user!) { Owner = win };
            settings.Show(); await Task.Delay(600); await Pump();
            Snap(settings, Path.Combine(dir, "y05-ayarlar.png"));
            BkCheck(settings.ActualHeight <= 768, $"Otomatik yedek ayarları 768 px içinde ({settings.ActualHeight:0})");
            settings.Close();

            var key = new Views.RecoveryKeyWindow(user!) { Owner = win };
            key.Show(); await Task.Delay(500); await Pump();
            Snap(key, Path.Combine(dir, "y06-kurtarma-anahtari.png"));
            BkCheck(ByName<System.Windows.Controls.TextBox>(key, "Kurtarma anahtarı")?.Text == center.GetOrCreateRecoveryKeyText()
                && string.Join(" ", FindAll<System.Windows.Controls.TextBlock>(key).Select(t => t.Text)).Contains("AÇILAMAZ"),
                "Kurtarma anahtarı gösterildi; kaybolursa açılamayacağı uyarısı var");
            key.Close();

            // No user and the second argument true open the restore window in its first-setup
            // form, the way it appears before anyone has logged in.
            var wizard = new Views.RestoreWindow(null, true) { Owner = win };
            wizard.Show(); await Task.Delay(500); await Pump();
            Snap(wizard, Path.Combine(dir, "y07-ilk-kurulum-geri-yukle.png"));
            BkCheck(string.Join(" ", FindAll<System.Windows.Controls.TextBlock>(wizard).Select(t => t.Text)).Contains("Eski bilgisayarın çalışması gerekmez"),
                "İlk kurulum geri yükleme penceresi açıldı");
            wizard.Close();

            // The counts include all BkCheck calls made in this process, not only those from this
            // run.
            Serilog.Log.Information("QA yedek ÖZET: {Checks} denetim, {Problems} sorun", _bkChecks, _bkProblems);
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "QA yedek senaryosu başarısız"); }
    }

    /// <summary>
    /// Pass and fail counters for the kabul061 checks, updated only through Kb.
    /// </summary>
    private static int _kbOk, _kbFail;

    /// <summary>
    /// Each result is logged at Information level whether it passed or failed, and a null detail is
    /// written as an empty string.
    /// </summary>
    private static void Kb(bool ok, string what, object? detail = null)
    {
        if (ok) _kbOk++; else _kbFail++;
        Serilog.Log.Information("QA kabul061: {Result} {What} {Detail}",
            ok ? "GEÇTİ" : "KALDI", what, detail ?? "");
    }
}
