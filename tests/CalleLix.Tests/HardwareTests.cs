/*
 * Runs the hardware layer end to end without real devices: a receipt printed into a file target, a
 * drawer command sent over loopback TCP, a simulated and an emulated CAS scale, and the simulated
 * fiscal device. Each test builds its own objects, so no state is shared between tests. The file
 * and network tests clean up their own temp folder or listener in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalleLix.Application;
using CalleLix.Application.Fiscal;
using CalleLix.Domain;
using CalleLix.Hardware.Fiscal;
using CalleLix.Hardware.Printing;
using CalleLix.Hardware.Scale;

namespace CalleLix.Tests;

public class HardwareTests
{
    [Fact]
    public async Task Receipt_printed_to_a_file_target_lands_in_the_file_as_escpos()
    {
        // A new Guid in the folder name gives each run its own folder, and the finally block
        // removes it.
        var dir = Path.Combine(Path.GetTempPath(), "callelix-h5-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "fis-cikti");
        try
        {
            // The "FILE:" prefix sends the printer output to a file path. The test never creates
            // dir, so this passing relies on the print path creating the folder.
            await new WindowsReceiptPrinter().PrintAsync("TEST FISI\r\nToplam 12,50\r\n",
                new PosSettings { PrinterName = "FILE:" + path, CutPaper = true }, CancellationToken.None);

            var bytes = await File.ReadAllBytesAsync(path);
            // The output must start with this two-byte sequence, before any receipt text.
            Assert.Equal(new byte[] { 0x1B, 0x40 }, bytes[..2]);
            // The input's CRLF line ends appear as bare LF in the output. ASCII decoding is enough
            // because the sample text has only ASCII characters.
            Assert.Contains("TEST FISI\nToplam 12,50\n", Encoding.ASCII.GetString(bytes));
            // With CutPaper set, the last four bytes must be this sequence.
            Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, bytes[^4..]);
        }
        finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Drawer_kick_reaches_a_network_printer_byte_exact()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The reader runs alongside the send. CopyToAsync ends only when the sender closes the
            // connection, so the assertion also shows that SendAsync closes it.
            var received = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var ms = new MemoryStream();
                await client.GetStream().CopyToAsync(ms);
                return ms.ToArray();
            });
            var kick = DrawerCommand.Kick(0, 50, 500);

            await new PrinterTransport().SendAsync(PrinterTarget.Parse($"TCP:127.0.0.1:{port}"), kick, CancellationToken.None);

            // WaitAsync limits the wait to ten seconds, so a transport that hangs fails the test
            // instead of blocking it.
            Assert.Equal(kick, await received.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task Simulated_scale_reads_a_stable_weight_over_the_CAS_line()
    {
        var sim = new SimulatedScale();
        sim.Apply(SimScaleScenario.Kg1250);

        var r = await sim.ReadAsync(CancellationToken.None);

        Assert.Null(r.DeviceError);
        Assert.Equal(1.250m, r.Kg);
        Assert.True(r.Stable);
    }

    [Fact]
    public async Task Cas_scale_marks_unstable_refuses_a_corrupt_frame_and_times_out_on_silence()
    {
        var emu = new CasSw2Emulator { Kg = -0.120m, Stable = false };
        // The 300 ms response timeout keeps the silence case short. Request mode means each
        // ReadAsync asks the emulator for a fresh frame.
        var scale = new CasSw2Scale(new LoopbackTransport(emu.Respond), "t", ScaleReadMode.Request,
            WatchdogSeconds: 3, ResponseTimeoutMs: 300, StreamTransport: null, DedupeOnRead: true);

        var unstable = await scale.ReadAsync(CancellationToken.None);
        // A negative, unstable weight is still a valid reading: the value comes through with
        // Stable false and no error.
        Assert.Equal((-0.120m, false, (string?)null), (unstable.Kg, unstable.Stable, unstable.DeviceError));

        emu.Corrupt = true;
        var corrupt = await scale.ReadAsync(CancellationToken.None);
        // A corrupt frame fails the BCC check and yields an error instead of a weight. LastRaw
        // still holds the received frame, with its control bytes written as bracketed names.
        Assert.Contains("BCC", corrupt.DeviceError);
        Assert.StartsWith("<ACK><SOH><STX>U-00.120KG", scale.LastRaw);

        emu.Silent = true;
        // A silent device makes the read return a timeout error once the response timeout passes,
        // rather than wait forever.
        Assert.Contains("yanıt vermedi", (await scale.ReadAsync(CancellationToken.None)).DeviceError);
    }

    [Fact]
    public async Task Declined_card_on_the_simulated_fiscal_device_is_definitely_not_charged()
    {
        var provider = new FiscalDeviceProvider(() => true);
        var device = provider.Resolve(new PosSettings { FiscalBrand = FiscalDeviceProvider.SimulatorBrand });
        // The scenario is set on provider.Simulator after Resolve, and the charge count is read
        // there too. The test therefore relies on Resolve returning that same simulator for
        // SimulatorBrand.
        provider.Simulator.Scenario = SimScenario.CardDeclined;
        // One line of 1 × 10, paid in full by integrated card, so the total is 10.
        var req = new FiscalSaleRequest(Guid.NewGuid(), [new FiscalLine("Ekmek", 1, 10m, 1, 10m)],
            [new FiscalPayment(PaymentMethod.CardIntegrated, 10m)], 10m);

        var res = await device.SubmitSaleAsync(req, _ => Task.CompletedTask, CancellationToken.None);

        Assert.Equal(DeviceResultKind.Declined, res.Kind);
        Assert.True(res.IsDefinitelyNotCharged);
        Assert.Equal(0, provider.Simulator.ChargeCount);
    }

    [Fact]
    public async Task Retrying_a_sale_whose_receipt_is_still_open_on_the_simulated_device_does_not_charge_again()
    {
        var sim = new SimulatedFiscalAdapter { Scenario = SimScenario.FiscalError };
        var req = new FiscalSaleRequest(Guid.NewGuid(), [new FiscalLine("Ekmek", 1, 10m, 1, 10m)],
            [new FiscalPayment(PaymentMethod.CardIntegrated, 10m)], 10m);
        // The first attempt fails under FiscalError and leaves the receipt open on the device.
        await sim.SubmitSaleAsync(req, _ => Task.CompletedTask, CancellationToken.None);
        sim.Scenario = SimScenario.Success;

        // The retry resubmits the very same request, including its sale Guid, after the scenario
        // is switched to Success.
        var retry = await sim.SubmitSaleAsync(req, _ => Task.CompletedTask, CancellationToken.None);

        // The retry reports Unknown and the charge count stays at 1, so the open receipt is not
        // charged a second time.
        Assert.Equal((DeviceResultKind.Unknown, 1), (retry.Kind, sim.ChargeCount));
    }
}
