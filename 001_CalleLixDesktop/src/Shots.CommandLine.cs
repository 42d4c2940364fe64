/*
 * Drives the running desktop app through scripted QA screenshot runs and then shuts it down.
 * RunAsync creates the output folder and resolves the shell, login and quick-sale view models
 * once. If there is no usable license, it captures only the activation screen. Otherwise it logs
 * in with demo credentials and does one of three things: runs the single scenario chosen by a
 * command-line flag, hands off to the environment-variable dispatcher, or runs the full default
 * tour. The tour covers barcode scanning, window resizing, page visits, the scenario helpers in a
 * fixed order, integrated fiscal checkout against a simulator, and a payment window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CalleLix.Application;
using CalleLix.Application.Fiscal;
using CalleLix.Desktop.ViewModels;
using CalleLix.Desktop.Views;
using CalleLix.Domain;
using CalleLix.Hardware.Fiscal;
using Microsoft.Extensions.DependencyInjection;

namespace CalleLix.Desktop;

internal static partial class Shots
{
    /// <summary>
    /// Belirtilen dizine ilgili ekran görüntülerini alır, ardından uygulamayı kapatır.
    /// Geliştirme görselleme (GUI) kontrolü işlemi için tasarlanmıştır.
    /// </summary>
    public static async Task RunAsync(ServiceProvider sp, MainWindow win, string dir)
    {
        // CreateDirectory does nothing when the folder already exists, so reruns into the same
        // folder work, and Snap can write its PNG files there.
        System.IO.Directory.CreateDirectory(dir);
            // These three instances are passed to every scenario helper below, so all steps act on
            // the same view models.
            var shell = sp.GetRequiredService<ShellViewModel>();
            var login = sp.GetRequiredService<LoginViewModel>();
            var sale = sp.GetRequiredService<QuickSaleViewModel>();
            // The license is checked before any login attempt; without a usable license only
            // 00-aktivasyon.png is written and the run ends there.
            if (!sp.GetRequiredService<ILicenseGate>().Current.HasUsableLicense)
            {
                await Pump();
                Snap(win, System.IO.Path.Combine(dir, "00-aktivasyon.png"));
                App.Lifetime?.ForceShutdownForQa();
                return;
            }

            // The credentials are filled in before the login screen is captured, so 00-giris.png
            // is taken before LoginCommand runs.
            login.Username = "yonetici";
            login.Password = "demo1234";
            await Pump();
            Snap(win, System.IO.Path.Combine(dir, "00-giris.png"));
            login.LoginCommand.Execute(null);
            // LoginCommand is started with Execute, which returns nothing to await, so the run
            // waits a fixed 800 ms before continuing as the logged-in user.
            await Task.Delay(800);
            await Pump();

            // Flags are tested in this order and each branch shuts down after its scenario, so
            // when several flags are given only the first match runs.
            if (System.Environment.GetCommandLineArgs().Contains("--yedek"))
            {
                await BackupScenarioAsync(sp, win, dir, shell);
                App.Lifetime?.ForceShutdownForQa();
                return;
            }
            if (System.Environment.GetCommandLineArgs().Contains("--moduller"))
            {
                await ModulesScenarioAsync(sp, win, dir, shell, sale);
                App.Lifetime?.ForceShutdownForQa();
                return;
            }
            if (System.Environment.GetCommandLineArgs().Contains("--etiket"))
            {
                await LabelScenarioAsync(sp, win, dir, shell);
                App.Lifetime?.ForceShutdownForQa();
                return;
            }
            if (System.Environment.GetCommandLineArgs().Contains("--kabul-061"))
            {
                await KabulScenarioAsync(sp, win, dir, shell);
                App.Lifetime?.ForceShutdownForQa();
                return;
            }
            if (System.Environment.GetCommandLineArgs().Contains("--on-muhasebe"))
            {
                await OnMuhasebeScenarioAsync(sp, win, dir, shell);
                App.Lifetime?.ForceShutdownForQa();
                return;
            }
            if (System.Environment.GetCommandLineArgs().Contains("--satis-ekrani"))
            {
                await SaleScreenScenarioAsync(sp, win, dir, shell, sale);
                App.Lifetime?.ForceShutdownForQa();
                return;
            }
            if (System.Environment.GetCommandLineArgs().Contains("--ui-revizyon"))
            {
                await UiRevisionScenarioAsync(sp, win, dir, shell, login, sale);
                App.Lifetime?.ForceShutdownForQa();
                return;
            }
            // A scenario named by QUADANO_QA_SHOTS runs through the dispatcher in Shots.cs, which
            // leaves the app open afterwards.
            if (NamedScenarios.Contains(System.Environment.GetEnvironmentVariable("QUADANO_QA_SHOTS")))
            {
                // The cast to IServiceProvider selects the other RunAsync overload; passing sp as
                // a ServiceProvider would bind to this method again.
                await RunAsync((IServiceProvider)sp, win, dir);
                return;
            }

            // The first barcode is submitted twice and one entry carries a 3* prefix, so the cart
            // is built from repeated and prefixed input before the screenshots.
            foreach (var code in new[] { "8690000000011", "8690000000011", "8690000000059", "3*8690000000165", "8690000000080" })
            {
                sale.SearchText = code;
                await sale.SubmitCommand.ExecuteAsync(null);
            }
            // The code "999" is submitted after the cart is filled so that 01b-bulunamadi.png
            // captures the not-found state.
            sale.SearchText = "999";
            await sale.SubmitCommand.ExecuteAsync(null);
            await Pump();
            Snap(win, System.IO.Path.Combine(dir, "01b-bulunamadi.png"));
            // The search box is cleared and given 300 ms before the baseline sale screen is
            // captured at the starting size.
            sale.SearchText = "";
            await Task.Delay(300);
            await Pump();
            Snap(win, System.IO.Path.Combine(dir, "01-satis-1366.png"));

            // The same sale screen is captured at 1600×900 and 1920×1080; the file names carry the
            // width.
            win.Width = 1600; win.Height = 900;
            await Pump();
            Snap(win, System.IO.Path.Combine(dir, "02a-satis-1600.png"));
            win.Width = 1920; win.Height = 1080;
            await Pump();
            Snap(win, System.IO.Path.Combine(dir, "02-satis-1920.png"));

            // The window goes back to 1366×768 before the search capture; the query mixes letter
            // case and Turkish characters.
            win.Width = 1366; win.Height = 768; // güvenli çözünürlük uyumu
            sale.SearchText = "çİkOLATA";
            await Task.Delay(400);
            await Pump();
            Snap(win, System.IO.Path.Combine(dir, "02b-arama.png"));
            sale.SearchText = "";

            win.Width = 1366; win.Height = 768; // güvenli çözünürlük uyumu
            // Each pair maps a page key for GoAsync to a file name stem, for example "stock" to
            // 04-stok.png, with a 400 ms wait after each navigation.
            foreach (var (page, label) in new[]
            {
                ("products", "03-urunler"), ("stock", "04-stok"), ("sales", "05-gecmis"),
                ("settings", "06-ayarlar"), ("license", "08-lisans")
            })
            {
                await shell.GoAsync(page);
                await Task.Delay(400);
                await Pump();
                Snap(win, System.IO.Path.Combine(dir, label + ".png"));
            }

            // The helper scenarios run one after another, each awaited, all using the same window,
            // folder and view models.
            await StaffScenarioAsync(sp, win, dir, shell, login, sale);

            await MultiCashierScenarioAsync(sp, win, dir, shell, login, sale);

            await AccountScenarioAsync(sp, win, dir, shell, sale);

            await SerialScenarioAsync(sp, win, dir, shell, sale);

            await CashScenarioAsync(sp, win, dir, shell);
            await ReportsScenarioAsync(sp, win, dir, shell);
            await DayEndScenarioAsync(sp, win, dir, shell);
            await CatalogScenarioAsync(sp, win, dir, shell);
            await SalesHistoryScenarioAsync(sp, win, dir, shell);
            await ManageScenarioAsync(sp, win, dir, shell, login, sale);
            await HardwareScenarioAsync(sp, shell, win, dir, sale);
            await QaScaleScenario(win, sp, shell, sale, dir);
            {
                var settings = sp.GetRequiredService<ISettingsService>();
                try
                {
                    // The with expression copies the settings record with these changes before
                    // SaveAsync stores them.
                    var current = await settings.GetAsync() with
                    { FiscalEnabled = true, FiscalBrand = "Simülatör (test)", ScaleBarcodeEnabled = true };
                    await settings.SaveAsync(current, shell.Session.Id);

                    // The cast to the concrete FiscalDeviceProvider gives access to its Simulator;
                    // if a different implementation is registered, the cast throws and the outer
                    // catch logs it.
                    var fiscalProvider = (FiscalDeviceProvider)sp.GetRequiredService<IFiscalDeviceProvider>();
                    var integrated = sp.GetRequiredService<IIntegratedCheckoutService>();
                    var products = await sp.GetRequiredService<ICatalogService>()
                        .GetProductsAsync(new ProductFilter("Süt 1L"));
                    // First throws when no product matches "Süt 1L", which also ends this block
                    // through the outer catch.
                    var milk = products.First();

                    var items = new[]
                    {
                        new CheckoutLine(milk.Id, milk.Name, 2, milk.SalePrice, milk.VatRate)
                    };
                    // The payment equals the line total, so for a sale price of 12.50 and quantity
                    // 2 the card payment is 25.00.
                    var payment = new[] { new CheckoutPayment(PaymentMethod.CardIntegrated, 2 * milk.SalePrice) };

                    // Each checkout request gets a fresh ClientRequestId from Guid.NewGuid.
                    var good = await integrated.CompleteAsync(new CheckoutRequest(
                        ClientRequestId: Guid.NewGuid(),
                        UserId: shell.Session.Id,
                        Lines: items,
                        Payments: payment));
                    Serilog.Log.Information("QA entegre satış (simülatör): fiş sıra {Seq}, tutar {Total}", good.ReceiptSeq, good.Total);

                    // The second checkout runs against the TimeoutThenPaid scenario and is
                    // expected to throw PosException. Only that exception is caught here, so any
                    // other error skips the reset below and goes to the outer catch.
                    fiscalProvider.Simulator.Scenario = SimScenario.TimeoutThenPaid;
                    try
                    {
                        _ = await integrated.CompleteAsync(new CheckoutRequest(
                            ClientRequestId: Guid.NewGuid(),
                            UserId: shell.Session.Id,
                            Lines: new[] { new CheckoutLine(milk.Id, milk.Name, 1, milk.SalePrice, milk.VatRate) },
                            Payments: new[] { new CheckoutPayment(PaymentMethod.CardIntegrated, milk.SalePrice) }));
                    }
                    catch (PosException ex)
                    {
                        Serilog.Log.Information("QA belirsiz sonuç (beklenen): {Msg}", ex.Message);
                    }
                    // The scenario is set back to Success before the scale and settings steps, so
                    // they run against a succeeding simulator.
                    fiscalProvider.Simulator.Scenario = SimScenario.Success;

                    await shell.GoAsync("sale");
                    await Task.Delay(300);
                    // WithCheckDigit completes the 12-digit body into a full scale barcode, which
                    // is then submitted like a scanned code.
                    sale.SearchText = ScaleBarcode.WithCheckDigit("270010101250");
                    await sale.SubmitCommand.ExecuteAsync(null);
                    await Pump();
                    Snap(win, System.IO.Path.Combine(dir, "09-yazarkasa-terazi.png"));
                    Serilog.Log.Information(
                        "QA terazi etiketi: sepet {Count} kalem, toplam {Total}",
                        sale.Items.Count, sale.Total);

                    await shell.GoAsync("settings");
                    await Task.Delay(400);
                    await Pump();
                    Snap(win, System.IO.Path.Combine(dir, "10-ayarlar-cihazlar.png"));

                    // With openOnly false, up to 100 records are listed whether open or not, and
                    // each one is reconciled with the current session and the result logged.
                    var rows = await integrated.ListAsync(openOnly: false, take: 100);
                    foreach (var row in rows)
                    {
                        var result = await integrated.ReconcileAsync(row.Id, shell.Session);
                        Serilog.Log.Information("QA mutabakat: {Result}", result);
                    }

                    // The cart is emptied and fiscal mode is switched off again;
                    // ScaleBarcodeEnabled keeps the value saved above.
                    sale.Items.Clear();
                    current = await settings.GetAsync() with { FiscalEnabled = false };
                    await settings.SaveAsync(current, shell.Session.Id);
                }
                catch (Exception ex)
                {
                    // Any failure in the fiscal and scale block is logged, and the run still goes
                    // on to the payment window.
                    Serilog.Log.Error(ex, "QA yazarkasa/terazi adımı başarısız");
                }
            }
            // AddCommand runs with an Input of 300 against a 27.55 cash amount before the window
            // is created, so 07-odeme.png shows the state after that input.
            var pay = new PaymentViewModel(27.55m, PaymentMethod.Cash, false) { Input = "300" };
            pay.AddCommand.Execute(null);
            var pwin = new PaymentWindow(pay);
            pwin.Show();
            await Pump();
            Snap(pwin, System.IO.Path.Combine(dir, "07-odeme.png"));
            // The payment window is closed after its capture, before the final shutdown.
            pwin.Close();

            // The default tour always ends here with a forced shutdown, unlike the
            // environment-variable path.
            App.Lifetime?.ForceShutdownForQa();
    }
}
