/*
 * Holds the catalogue of sound events, each with three text labels, plus a tone recipe per event.
 * It also reads and writes the comma-separated set of muted events. Wav turns an event's recipe
 * into a 16-bit mono 44.1 kHz PCM WAV, using a harsher, undecayed timbre for events that IsAlert
 * selects. SoundThrottle is a separate stateful gate that decides, from the clock and event
 * priority, whether a requested sound plays at all.
 */
namespace CalleLix.Application;

/// <summary>
/// One catalogue row: the event and its group, name and character labels.
/// </summary>
public sealed record SoundInfo(
    SoundEvent Event,
    string Group,
    string Name,
    string Character);

/// <summary>
/// Sound event catalogue — tone recipes per event + mute CSV format + WAV generator.
/// </summary>
public static class SoundCatalog
{
    /// <summary>
    /// Rows are ordered by group; each event listed here also has its own case in Tones.
    /// </summary>
    public static readonly SoundInfo[] All =
    [
        new(SoundEvent.ScanOk, "Ürün işlemleri", "Başarılı barkod okuma", "kısa bip"),
        new(SoundEvent.ItemAdded, "Ürün işlemleri", "Ürün sepete eklendi (dokunarak)", "çok kısa tık"),
        new(SoundEvent.NotFound, "Ürün işlemleri", "Ürün bulunamadı", "iki kısa uyarı"),
        new(SoundEvent.StockLow, "Ürün işlemleri", "Stok yetersiz", "inen iki ton"),
        new(SoundEvent.InvalidBarcode, "Ürün işlemleri", "Hatalı tartım veya geçersiz barkod", "iki kısa uyarı (pes)"),
        new(SoundEvent.PayCash, "Ödeme işlemleri", "Nakit ödeme seçildi", "yumuşak kısa onay"),
        new(SoundEvent.PayCard, "Ödeme işlemleri", "Kart ödeme seçildi", "farklı kısa ton"),
        new(SoundEvent.PayAccount, "Ödeme işlemleri", "Cari ödeme seçildi", "alçak kısa ton"),
        new(SoundEvent.PaySplit, "Ödeme işlemleri", "Parçalı ödeme seçildi", "iki kısa ton"),
        new(SoundEvent.PaymentDone, "Ödeme işlemleri", "Ödeme başarıyla tamamlandı", "kısa yükselen üç ton"),
        new(SoundEvent.PaymentFailed, "Ödeme işlemleri", "Ödeme başarısız", "alçak uzun ton"),
        new(SoundEvent.Cancelled, "Ödeme işlemleri", "İşlem iptal edildi", "inen iki ton"),
        new(SoundEvent.StaffSwitched, "Diğer işlemler", "Personel değiştirildi", "iki kısa tık"),
        new(SoundEvent.ShiftOpened, "Diğer işlemler", "Vardiya açıldı", "yükselen iki ton"),
        new(SoundEvent.ShiftClosed, "Diğer işlemler", "Vardiya kapatıldı", "inen iki ton"),
        new(SoundEvent.CriticalError, "Diğer işlemler", "Kritik hata oluştu", "belirgin ama yüksek olmayan uyarı"),
        new(SoundEvent.ServerLost, "Diğer işlemler", "Merkez bağlantısı kesildi", "inen uzun ton"),
        new(SoundEvent.ServerBack, "Diğer işlemler", "Merkez bağlantısı geri geldi", "yükselen uzun ton")
    ];

    /// <summary>
    /// A null input is treated as empty. Entries are trimmed and blank ones dropped. Names
    /// Enum.TryParse rejects are skipped without error, and it matches case-sensitively. Duplicates
    /// collapse in the set, so "ScanOk, ,Bogus,ScanOk" yields {ScanOk}.
    /// </summary>
    public static HashSet<SoundEvent> ParseDisabled(string? csv)
        => (csv ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => Enum.TryParse<SoundEvent>(x, out var e) ? (SoundEvent?)e : null)
            .Where(x => x != null)
            .Select(x => x!.Value)
            .ToHashSet();

