using System.Globalization;
using System.Net.Sockets;
using System.Text;
using CalleLix.Application;

namespace CalleLix.Hardware.Scale;

/// <summary>
/// CAS SW-II PC iletişim kipi (9600 8N1). İstek kipinde: PC ENQ → terazi ACK → PC DC1 → terazi 15 baytlık
/// çerçeve: SOH STX STA SIGN W5..W0 UN1 UN2 BCC ETX EOT. STA 'S' kararlı / 'U' kararsız; SIGN '-' veya boşluk;
/// W5..W0 ondalık noktalı ASCII ağırlık; birim "KG" veya "LB"; BCC = STA..UN2 baytlarının XOR'u.
/// Akış kipinde aynı çerçeveyi terazi kendisi gönderir.
/// </summary>
public sealed class CasSw2Scale : IWeighingScale, IAsyncDisposable
{
    internal const byte SOH = 0x01, STX = 0x02, ETX = 0x03, EOT = 0x04, ENQ = 0x05, ACK = 0x06, DC1 = 0x11, NAK = 0x15;
    internal const int FrameLength = 15;

    private readonly ScaleReadMode _mode;
    private readonly int _watchdogSeconds;
    private readonly int _timeoutMs;
    private readonly IScaleTransport? _stream;
    private readonly bool _dedupe;
    // One exchange at a time: two readers interleaving ENQ/DC1 on one line would mix their frames.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTime _lastGoodUtc = DateTime.UtcNow;

    /// <param name="WatchdogSeconds">Bu kadar saniye geçerli çerçeve gelmezse hat kapatılır, sonraki okuma yeniden açar.</param>
    /// <param name="ResponseTimeoutMs">Bir okumanın en uzun bekleme süresi.</param>
    /// <param name="StreamTransport">Akış kipinde çerçevelerin geldiği ayrı hat; null ise <paramref name="transport"/>.</param>
    /// <param name="DedupeOnRead">Okumadan önce hatta bekleyen eski baytları atar: geç gelmiş bir yanıt yeni okuma sanılmaz.</param>
    public CasSw2Scale(IScaleTransport transport, string name, ScaleReadMode mode = ScaleReadMode.Request,
        int WatchdogSeconds = 3, int ResponseTimeoutMs = 1200, IScaleTransport? StreamTransport = null, bool DedupeOnRead = true)
    {
        Transport = transport;
        Name = name;
        _mode = mode;
        _watchdogSeconds = WatchdogSeconds;
        _timeoutMs = ResponseTimeoutMs;
        _stream = StreamTransport;
        _dedupe = DedupeOnRead;
    }

    public IScaleTransport Transport { get; }
    public string Name { get; }
    public bool IsSimulator => false;

    /// <summary>Hattan son okunan baytlar, denetim karakterleri &lt;SOH&gt; biçiminde.</summary>
    public string LastRaw { get; private set; } = "";

    public async Task<WeightReading> ReadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var link = _mode == ScaleReadMode.Stream ? _stream ?? Transport : Transport;
            // A streaming scale may send only when the weight settles, so it gets at least the
            // watchdog period.
            int wait = _mode == ScaleReadMode.Stream ? Math.Max(_timeoutMs, _watchdogSeconds * 1000) : _timeoutMs;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(wait);
            var seen = new List<byte>();
            try
            {
                if (!link.IsOpen) await link.OpenAsync(cts.Token);
                if (_dedupe) link.DiscardInput();
                if (_mode == ScaleReadMode.Request)
                {
                    await link.WriteAsync([ENQ], cts.Token);
                    byte b = await ReadByteAsync(link, seen, cts.Token);
                    if (b == NAK) return Fail("Terazi hazır değil (NAK).");
                    if (b != ACK) return Fail($"Terazi ENQ'ya ACK yerine 0x{b:X2} gönderdi.");
                    await link.WriteAsync([DC1], cts.Token);
                }
                var frame = await ReadFrameAsync(link, seen, cts.Token);
                var (reading, error) = Parse(frame, DateTime.UtcNow);
                if (error is not null) return Fail(error);
                _lastGoodUtc = DateTime.UtcNow;
                return reading!;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return Fail($"Terazi {wait} ms içinde yanıt vermedi.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                           or SocketException or TimeoutException or ArgumentException)
            {
                return Fail($"Terazi bağlantısı ({link.Describe}): {ex.Message}");
            }
            finally
            {
                if (seen.Count > 0) LastRaw = Show(seen);
            }

            WeightReading Fail(string message)
            {
                // Watchdog: after a long run without a good frame the line is closed so the next
                // read opens it afresh (unplugged USB adapter, dropped converter link).
                if (_watchdogSeconds > 0 && DateTime.UtcNow - _lastGoodUtc >= TimeSpan.FromSeconds(_watchdogSeconds))
                {
                    link.Close();
                    _lastGoodUtc = DateTime.UtcNow;
                }
                return WeightReading.Failed(message, DateTime.UtcNow);
            }
        }
        finally { _gate.Release(); }
    }

