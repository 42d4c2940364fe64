/*
 * Runs a scripted hardware check against a fake ESC/POS network printer on loopback and logs what
 * each step produced. HardwareScenarioAsync starts the listener and points the device settings at
 * it. It then drives the devices view model (save, status query, test print, drawer) and the
 * quick-sale view model (cash, card, then cash with the printer gone). FakePrinterAsync runs in
 * the background: it appends every received byte to a shared list and answers status queries with
 * the current cover byte, and the scenario reads that list under a lock to see which commands
 * arrived. Cleanup restores this machine's printer name and turns the cash-drawer option off.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalleLix.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CalleLix.Desktop;

internal static partial class Shots
{
    /// <summary>
    /// Any exception in the steps is logged and the remaining steps are skipped, while the finally
    /// block still cancels and stops the fake printer. Order matters: the fake printer must be
    /// saved as the target before any status query, print or sale can reach it.
    /// </summary>
    private static async Task HardwareScenarioAsync(IServiceProvider sp, ShellViewModel shell, MainWindow win, string dir, QuickSaleViewModel sale)
    {
        // Holds the bytes the fake printer receives; connection tasks write to it and this method
        // reads it, so every access goes through lock(bin).
        var bin = new System.Collections.Generic.List<byte>();
        // The fake printer reads this through the closure () => cover on each status query, so
        // reassigning it below changes the next reply without restarting anything.
        var cover = 0x12;                                                 // kapak kapalı durum baytı
        var stop = new CancellationTokenSource();

        // Port 0 lets the OS pick a free port; the real number is read back after Start.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);

        int ByteCount()
        {
            lock (bin) return bin.Count;
        }

        // Naive sliding search over the recorded bytes; for a 4-byte pattern and 10 received bytes
        // it tries start offsets 0 through 6. An empty pattern matches at offset 0 and returns
        // true.
        bool HasBytes(byte[] pattern)
        {
            lock (bin)
            {
                for (var i = 0; i + pattern.Length <= bin.Count; i++)
                {
                    var match = true;
                    for (var j = 0; j < pattern.Length && match; j++)
                        match = bin[i + j] == pattern[j];
                    if (match) return true;
                }
                return false;
            }
        }

        try
        {
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            // Started without awaiting; it ends when stop is cancelled or the listener is stopped.
            _ = Task.Run(() => FakePrinterAsync(listener, bin, () => cover, stop.Token));  // sahte ağ yazıcısı

            var settingsSvc = sp.GetRequiredService<CalleLix.Application.ISettingsService>();
            // Saving the fake printer below overwrites PrinterName, so the earlier value is kept
            // here for the cleanup step.
            var keptPrinter = (await settingsSvc.GetAsync()).PrinterName;   // bu bilgisayarın yazıcısı saklanır

            var manage = sp.GetRequiredService<ManageViewModel>();
            var vm = manage.Devices;
            await shell.GoAsync("manage");
            await manage.OpenAsync("devices");
            // The delay and Pump come before reading vm.Devices so the section has opened before
            // its rows are logged.
            await Task.Delay(500);
            await Pump();

            Log.Information("QA donanım: bölüm açıldı → cihazlar: {Rows}",
                string.Join(" | ", vm.Devices.Select(r => $"{r.Name}: {r.State} (gerçek cihazda: {r.Verified})")));

            // IP boşken kaydet: hata beklenir
            vm.Connection = CalleLix.Application.PrinterConnection.Tcp;
            vm.Host = "";
            await vm.SaveCommand.ExecuteAsync(null);
            Log.Information("QA donanım: IP boşken kaydet → “{Status}” (hata={Err})", vm.Status, vm.StatusError);

            // Sahte ağ yazıcısına yönlendirip kaydet
            vm.Host = "127.0.0.1";
            // Uses the free port the listener was given.
            vm.Port = port.ToString();
            vm.OpenDrawerOnCash = true;                                      // nakit satışta çekmece açılır
            await vm.SaveCommand.ExecuteAsync(null);
            string saveStatus = vm.Status;
            var settingsForQueue = await settingsSvc.GetAsync();
            Log.Information("QA donanım: sahte ağ yazıcısı 127.0.0.1:{Port} kaydedildi → “{Status}”; ayar {Printer}",
                port, saveStatus, settingsForQueue.PrinterName);

            await vm.QueryStatusCommand.ExecuteAsync(null);
            Log.Information("QA donanım: durum sorgusu → “{Status}” (hazır={Good})", vm.PrinterStatus, vm.PrinterStatusGood);

            // Test fişi: giden bayt sayısı ve kesici komutu
            int before = ByteCount();
            await vm.TestPrintCommand.ExecuteAsync(null);
            // Bytes arrive on another task, so a short wait comes before counting; without it the
            // count could come out low.
            await Task.Delay(300);
            Log.Information("QA donanım: test fişi → “{Status}”; yazıcıya {Bytes} bayt gitti, kesici komutu var={Cut}",
                vm.Status, ByteCount() - before, HasBytes(new byte[] { 0x1D, 0x56, 0x42, 0x00 }));

            // Çekmece: ESC p gönderilir, açılış kaydedilip raporlanır
            await vm.OpenDrawerCommand.ExecuteAsync(null);
            await Task.Delay(200);
            Log.Information("QA donanım: çekmece testi → “{Status}”; ESC p alındı={Kick}; son açılışlar: {Hist}",
                vm.DrawerStatus, HasBytes(CalleLix.Application.DrawerCommand.Kick(0, 50, 500)),
                string.Join(" / ", vm.DrawerHistory.Select(h => $"{h.User} · {h.Reason} · {(h.Ok ? "açıldı" : "açılamadı")}")));

            // Kapak açık: durum sorunlu görünmeli
            cover = 0x16;
            await vm.QueryStatusCommand.ExecuteAsync(null);
            Log.Information("QA donanım: kapak açıkken durum → “{Status}” (sorunlu={Bad})", vm.PrinterStatus, vm.PrinterStatusBad);
            // Restored at once so later status replies report ready again.
            cover = 0x12;

            await Pump();
            Snap(win, Path.Combine(dir, "45-donanim.png"));

            // Satış ekranı: barkod → nakit ödeme çekmeceyi açıyor mu
            await shell.GoAsync("sale");
            await Pump();
            // Clearing the list means HasBytes below sees only bytes sent from here on, not the
            // drawer test's ESC p.
            lock (bin) bin.Clear();
            sale.SearchText = "8690000000059";
            await sale.SubmitCommand.ExecuteAsync(null);
            // The cast assumes the registered IDialogs is ScriptedDialogs; if not, it throws and
            // the catch logs the failure.
            var scripted = (ScriptedDialogs)sp.GetRequiredService<CalleLix.Desktop.Services.IDialogs>();
            // Queued before PayCommand runs; the cash tendered equals sale.Total, so no change is
            // due.
            scripted.Pays.Enqueue(new[] { new CalleLix.Application.CheckoutPayment(CalleLix.Domain.PaymentMethod.Cash, sale.Total, sale.Total, null) });
            await sale.PayCommand.ExecuteAsync("Cash");
            await Task.Delay(400);
            await Pump();
            Log.Information("QA donanım: nakit satış → “{Msg}”; çekmece otomatik açıldı (ESC p alındı)={Kick}",
                sale.Message, HasBytes(CalleLix.Application.DrawerCommand.Kick(0, 50, 500)));

            // Kart: çekmece açılmamalı
            lock (bin) bin.Clear();
            sale.SearchText = "8690000000059";
            await sale.SubmitCommand.ExecuteAsync(null);
            // Card payment with zero cash tendered; the check passes only if no ESC p arrives.
            scripted.Pays.Enqueue(new[] { new CalleLix.Application.CheckoutPayment(CalleLix.Domain.PaymentMethod.CardExternalManual, sale.Total, 0m, null) });
            await sale.PayCommand.ExecuteAsync("Card");
            await Task.Delay(400);
            await Pump();
            Log.Information("QA donanım: kart satış → çekmece açılmadı={NoKick}", !HasBytes(CalleLix.Application.DrawerCommand.Kick(0, 50, 500)));

            // Yazıcı kapalıyken nakit satış: uyarı ve sepetin durumu raporlanır
            stop.Cancel();
            listener.Stop();
            await Task.Delay(200);
            sale.SearchText = "8690000000059";
            await sale.SubmitCommand.ExecuteAsync(null);
            scripted.Pays.Enqueue(new[] { new CalleLix.Application.CheckoutPayment(CalleLix.Domain.PaymentMethod.Cash, sale.Total, sale.Total, null) });
            await sale.PayCommand.ExecuteAsync("Cash");
            await Task.Delay(400);
            await Pump();
            Log.Information("QA donanım: yazıcı kapalıyken nakit satış → “{Msg}” (hata={Err}); sepet boşaldı={Empty}",
                sale.Message, sale.MessageIsError, sale.Items.Count == 0);

            // Temizlik: bu bilgisayarın yazıcısı geri, çekmece testi kapalı
            // with copies the record, so the edits don't change the instance the service returned.
            var loc = await settingsSvc.GetAsync() with { PrinterName = keptPrinter, OpenDrawerOnCash = false };
            // Saved under the current session's id.
            await settingsSvc.SaveAsync(loc, shell.Session.Id);
            await sp.GetRequiredService<CalleLix.Application.IPrintService>().ProcessPendingAsync();   // bekleyen fişler işlenir
        }
        catch (Exception ex)
        {
            Log.Error(ex, "QA donanım senaryosu başarısız");
        }
        finally
        {
            // The listener may already be stopped from the offline step; an exception from a
            // second Stop is ignored.
            stop.Cancel();              // sahte yazıcı kapatılır
            try { listener.Stop(); } catch { }
        }
    }

    /// <summary>
    /// Sahte ESC/POS ağ yazıcısı: gelen her baytı <paramref name="bin"/>'e ekler ve DLE EOT n durum
    /// sorularını yanıtlar (n=2 kapak baytı <paramref name="cover"/>'dan, diğerleri "hazır" 0x12).
    /// İptal edilene ya da dinleyici durdurulana kadar bağlantı kabul eder.
    /// </summary>
    private static async Task FakePrinterAsync(System.Net.Sockets.TcpListener listener,
        System.Collections.Generic.List<byte> bin, Func<int> cover, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Passing ct makes a pending accept throw on cancellation, which the outer catch
                // absorbs.
                var client = await listener.AcceptTcpClientAsync(ct);
                // Each connection is read in its own task, so the loop can accept the next client
                // meanwhile.
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        var buf = new byte[4096];
                        // The last two bytes seen are carried across reads, so a DLE EOT split
                        // between two reads still gets a reply.
                        int prev2 = -1, prev1 = -1;
                        try
                        {
                            int n;
                            // A read of 0 bytes means the peer closed; IO, socket and cancellation
                            // exceptions are swallowed too, ending only this connection.
                            while ((n = await stream.ReadAsync(buf, ct)) > 0)
                            {
                                // The whole chunk is recorded, including the status-query bytes
                                // themselves.
                                lock (bin) bin.AddRange(buf.Take(n));
                                for (var i = 0; i < n; i++)
                                {
                                    // When the two bytes before buf[i] were 0x10 0x04, buf[i] is
                                    // the query's n; for example, 10 04 02 gets cover() back and
                                    // 10 04 01 gets 0x12.
                                    if (prev2 == 0x10 && prev1 == 0x04)
                                        await stream.WriteAsync(new[] { buf[i] == 2 ? (byte)cover() : (byte)0x12 }, ct);
                                    prev2 = prev1; prev1 = buf[i];
                                }
                            }
                        }
                        catch (Exception ex) when (ex is IOException or OperationCanceledException
                                                       or System.Net.Sockets.SocketException) { }
                    }
                }, ct);
            }
        }
        // Stopping the listener or cancelling ends the accept loop.
        catch (Exception ex) when (ex is OperationCanceledException or System.Net.Sockets.SocketException
                                       or ObjectDisposedException) { }
    }
}