    /// <summary>
    /// Duplicates are removed and entries sorted by enum value, so equal sets always give the same
    /// string, which ParseDisabled reads back. An empty input gives "".
    /// </summary>
    public static string ToCsv(IEnumerable<SoundEvent> disabled)
        => string.Join(",", disabled.Distinct().OrderBy(x => x));

    /// <summary>
    /// Tone recipe: (frequency, duration ms, silence-after ms). Short synthesized tones,
    /// clear but not loud.
    /// </summary>
    public static (int Freq, int Ms, int Gap)[] Tones(SoundEvent e) => e switch
    {
        SoundEvent.ScanOk => [(2093, 95, 0)],
        SoundEvent.ItemAdded => [(1568, 60, 0)],
        SoundEvent.NotFound => [(784, 110, 60), (784, 140, 0)],
        SoundEvent.InvalidBarcode => [(659, 110, 60), (659, 140, 0)],
        SoundEvent.StockLow => [(1047, 120, 25), (784, 170, 0)],
        SoundEvent.PayCash => [(1319, 110, 0)],
        SoundEvent.PayCard => [(1760, 110, 0)],
        SoundEvent.PayAccount => [(1047, 110, 0)],
        SoundEvent.PaySplit => [(1319, 80, 30), (1760, 100, 0)],
        SoundEvent.PaymentDone => [(1047, 90, 15), (1319, 90, 15), (1568, 90, 15), (2093, 170, 0)],
        SoundEvent.PaymentFailed => [(587, 160, 40), (440, 240, 0)],
        SoundEvent.Cancelled => [(1175, 100, 20), (880, 150, 0)],
        SoundEvent.StaffSwitched => [(1568, 60, 50), (1568, 60, 0)],
        SoundEvent.ShiftOpened => [(1047, 110, 15), (1568, 170, 0)],
        SoundEvent.ShiftClosed => [(1568, 110, 15), (1047, 170, 0)],
        SoundEvent.CriticalError => [(880, 150, 60), (880, 150, 0)],
        SoundEvent.ServerLost => [(988, 130, 15), (659, 230, 0)],
        SoundEvent.ServerBack => [(659, 130, 15), (988, 230, 0)],
        _ => [(1319, 80, 0)],
    };

    /// <summary>
    /// Alert events get odd harmonics and no exponential decay in Wav.
    /// </summary>
    static bool IsAlert(SoundEvent e) => e is SoundEvent.NotFound or SoundEvent.InvalidBarcode
        or SoundEvent.PaymentFailed or SoundEvent.CriticalError or SoundEvent.ServerLost;