    private static async Task<byte> ReadByteAsync(IScaleTransport link, List<byte> seen, CancellationToken ct)
    {
        var one = new byte[1];
        if (await link.ReadAsync(one, ct) == 0) throw new IOException("Bağlantı kapandı.");
        seen.Add(one[0]);
        return one[0];
    }

    /// <summary>Bytes before SOH STX are skipped, so a read that starts mid-frame syncs on the next frame.</summary>
    private static async Task<byte[]> ReadFrameAsync(IScaleTransport link, List<byte> seen, CancellationToken ct)
    {
        var buf = new List<byte>(FrameLength);
        while (true)
        {
            buf.Add(await ReadByteAsync(link, seen, ct));
            while (buf.Count > 0 && (buf[0] != SOH || (buf.Count > 1 && buf[1] != STX))) buf.RemoveAt(0);
            if (buf.Count == FrameLength) return [.. buf];
        }
    }

    internal static byte Bcc(ReadOnlySpan<byte> frame)
    {
        byte x = 0;
        foreach (var b in frame[2..12]) x ^= b;
        return x;
    }

    /// <summary>15 baytlık DC1 çerçevesini okur; bozuksa hata metni döner.</summary>
    internal static (WeightReading? Reading, string? Error) Parse(byte[] f, DateTime nowUtc)
    {
        if (f.Length != FrameLength || f[0] != SOH || f[1] != STX || f[13] != ETX || f[14] != EOT)
            return (null, "Bozuk veri: çerçeve biçimi tanınmadı.");
        if (Bcc(f) != f[12]) return (null, "Bozuk veri: BCC denetimi tutmadı.");
        bool stable;
        if (f[2] == (byte)'S') stable = true;
        else if (f[2] == (byte)'U') stable = false;
        else return (null, $"Bozuk veri: bilinmeyen durum baytı 0x{f[2]:X2}.");
        if (f[3] is not ((byte)'-' or (byte)' ')) return (null, "Bozuk veri: işaret baytı tanınmadı.");
        var w = Encoding.ASCII.GetString(f, 4, 6);
        if (!decimal.TryParse(w, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                CultureInfo.InvariantCulture, out var kg))
            return (null, $"Bozuk veri: ağırlık okunamadı (“{w}”).");
        var unit = Encoding.ASCII.GetString(f, 10, 2).ToUpperInvariant();
        if (unit == "LB") kg *= WeightRules.LbToKg;
        else if (unit != "KG") return (null, $"Bozuk veri: bilinmeyen birim “{unit}”.");
        if (f[3] == (byte)'-') kg = -kg;
        return (new WeightReading(kg, stable, false, nowUtc), null);
    }

    private static string Show(IEnumerable<byte> bytes)
    {
        var sb = new StringBuilder();
        foreach (var b in bytes)
            sb.Append(b switch
            {
                SOH => "<SOH>", STX => "<STX>", ETX => "<ETX>", EOT => "<EOT>",
                ENQ => "<ENQ>", ACK => "<ACK>", DC1 => "<DC1>", NAK => "<NAK>",
                >= 0x20 and < 0x7F => ((char)b).ToString(),
                _ => $"<{b:X2}>",
            });
        return sb.ToString();
    }

    public async ValueTask DisposeAsync()
    {
        await Transport.DisposeAsync();
        if (_stream is not null && !ReferenceEquals(_stream, Transport)) await _stream.DisposeAsync();
    }
}
