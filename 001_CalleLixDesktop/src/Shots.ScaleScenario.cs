/*
 * Runs a scripted QA pass over the scale features, logging each result and saving screenshots into
 * dir. It turns on scale barcodes in settings. On the scales screen it tries an unsupported model,
 * a serial test, an invalid host and a simulator save, then presses each simulator button and
 * tests label check digits. It then feeds the simulator a series of readings on the sale screen,
 * adds weighed rows and a scanned label, and pays cash, reading the saved lines back from the
 * database. It ends by opening the weigh window twice and removing every scale, with Pump awaited
 * between most steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Desktop.ViewModels;
using CalleLix.Desktop.Views;
using CalleLix.Domain;
using CalleLix.Hardware.Scale;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalleLix.Desktop;

internal static partial class Shots
{
    /// <summary>
    /// Terazi sihirbazı + tartım ekranı + tartımlı satış: ekranlar, geçersiz bağlantı,
    /// simülatörle tartım, elle miktar geçidi ve gram satırlı satışın belgede izlenmesi.
    /// </summary>
    internal static async Task QaScaleScenario(Window win, IServiceProvider sp, ShellViewModel shell, QuickSaleViewModel sale, string dir)
    {
        // Any exception from any step lands in the catch at the end, so the first failure ends the
        // scenario with one error log and nothing reaches the caller.
        try
        {
            var manage = sp.GetRequiredService<ManageViewModel>();
            var scales = manage.Scales;
            var scaleHost = sp.GetRequiredService<ScaleProvider>();
            // The hard cast needs the registered IDialogs to be ScriptedDialogs; the script later
            // sets its WeighConfirm flag and fills its Confirms queue to answer prompts.
            var dlg = (ScriptedDialogs)sp.GetRequiredService<IDialogs>();
            var settings = sp.GetRequiredService<ISettingsService>();
            var old = await settings.GetAsync();
            // The with expression copies the settings record with ScaleBarcodeEnabled set, and the
            // copy is saved under the current session id before any label code is scanned.
            old = old with { ScaleBarcodeEnabled = true };
            await settings.SaveAsync(old, shell.Session.Id);
            await shell.GoAsync("manage");
            await manage.OpenAsync("scales");
            await Task.Delay(400);
            await Pump();
            Snap(win, Path.Combine(dir, "46a-teraziler-bos.png"));
            Log.Information("QA terazi ekranı: açıldı · {Count} terazi · çakışma: {Conflict} · PLU: {Plu}",
                scales.Scales.Count, scales.ConflictText, scales.PluNote);

            scales.AddCommand.Execute(null);
            // Uses the model the log names as unsupported; the save result is only logged through
            // Status and StatusError, not checked.
            scales.Brand = "CAS"; scales.Model = ScaleCatalog.Find("cas-erplus");
            await Pump();
            await scales.SaveCommand.ExecuteAsync(null);
            Log.Information("QA terazi: desteklenmeyen model (ER Plus) → bilgi “{Info}” · kaydet → “{Status}” (hata={Err})",
                scales.ModelInfo, scales.Status, scales.StatusError);
            Snap(win, Path.Combine(dir, "46b-teraziler-desteklenmeyen.png"));

            scales.Model = ScaleCatalog.Find("cas-sw2");
            await Pump();
            // First throws when Links has no Serial entry, and that exception ends the whole
            // scenario through the outer catch.
            scales.Link = scales.Links.First(l => l.Value == ScaleLinkType.Serial);
            scales.Port = "COM97"; scales.Name = "Kasa terazisi (SW-II)";
            // The COM97 test result is logged with newlines in ErrorDetail replaced by spaces, so
            // the detail stays on one log line.
            await scales.TestCommand.ExecuteAsync(null);
            await Pump();
            Log.Information("QA terazi: CAS SW-II COM97 bağlantı testi → “{Status}” (hata={Err}) · ayrıntı “{Detail}”",
                scales.Status, scales.StatusError, scales.ErrorDetail.Replace(Environment.NewLine, " "));
            Snap(win, Path.Combine(dir, "46c-teraziler-sw2-baglanti-yok.png"));

            scales.Link = scales.Links.First(l => l.Value == ScaleLinkType.SerialOverTcp);
            // The first octet, 999, is above 255, so this is not a valid IPv4 address; the save
            // outcome is logged.
            scales.Host = "999.1.1.1";
            await scales.SaveCommand.ExecuteAsync(null);
            Log.Information("QA terazi: geçersiz IP ile kaydet → “{Status}” (hata={Err})",
                scales.Status, scales.StatusError);

            // The same form is switched to the simulator model and saved; scaleHost.Setup?.Name
            // then shows which setup the provider holds.
            scales.Brand = "CalleLix"; scales.Model = ScaleCatalog.Find("simulator");
            scales.Name = "Kasa terazisi (simülatör)";
            await Pump();
            await scales.SaveCommand.ExecuteAsync(null);
            await Pump();
            Log.Information("QA terazi: simülatör kaydedildi → “{Status}” · etkin terazi: {Active} · {Count} kayıt",
                scales.Status, scaleHost.Setup?.Name, scales.Scales.Count);

            // Every simulator button runs in turn, but only the Kg1250 button is followed by a
            // screenshot.
            foreach (var button in scales.SimButtons)
            {
                await scales.SimulateCommand.ExecuteAsync(button);
                await Pump();
                Log.Information("QA terazi simülatörü: {Label} → ağırlık “{W}” durum “{State}” · “{Status}”",
                    button.Label, scales.LiveWeight, scales.LiveState, scales.Status);
                if (button.Scenario == SimScaleScenario.Kg1250) Snap(win, Path.Combine(dir, "46d-teraziler-simulator.png"));
            }

            // WithCheckDigit adds a check digit to the 12-digit body, so the test starts with a
            // label whose check digit matches.
            scales.LabelCode = ScaleBarcode.WithCheckDigit("270010101250");
            await scales.TestLabelCommand.ExecuteAsync(null);
            Log.Information("QA terazi etiket testi: geçerli → “{R}” (iyi={G})", scales.LabelResult, scales.LabelGood);
            var wrong = ScaleBarcode.WithCheckDigit("270010101250");
            // Keeps the first 12 characters and replaces the check digit d with (d + 1) mod 10, so
            // 9 becomes 0 and 4 becomes 5; only the check digit is wrong.
            scales.LabelCode = wrong[..12] + (char)('0' + (wrong[12] - '0' + 1) % 10);
            await scales.TestLabelCommand.ExecuteAsync(null);
            Log.Information("QA terazi etiket testi: kontrol hanesi hatalı → “{R}” (hata={B})",
                scales.LabelResult, scales.LabelBad);
            Snap(win, Path.Combine(dir, "46e-teraziler-etiket-testi.png"));

            await shell.GoAsync("sale");
            await Pump();
            // Clearing the cart first means the later basket log and the paid sale hold only rows
            // added by this scenario.
            sale.Items.Clear();
            var domates = sale.Tiles.First(t => t.Name == "Domates (kg)");
            // Applies the scenario, resets the guard, then applies the same scenario again before
            // waiting 400 ms and pumping; the label argument only names the step.
            async Task SimulateReadingAsync(string label, SimScaleScenario sc)
            { scaleHost.Simulator.Apply(sc); scaleHost.Guard.Reset(); scaleHost.Simulator.Apply(sc);
              await Task.Delay(400); await Pump(); }
            await SimulateReadingAsync("1,250 kg kararlı", SimScaleScenario.Kg1250);
            await SimulateReadingAsync("aynı tartım tekrar", SimScaleScenario.Repeat);
            await SimulateReadingAsync("kefe boş (0 kg)", SimScaleScenario.Empty);
            await SimulateReadingAsync("0,250 kg kararlı", SimScaleScenario.Kg0250);
            await SimulateReadingAsync("kararsız", SimScaleScenario.Unstable);
            await SimulateReadingAsync("bağlantı kopması", SimScaleScenario.Disconnected);
            await SimulateReadingAsync("bozuk veri", SimScaleScenario.Corrupt);
            // The order matters: the first 5 kg reading comes straight after a negative one with
            // no empty pan in between, and the second comes after the pan is emptied.
            await SimulateReadingAsync("eksi ağırlık", SimScaleScenario.Negative);
            await SimulateReadingAsync("eksi ağırlık sonrası 5 kg (kefe boş görülmedi)", SimScaleScenario.Kg5);
            await SimulateReadingAsync("kefe boşaltıldı", SimScaleScenario.Empty);
            await SimulateReadingAsync("5 kg kararlı", SimScaleScenario.Kg5);

            // With WeighConfirm false the scripted dialog declines the weigh prompt; it is set
            // back to true so later tile adds are accepted.
            dlg.WeighConfirm = false;
            scaleHost.Simulator.Apply(SimScaleScenario.Empty);
            await sale.AddTileCommand.ExecuteAsync(domates);
            await SimulateReadingAsync("kararlı ama kasiyer vazgeçti", SimScaleScenario.Kg0250);
            dlg.WeighConfirm = true;

            // The 2* search prefix sets a manual quantity, and the log notes the scale is not
            // read; the last row's quantity is logged with up to three decimals.
            sale.SearchText = "2*";
            await sale.AddTileCommand.ExecuteAsync(domates);
            Log.Information("QA tartım: elle miktar (2*) → teraziye bakılmadı: “{Msg}”; son satır {Qty}", sale.Message,
                sale.Items.Last().Quantity.ToString("0.###"));
            // A 13-digit label built with a valid check digit is submitted through the search box,
            // and the log calls it a 0,750 kg label.
            sale.SearchText = ScaleBarcode.WithCheckDigit("270010100750");
            await sale.SubmitCommand.ExecuteAsync(null);
            await Pump();
            Log.Information("QA tartım: etiket 0,750 kg okutuldu → “{Msg}”", sale.Message);
            Snap(win, Path.Combine(dir, "46f-satis-tartim-ve-etiket.png"));

            Log.Information("QA tartım sepeti: {Rows} · toplam {Total}",
                string.Join(" / ", sale.Items.Select(i => ItemSummary(i))), sale.Total);
            // Pays one cash payment equal to the cart total; a null result is logged as a warning
            // with the sale message.
            var paid = await sale.CompleteSaleAsync(
                [new CheckoutPayment(PaymentMethod.Cash, sale.Total, sale.Total, null)], null);
            if (paid != null)
            {
                // A new context from the factory, disposed after use, reads the saved lines for
                // this sale id with their weigh source, weighed kilograms and reference.
                await using (var read = await sp.GetRequiredService<IDbContextFactory<PosDbContext>>().CreateDbContextAsync())
                {
                    var lines = await read.SaleLines.Where(l => l.SaleId == paid.SaleId).ToListAsync();
                    Log.Information("QA tartım satışı #{Seq} {Total}: belge satırları {Lines}",
                        paid.ReceiptSeq, paid.Total, string.Join(" / ", lines
                            .Select(l => $"{l.ProductName} {l.Quantity:0.###} × {l.UnitPrice:N2} = {l.Total:N2} · kaynak {l.WeighSource} · tartılan {l.WeighedKg:0.###} kg · {l.WeighRef}")));
                }
            }
            else
            {
                Log.Warning("QA tartım satışı tamamlanamadı: {Msg}", sale.Message);
            }

            var catalog = sp.GetRequiredService<ICatalogService>();
            // Searches for Domates with a limit of 500 and takes the first kilogram product; if
            // there is none, First throws into the outer catch.
            var kgUrun = (await catalog.GetProductsAsync(new ProductFilter("Domates", null,
                false, false, false, 500))).First(x => x.Unit == UnitType.Kilogram);
            // Same empty, reset, stable order as SimulateReadingAsync, so the window opens on a stable reading.
            scaleHost.Simulator.Apply(SimScaleScenario.Empty);
            scaleHost.Guard.Reset();
            scaleHost.Simulator.Apply(SimScaleScenario.Kg1250);
            // Each weigh window gets a new session for the product, is owned by the main window,
            // and stays open 1400 ms before the screenshot.
            var wWin = new WeighWindow(scaleHost.Session(kgUrun)) { Owner = win };
            wWin.Show();
            await Task.Delay(1400); await Pump();
            Shots.Snap(wWin, Path.Combine(dir, "46g-tartim-penceresi-kararli.png"));
            wWin.Close();

            // This time the guard is not reset; the simulator is only switched to a disconnected
            // state before the second window opens.
            scaleHost.Simulator.Apply(SimScaleScenario.Disconnected);
            wWin = new WeighWindow(scaleHost.Session(kgUrun)) { Owner = win };
            wWin.Show();
            await Task.Delay(1400); await Pump();
            Shots.Snap(wWin, Path.Combine(dir, "46h-tartim-penceresi-baglanti-yok.png"));
            wWin.Close();

            scaleHost.Simulator.Apply(SimScaleScenario.Kg1250);
            await shell.GoAsync("manage"); await manage.OpenAsync("scales"); await Task.Delay(300);
            // Loops over a ToList copy because removing rows changes Scales; for each row it
            // reselects by Setup.Id and queues a true confirmation before RemoveCommand runs.
            foreach (var row in scales.Scales.ToList()) { scales.Selected = scales.Scales.First(r => r.Setup.Id == row.Setup.Id); dlg.Confirms.Enqueue(true); scales.RemoveCommand.Execute(null); }
            Log.Information("QA terazi: teraziler kaldırıldı → canlı tartım {State}",
                scaleHost.Current == null ? "kapalı" : "açık");
            // Returns to the sale screen, so the scenario ends where the other sale steps left
            // off.
            await shell.GoAsync("sale"); await Pump();
        }
        catch (Exception ex) { Log.Error(ex, "QA terazi senaryosu başarısız"); }
    }

    /// <summary>Günlük için sepet satırı: ad, miktar × birim fiyat = tutar ve tartım kaynağı.</summary>
    private static string ItemSummary(CartItemVM i) =>
        $"{i.Name} {i.Quantity:0.###} {i.UnitLabel} × {i.UnitPrice:N2} = {i.LineTotal:N2}" +
        (i.WeighText.Length > 0 ? " · " + i.WeighText : "");
}