    /// <summary>Build the tone as a PCM WAV (16 bit, 44.1 kHz, mono) — deterministic bytes,
    /// same output for the same event+volume.</summary>
    public static byte[] Wav(SoundEvent e, int volume)
    {
        var alert = IsAlert(e);
        var notes = new List<double>();
        // Integer division gives 176 samples for the attack and 529 for the release.
        const int A = 44_100 * 4 / 1000; // 4 ms attack
        const int R = 44_100 * 12 / 1000; // release (click-free)
        foreach (var (freq, ms, gap) in Tones(e))
        {
            // Sample count for this note, e.g. 95 ms gives 4189 samples.
            var n = 44_100 * ms / 1000;
            for (var i = 0; i < n; i++)
            {
                var t = i / 44_100.0;
                // Linear fade-in over the first A samples times a linear fade-out over the last R.
                // The final sample (i = n-1) is exactly zero, so consecutive notes join without
                // clicks.
                var env = Math.Min(1.0, i / (double)A) * Math.Min(1.0, (n - 1 - i) / (double)R);
                // The time constant is 55% of the note length, so a note ends at about e^(-1/0.55)
                // ≈ 16% of its start level.
                if (!alert) env *= Math.Exp(-t / (ms / 1000.0 * 0.55)); // standard: expo decay
                var w = 2 * Math.PI * freq * t;
                // Alert uses harmonics 1, 3 and 5 for a square-like edge; standard uses harmonics
                // 1 to 4 with falling weights for a softer tone.
                double v = alert
                    ? Math.Sin(w) + 0.33 * Math.Sin(3 * w) + 0.18 * Math.Sin(5 * w)
                    : Math.Sin(w) + 0.42 * Math.Sin(2 * w) + 0.16 * Math.Sin(3 * w) + 0.06 * Math.Sin(4 * w);
                notes.Add(v * env);
            }
            // The gap becomes trailing silence, at 44.1 samples per ms.
            for (var i = 0; i < 44_100 * gap / 1000; i++) notes.Add(0);
        }
        // Normalizes by the largest absolute sample; the empty and all-zero cases fall back to 1
        // to avoid dividing by zero.
        var peak = notes.Count == 0 ? 1d : notes.Max((Func<double, double>)Math.Abs);
        if (peak <= 0) peak = 1;
        // Volume is clamped to 0–100 and the peak mapped to 90% of full scale. For example, volume
        // 50 puts the peak at about 14745, and volume 0 yields silent samples.
        var scale = Math.Clamp(volume, 0, 100) / 100.0 * 0.9 * 32_767 / peak;
        using var ms2 = new MemoryStream();
        using var bw = new BinaryWriter(ms2);
        // Two bytes per mono 16-bit sample.
        var dataSize = notes.Count * 2;
        bw.Write("RIFF"u8);
        // RIFF size counts everything after this field: 4 bytes for "WAVE", 24 for the fmt chunk
        // and 8 for the data header, plus the data.
        bw.Write(36 + dataSize);
        bw.Write("WAVE"u8);
        bw.Write("fmt "u8);
        // PCM fmt chunk: size 16, format 1, one channel, 44100 Hz, byte rate 88200, block align 2,
        // 16 bits.
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)1);
        bw.Write(44_100);
        bw.Write(44_100 * 2);
        bw.Write((short)2);
        bw.Write((short)16);
        bw.Write("data"u8);
        bw.Write(dataSize);
        // Scaled values never exceed ±0.9·32767, so the short cast cannot overflow.
        foreach (var s in notes) bw.Write((short)Math.Round(s * scale));
        bw.Flush();
        return ms2.ToArray();
    }
}

/// <summary>Burst control: avoid back-to-back sounds at the cashier (higher-priority
/// events get through, low-priority repetition is discarded).</summary>
public sealed class SoundThrottle
{
    readonly Func<DateTime> _now;
    DateTime _lastAny = DateTime.MinValue, _lastSame = DateTime.MinValue;
    SoundEvent? _lastEvent;

    public SoundThrottle(Func<DateTime>? clock = null) => _now = clock ?? (() => DateTime.UtcNow);

    /// <summary>
    /// Failures rank 3, warnings and transaction outcomes rank 2, and all other events rank 1.
    /// </summary>
    static int Priority(SoundEvent e) => e switch
    {
        SoundEvent.PaymentFailed or SoundEvent.CriticalError or SoundEvent.ServerLost => 3,
        SoundEvent.NotFound or SoundEvent.StockLow or SoundEvent.InvalidBarcode
            or SoundEvent.PaymentDone or SoundEvent.Cancelled => 2,
        _ => 1,
    };

    /// <summary>Whether the event should be played (otherwise, no sound).</summary>
    public bool Allow(SoundEvent e)
    {
        var now = _now();
        // The same event repeated within 120 ms is dropped, whatever its priority.
        if (_lastEvent == e && now - _lastSame < TimeSpan.FromMilliseconds(120)) return false;
        // A different event within 60 ms plays only if it strictly outranks the last played one.
        // For example, ScanOk at 0 ms then NotFound at 30 ms plays (2 > 1), but ScanOk again at 50
        // ms is blocked (1 ≤ 2).
        if (_lastEvent is { } last && now - _lastAny < TimeSpan.FromMilliseconds(60)
            && Priority(e) <= Priority(last)) return false;
        // Only allowed events update the state, so rejected ones do not extend any window.
        _lastAny = now;
        _lastEvent = e;
        _lastSame = now;
        return true;
    }
}
