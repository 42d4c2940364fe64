/*
 * Sends ready-made bytes to a printer and asks receipt printers for their state, choosing the
 * route from the target's connection kind. SendAsync appends to a file, writes raw over TCP,
 * writes to a serial port, or hands the bytes to the Windows spooler as a RAW job; the blocking
 * serial and spooler work runs on Task.Run. TCP and serial share the open helpers ConnectAsync and
 * OpenSerial, which turn open failures into PosException with a readable message. QueryStatusAsync
 * sends the ESC/POS DLE EOT queries n=1, 2 and 4 over TCP or serial and hands the three reply
 * bytes to Interpret. File and Windows queue targets get only an informational Unknown status.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CalleLix.Application;

namespace CalleLix.Hardware.Printing;

/// <summary>
/// Hazır baytları <see cref="PrinterTarget"/>'ın gösterdiği yere gönderir: dosya, ağ yazıcısı (ham TCP),
/// seri/USB (COM) veya Windows yazıcı kuyruğu (RAW). Biçimlendirme yapmaz.
/// </summary>
public sealed class PrinterTransport : IPrinterTransport
{
    /// <summary>
    /// ConnectTimeoutMs limits only the TCP connect. SendTimeoutMs covers the TCP write and flush
    /// and is also the serial write timeout. StatusTimeoutMs bounds the wait for each status reply
    /// byte, over TCP and as the serial read timeout.
    /// </summary>
    private const int ConnectTimeoutMs = 5000;
    private const int SendTimeoutMs = 15000;
    private const int StatusTimeoutMs = 2000;

    /// <summary>
    /// Connection kinds with no case here, such as None, fall to the default branch and throw a
    /// PosException asking the user to pick a printer.
    /// </summary>
    public async Task SendAsync(PrinterTarget target, byte[] data, CancellationToken ct)
    {
        switch (target.Connection)
        {
            case PrinterConnection.File:
                await WriteFileAsync(target.Name, data, ct);
                break;
            case PrinterConnection.Tcp:
                await SendTcpAsync(target, data, ct);
                break;
            case PrinterConnection.Serial:
                // The token passed to Task.Run only stops work that has not started yet; a serial
                // write or spooler job already running finishes before the await returns.
                await Task.Run(() => SendSerial(target, data), ct);
                break;
            case PrinterConnection.WindowsQueue:
                // Checking the OS first gives non-Windows hosts a readable PosException that names
                // the other target kinds, before any winspool.drv call is attempted.
                if (!OperatingSystem.IsWindows())
                    throw new PosException($"“{target.Name}” bir Windows yazıcı kuyruğu adı; bu işletim sisteminde Windows kuyruğu yok. TCP:, COM veya FILE: hedefi seçin.");
                await Task.Run(() => Spooler.PrintRaw(target.Name, data), ct);
                break;
            default:
                throw new PosException("Yazıcı seçilmedi. Ayarlar > Cihazlar bölümünden yazıcıyı seçin.");
        }
    }

    /// <summary>
    /// An existing folder gets a new file per job; any other path is appended to, so several
    /// receipts can be read back from one file.
    /// </summary>
    private static async Task WriteFileAsync(string path, byte[] data, CancellationToken ct)
    {
        // A blank or whitespace path is rejected before touching the file system.
        if (string.IsNullOrWhiteSpace(path)) throw new PosException("Çıktı dosyasının yolu boş.");
        // A folder gets a file named from local time down to milliseconds with a .bin extension.
        // For any other path, its parent folder is created first when the full path has one.
        if (Directory.Exists(path)) path = Path.Combine(path, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.bin");
        else if (Path.GetDirectoryName(Path.GetFullPath(path)) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
        // Append creates the file when it does not exist; FileShare.Read lets another process read
        // the file while this job writes to it.
        await using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        await fs.WriteAsync(data, ct);
    }

    /// <summary>
    /// The caller owns and must dispose the returned client. The linked token adds the 5 s connect
    /// limit to the caller's token; the when filter separates the two, so only the local timeout
    /// becomes a PosException and a cancel by the caller propagates as OperationCanceledException.
    /// </summary>
    private static async Task<TcpClient> ConnectAsync(PrinterTarget t, CancellationToken ct)
    {
        var client = new TcpClient { NoDelay = true };
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ConnectTimeoutMs);
        try
        {
            await client.ConnectAsync(t.Host, t.Port, cts.Token);
            return client;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The client is never returned on this path, so it is disposed here.
            client.Dispose();
            throw new PosException($"Ağ yazıcısına bağlanılamadı ({t.Host}:{t.Port}): zaman aşımı.");
        }
        catch (SocketException ex)
        {
            client.Dispose();
            throw new PosException($"Ağ yazıcısına bağlanılamadı ({t.Host}:{t.Port}): {ex.Message}");
        }
    }

    /// <summary>
    /// The 15 s send window starts only after the connect succeeds, so one job can take up to about
    /// 20 s before timing out.
    /// </summary>
    private static async Task SendTcpAsync(PrinterTarget t, byte[] data, CancellationToken ct)
    {
        using var client = await ConnectAsync(t, ct);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(SendTimeoutMs);
        try
        {
            var stream = client.GetStream();
            await stream.WriteAsync(data, cts.Token);
            await stream.FlushAsync(cts.Token);
            // Closing the sending side first lets the printer see the end of the job before the
            // socket goes away.
            client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the local send timeout lands here; a cancel by the caller passes through
            // unchanged.
            throw new PosException($"Ağ yazıcısı ({t.Host}:{t.Port}) veriyi zamanında almadı.");
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            throw new PosException($"Ağ yazıcısına gönderilemedi ({t.Host}:{t.Port}): {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the port as 8N1 at the target's baud rate. If Open throws, the port is disposed before
    /// the PosException so its handle is not left behind; on success the caller owns the open port.
    /// </summary>
    private static SerialPort OpenSerial(PrinterTarget t)
    {
        var port = new SerialPort(t.Name, t.BaudRate, Parity.None, 8, StopBits.One)
        {
            WriteTimeout = SendTimeoutMs,
            ReadTimeout = StatusTimeoutMs,
        };
        try { port.Open(); return port; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            port.Dispose();
            throw new PosException($"{t.Name} açılamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// A write longer than the 15 s WriteTimeout raises TimeoutException, reported as PosException;
    /// the using block closes the port on success and failure alike.
    /// </summary>
    private static void SendSerial(PrinterTarget t, byte[] data)
    {
        using var port = OpenSerial(t);
        try { port.Write(data, 0, data.Length); }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            throw new PosException($"{t.Name} üzerinden gönderilemedi: {ex.Message}");
        }
    }

    // ---------------------------------------------------------------- durum

    public async Task<PrinterStatus> QueryStatusAsync(PrinterTarget target, CancellationToken ct)
    {
        // Connect and I/O failures are returned as PrinterStatus.Unknown with a message rather
        // than thrown, so a status check can run without breaking the caller.
        switch (target.Connection)
        {
            case PrinterConnection.Tcp:
                try
                {
                    using var client = await ConnectAsync(target, ct);
                    var stream = client.GetStream();
                    // The one-byte buffer is shared by all three Ask calls, which works because
                    // each call is awaited before the next starts.
                    var one = new byte[1];
                    // Ask writes DLE EOT n (0x10 0x04 n) with the caller's token, then waits at
                    // most 2 s for one reply byte. A timeout or a zero-byte read yields null
                    // instead of an error.
                    async Task<byte?> Ask(byte n)
                    {
                        await stream.WriteAsync(new byte[] { 0x10, 0x04, n }, ct);
                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        cts.CancelAfter(StatusTimeoutMs);
                        try { return await stream.ReadAsync(one, cts.Token) == 1 ? one[0] : null; }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
                    }
                    // Arguments evaluate left to right, so the queries go out in the order 1, 2,
                    // 4, each waiting for its reply before the next.
                    return Interpret(await Ask(1), await Ask(2), await Ask(4));
                }
                catch (PosException ex) { return PrinterStatus.Unknown(ex.Message); }
                catch (Exception ex) when (ex is IOException or SocketException)
                {
                    return PrinterStatus.Unknown($"Ağ yazıcısıyla bağlantı koptu: {ex.Message}");
                }
            case PrinterConnection.Serial:
                // The serial variant runs on a thread-pool thread; ReadTimeout makes ReadByte
                // throw TimeoutException after 2 s, and Ask turns that into null for that query.
                return await Task.Run(() =>
                {
                    try
                    {
                        using var port = OpenSerial(target);
                        byte? Ask(byte n)
                        {
                            port.Write(new byte[] { 0x10, 0x04, n }, 0, 3);
                            try { return (byte)port.ReadByte(); }
                            catch (TimeoutException) { return null; }
                        }
                        return Interpret(Ask(1), Ask(2), Ask(4));
                    }
                    catch (PosException ex) { return PrinterStatus.Unknown(ex.Message); }
                    catch (Exception ex) when (ex is IOException or TimeoutException)
                    {
                        return PrinterStatus.Unknown($"{target.Name}: {ex.Message}");
                    }
                }, ct);
            // A file has no device to ask, so the status only names the path.
            case PrinterConnection.File:
                return PrinterStatus.Unknown($"Çıktı dosyası: {target.Name}");
            case PrinterConnection.WindowsQueue:
                if (!OperatingSystem.IsWindows())
                    return PrinterStatus.Unknown("Windows yazıcı kuyruğu bu işletim sisteminde yok.");
                // Only checks, ignoring case, that the name is among the installed printers; both
                // branches return Unknown because this route reads no paper or cover state.
                return WindowsPrinters().Contains(target.Name, StringComparer.OrdinalIgnoreCase)
                    ? PrinterStatus.Unknown($"“{target.Name}” Windows'ta kurulu.")
                    : PrinterStatus.Unknown($"“{target.Name}” adlı Windows yazıcısı bulunamadı.");
            default:
                return PrinterStatus.Unknown("Yazıcı seçilmedi.");
        }
    }

    /// <summary>
    /// ESC/POS DLE EOT replies: n=1 printer status (bit 3 offline), n=2 offline cause (bit 2 cover
    /// open, bit 5 stopped at paper end), n=4 roll sensor (bits 2–3 near end, bits 5–6 paper end).
    /// A status byte always has bits 1 and 4 set and bits 0 and 7 clear.
    /// </summary>
    private static PrinterStatus Interpret(byte? s1, byte? s2, byte? s4)
    {
        // Masking with 0x93 keeps bits 0, 1, 4 and 7; the result must be 0x12. Example: 0x16
        // passes with bit 3 clear, so online; 0x1E also passes but has bit 3 set, so offline; 0x00
        // fails.
        static bool Valid(byte? b) => b is { } v && (v & 0x93) == 0x12;
        // Only the first reply is required; an invalid or missing reply to n=2 or n=4 just leaves
        // the flags that depend on it false.
        if (!Valid(s1)) return PrinterStatus.Unknown(s1 is null ? "Yazıcı durum sorusuna yanıt vermedi." : $"Yazıcının durum yanıtı anlaşılamadı (0x{s1:X2}).");
        bool online = (s1!.Value & 0x08) == 0;
        bool cover = Valid(s2) && (s2!.Value & 0x04) != 0;
        // Paper end comes from either reply. Example: s4 = 0x72 passes Valid, 0x72 & 0x60 = 0x60
        // marks paper out, and 0x72 & 0x0C = 0 leaves near end false.
        bool paperOut = (Valid(s2) && (s2!.Value & 0x20) != 0) || (Valid(s4) && (s4!.Value & 0x60) != 0);
        bool nearEnd = Valid(s4) && (s4!.Value & 0x0C) != 0;
        // The message follows a fixed priority: cover, then paper out, then offline, then ready; a
        // printer that is offline with the cover open reports only the cover.
        var msg = cover ? "Yazıcı kapağı açık."
            : paperOut ? "Kâğıt bitti."
            : !online ? "Yazıcı çevrim dışı."
            : "Yazıcı hazır.";
        // The near-end note is added only while paper is not already out, giving for example
        // "Yazıcı hazır. Kâğıt azaldı.".
        if (nearEnd && !paperOut) msg += " Kâğıt azaldı.";
        return new PrinterStatus(true, online, cover, paperOut, nearEnd, msg);
    }

    // ---------------------------------------------------------------- listeler

    /// <summary>Kurulu Windows yazıcıları; Windows dışında boş.</summary>
    public static IReadOnlyList<string> WindowsPrinters()
    {
        // Non-Windows systems and Windows versions older than 6.1 get an empty list.
        if (!OperatingSystem.IsWindowsVersionAtLeast(6, 1)) return [];
        // A Win32Exception while enumerating printers also yields an empty list instead of an
        // error.
        try { return System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToList(); }
        catch (Win32Exception) { return []; }
    }

    /// <summary>Bilgisayardaki seri portlar, COM2 COM10'dan önce gelecek şekilde.</summary>
    public static IReadOnlyList<string> SerialPorts() =>
        SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p.Length).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>winspool.drv üzerinden RAW (sürücüye dokunmadan) baskı.</summary>
    private static class Spooler
    {
        /// <summary>
        /// Passed by reference as the native DOC_INFO_1, so the field order must stay document
        /// name, output file, datatype. A null output file sends the job to the printer, and "RAW"
        /// makes the spooler pass the bytes through unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo1
        {
            public string pDocName = "CalleLix fiş";
            public string? pOutputFile;
            public string pDatatype = "RAW";
        }

        /// <summary>
        /// SetLastError = true on every import lets Marshal.GetLastWin32Error in Fail read the
        /// error code of the call that failed.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo1 info);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);

        /// <summary>
        /// The calls must run in the order open, start document, start page, write, end page, end
        /// document, close. The nested finally blocks run EndDocPrinter and ClosePrinter even when
        /// a later step throws. Fail reads the last error, so it has to be built right after the
        /// failing call, before another native call replaces that code.
        /// </summary>
        public static void PrintRaw(string printer, byte[] data)
        {
            static PosException Fail(string what, string printer) =>
                new($"Windows yazıcısı “{printer}”: {what} ({new Win32Exception(Marshal.GetLastWin32Error()).Message})");

            // Failing here throws before the try, so ClosePrinter is not called for a handle that
            // was never obtained.
            if (!OpenPrinter(printer, out var h, IntPtr.Zero)) throw Fail("açılamadı", printer);
            try
            {
                if (StartDocPrinter(h, 1, new DocInfo1()) == 0) throw Fail("belge başlatılamadı", printer);
                try
                {
                    if (!StartPagePrinter(h)) throw Fail("sayfa başlatılamadı", printer);
                    bool ok = WritePrinter(h, data, data.Length, out int written);
                    // The page is ended before the write result is checked, so it gets closed even
                    // after a short write; EndPagePrinter's own result is not checked.
                    EndPagePrinter(h);
                    // A partial write reports both counts, for example 120/512 bytes written.
                    if (!ok || written != data.Length) throw Fail($"{written}/{data.Length} bayt yazılabildi", printer);
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }
    }
}
