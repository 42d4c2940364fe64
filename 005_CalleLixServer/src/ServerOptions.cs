using System.Security.Cryptography.X509Certificates;
using CalleLix.Application;

namespace CalleLix.Server;

/// <summary>Merkez sunucusu ayarları.</summary>
public sealed class ServerOptions
{
    /// <summary>Veritabanı, sertifika, kasa anahtarları, eşleştirme kodu ve yedekler.</summary>
    public required string DataDir { get; init; }
    /// <summary>TLS sertifikası; verilmezse veri dizinindeki merkez.pfx (yoksa üretilir).</summary>
    public X509Certificate2? Certificate { get; init; }
    /// <summary>HTTPS bağlantı noktası; kasalar 7461 varsayar.</summary>
    public int Port { get; init; } = 7461;
    /// <summary>Konsol çıktısı olmadan (Windows Hizmeti altında).</summary>
    public bool Quiet { get; init; }
    /// <summary>
    /// Merkez lisansı; null ⇒ lisans kapısı yok: eşleştirmede lisans ve kasa sınırı denetlenmez
    /// (geliştirme ve testler).
    /// </summary>
    public ILicenseService? License { get; init; }
    /// <summary>Genel merkeze kayıtlıysa şube verisi arka planda gönderilir.</summary>
    public bool BranchSync { get; init; }
    /// <summary>Kasaların merkezi bulduğu UDP bağlantı noktası; 0 ⇒ keşif kapalı.</summary>
    public int DiscoveryPort { get; init; } = 7462;
}
