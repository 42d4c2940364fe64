using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using CalleLix.Application;
using Serilog;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Kasa olay sesleri. Art arda gelen aynı olaylar kısıtlanır; ses hatası satışı durdurmaz.
/// </summary>
public sealed class SoundService
{
    private HashSet<SoundEvent> _disabled = new();
    private readonly SoundThrottle _throttle = new();
    /// <summary>
    /// PlaySound with SND_ASYNC keeps reading the buffer after the call returns, so each buffer
    /// stays pinned. The array is kept alongside its handle. Each distinct volume adds its own
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<(SoundEvent, int), (GCHandle H, byte[] B)> _cache = new();

    public bool Enabled { get; private set; }
    public int Volume { get; private set; } = 60;

    /// <summary>Başarıyla çalınan ses sayısı.</summary>
    public int Played { get; private set; }

    /// <summary>
    /// Son girişimin neden çalmadığı (ses aygıtsız oturum, motor hatası, vb.);
    /// ayar ekranında bunu anlatmazsak kasiyer sesin bozulduğunu sanıyor.
    /// </summary>
    public string LastStatus { get; private set; } = "";
    public void Apply(TerminalConfig c)
    {
        Enabled = c.SoundEnabled;
        // 0 makes IsOn false for every event.
        Volume = Math.Clamp(c.SoundVolume, 0, 100);
        _disabled = SoundCatalog.ParseDisabled(c.SoundDisabled);
    }

    /// <summary>Olay şu an çalabilir mi (genel anahtar, tek tek kapatma, ses düzeyi)?</summary>
    public bool IsOn(SoundEvent e) => Enabled && !_disabled.Contains(e) && Volume > 0;

    public void Play(SoundEvent e)
    {
        // Test does not go through this method, so neither the on/off settings nor the throttle
        // apply to it.
        if (!IsOn(e) || !_throttle.Allow(e)) return;
        PlayNow(e, Volume);
    }

    /// <summary>Ayar ekranındaki "Dinle": bekleme süresi olmadan dinletilir.</summary>
    public string Test(SoundEvent e, int volume)
    {
        if (!PlayNow(e, volume))
            return LastStatus;
        return "Çalındı: " + SoundCatalog.All.First(x => x.Event == e).Name;
    }

    /// <summary>
    /// Ses aygıtı yoksa veya çalma başarısızsa nedeni <see cref="LastStatus"/>'ta tutulur;
    /// satış bundan etkilenmez.
    /// </summary>
    private bool PlayNow(SoundEvent e, int volume)
    {
        try
        {
            if (waveOutGetNumDevs() == 0)
            {
                LastStatus = "Bu bilgisayarda ses çıkış aygıtı yok (uzak masaüstünde ses yönlendirmesi kapalı olabilir). Satış etkilenmez.";
                return false;
            }
            // Ses verisi ilk kullanımda üretilir ve sabitlenmiş hâlde önbellekte tutulur.
            var vol = Math.Clamp(volume, 0, 100);
            var entry = _cache.GetOrAdd((e, vol),
                k =>
                {
                    var (event2, vol2) = k;
                    var wav = SoundCatalog.Wav(event2, vol2);
                    return (GCHandle.Alloc(wav, GCHandleType.Pinned), wav);
                });
            if (!PlaySound(entry.H.AddrOfPinnedObject(), IntPtr.Zero,
                    SND_ASYNC | SND_MEMORY | SND_NODEFAULT))
            {
                LastStatus = "Ses çalınamadı (Windows ses hizmeti yanıt vermedi).";
                return false;
            }
            Played++;
            LastStatus = "";
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including building the WAV data, is logged and reported in LastStatus;
            // Play and Test do not throw from here.
            Log.Warning(ex, "Ses çalınamadı: {Event}", e);
            LastStatus = "Ses çalınamadı: " + ex.Message;
            return false;
        }
    }

    #region Win32

    private const uint SND_ASYNC = 0x0001;
    private const uint SND_NODEFAULT = 0x0002;
    private const uint SND_MEMORY = 0x0004;

    [DllImport("winmm.dll", SetLastError = true)]
    private static extern bool PlaySound(IntPtr data, IntPtr hmod, uint flags);

    [DllImport("winmm.dll")]
    private static extern uint waveOutGetNumDevs();

    #endregion
    public static SoundService Instance { get; } = new();
}
