/*
 * Keeps a fixed catalog of supported scale models keyed by string ids, and describes one
 * configured weighing point that is checked against its catalog entry. ScaleSetup stores only
 * ModelId. Model, IsLive and Describe are computed on each access and left out of JSON, so a
 * loaded setup finds its model again through Find. Validate returns the first rule that fails as a
 * user-facing message, or null when all pass. It checks the model's driver state and allowed link
 * types before the link-specific and numeric ranges.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CalleLix.Application;

/// <summary>Desteklenen modeller.</summary>
public static class ScaleCatalog
{
    /// <summary>
    /// These ids are what ScaleSetup.ModelId stores and Find matches with exact, case-sensitive
    /// equality, so a saved setup whose id no longer appears here gets a null Model and fails
    /// Validate with "Model seçin.".
    /// </summary>
    public const string CasSw2 = "cas-sw2";
    public const string CasCl3000 = "cas-cl3000";
    public const string CasCl5000 = "cas-cl5000";
    public const string CasPr2 = "cas-pr2";
    public const string CasPd2 = "cas-pd2";
    public const string CasErPlus = "cas-erplus";
    public const string Simulator = "simulator";

    /// <summary>
    /// Each entry pairs an id with its kind, the link flags Validate checks Link against, and a
    /// driver state; Label and NotSupported entries carry ScaleLinks.None.
    /// </summary>
    public static IReadOnlyList<ScaleModel> All { get; } =
    [
        new(CasSw2, "CAS", "SW-II serisi", ScaleKind.Live, ScaleLinks.Serial | ScaleLinks.SerialOverTcp,
            DriverState.DocumentedDriver,
            "RS-232 (isteğe bağlı arabirim). PC iletişim kipi: ENQ → ACK → DC1 → 15 baytlık ağırlık çerçevesi; 9600 baud, 8 bit, eşliksiz, 1 dur biti. Kendi Ethernet'i yok; ağ için RS-232/Ethernet dönüştürücü kullanılır.",
            "CAS SW-II User Manual, bölüm 7 “Setup Mode” ve 8 “Interface in Detail” (RS-232C Protocol, DC1 veri biçimi)"),
        new(CasCl3000, "CAS", "CL3000 (etiketli)", ScaleKind.Label, ScaleLinks.None,
            DriverState.LabelOnly,
            "Etiketteki EAN-13 ağırlık/tutar barkodu okunur (CAS barkod biçim dili). Canlı tartım ve PLU aktarımı için PC iletişim belgesi yok.",
            "CAS CL3000 User Manual (barkod biçimleri, Menü 1913 IP, TCP 20304); CL5500 Owner's Manual Menü 1261 biçim simgeleri"),
        new(CasCl5000, "CAS", "CL5000 / CL5200 / CL5500 (etiketli)", ScaleKind.Label, ScaleLinks.None,
            DriverState.LabelOnly,
            "Etiket barkodu okunur. Ağ (Ethernet) protokolü ve CL-Works dosya biçimi belgede yok: PLU aktarımı yapılmaz.",
            "CAS CL5500 Owner's Manual, “New/Edit Barcode” (Menü 1261)"),
        new(CasPr2, "CAS", "PR-II (fiyat hesaplayan)", ScaleKind.Live, ScaleLinks.None, DriverState.NotSupported,
            "Kılavuz DC2 komutunu ve aynı çerçeve ailesini veriyor ancak tutar/ağırlık/birim fiyat alanlarının sırası şemada okunamıyor. Sürücü yazılmadı.",
            "CAS PR-II User Manual, bölüm 6 (DC2 veri biçimi şeması alan adsız)"),
        new(CasPd2, "CAS", "PD-II", ScaleKind.Live, ScaleLinks.None, DriverState.NotSupported,
            "Seri ayarlar (9600, 7 bit, çift eşlik) ve ECR tip listesi var; çerçeve biçimi belgede yok. Sürücü yazılmadı.",
            "CAS PD-II Owner's Manual"),
        new(CasErPlus, "CAS", "ER Plus / ER-JR", ScaleKind.Live, ScaleLinks.None, DriverState.NotSupported,
            "RS-232 bağlantısı bulunması ağırlık sorgulamanın desteklendiği anlamına gelmez; sorgu protokolü belgelenmemiş. Sürücü yazılmadı.",
            "Üretici protokol belgesi bulunamadı"),
        new(Simulator, "CalleLix", "Tartım simülatörü", ScaleKind.Simulator, ScaleLinks.Internal,
            DriverState.Simulator,
            "CAS SW-II çerçevelerini uygulama içinde üretir; gerçek ağırlık okumaz. Deneme ve eğitim içindir.",
            "—"),
    ];

    /// <summary>
    /// Same list instance as All.
    /// </summary>
    public static IReadOnlyList<ScaleModel> Models => All;
    /// <summary>
    /// Linear search where the first match wins; an unknown or null id gives null.
    /// </summary>
    public static ScaleModel? Find(string id) => All.FirstOrDefault(m => m.Id == id);
}

/// <summary>Bir tartım noktası.</summary>
public sealed record ScaleSetup
{
    /// <summary>
    /// First 8 hex characters of a new Guid, so each setup built without an explicit Id gets a
    /// fresh short id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; init; } = "Terazi";
    /// <summary>
    /// The defaults (simulator model, Internal link) pass Validate as they are, since the simulator
    /// entry allows Internal.
    /// </summary>
    public string ModelId { get; init; } = ScaleCatalog.Simulator;
    public ScaleLinkType Link { get; init; } = ScaleLinkType.Internal;
    public string Port { get; init; } = "";
    public int Baud { get; init; } = 9600;
    public string Host { get; init; } = "";
    public int TcpPort { get; init; } = 4001;

    /// <summary>
    /// Free text that Validate does not check.
    /// </summary>
    public string Placement { get; init; } = "standalone";

    public ScaleReadMode ReadMode { get; init; } = ScaleReadMode.Request;
    public int Decimals { get; init; } = 3;
    public int TimeoutMs { get; init; } = 1200;
    public decimal CapacityKg { get; init; } = 30;
    public bool Enabled { get; init; } = true;

    [JsonIgnore] public ScaleModel? Model => ScaleCatalog.Find(ModelId);
    /// <summary>
    /// False when ModelId is unknown, when the model is Label kind, or when its driver is not
    /// available.
    /// </summary>
    [JsonIgnore] public bool IsLive => Model is { Kind: ScaleKind.Live or ScaleKind.Simulator, DriverAvailable: true };

    /// <summary>
    /// Uses Link only, not the model, so ScaleLinkType.None and any unlisted value fall to the last
    /// arm.
    /// </summary>
    [JsonIgnore]
    public string Describe => Link switch
    {
        ScaleLinkType.Serial => $"{Port} · {Baud} baud",
        ScaleLinkType.SerialOverTcp => $"Seri-Ethernet dönüştürücü {Host}:{TcpPort}",
        ScaleLinkType.Internal => "Uygulama içi",
        _ => "Kablo bağlantısı yok (etiket barkodu)",
    };

    /// <summary>null = geçerli.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Name)) return "Terazi adı boş olamaz.";
        var m = Model;
        if (m == null) return "Model seçin.";
        // Checked before kind and link, so an unsupported model is rejected whatever Link is set.
        if (m.Driver == DriverState.NotSupported) return $"{m.Title} desteklenmiyor: {m.Status}";
        // Label models are valid only with Link None, and they return here, so the port, baud,
        // decimals, timeout and capacity checks below never run for them.
        if (m.Kind == ScaleKind.Label)
            return Link == ScaleLinkType.None ? null : "Etiketli terazi kasaya kabloyla bağlanmaz; etiket barkodu okuyucuyla okutulur.";
        // Maps the chosen link onto its capability flag; ScaleLinkType.None or any unmapped value
        // becomes ScaleLinks.None.
        var need = Link switch
        {
            ScaleLinkType.Serial => ScaleLinks.Serial,
            ScaleLinkType.SerialOverTcp => ScaleLinks.SerialOverTcp,
            ScaleLinkType.Internal => ScaleLinks.Internal,
            _ => ScaleLinks.None,
        };
        // The explicit None test is needed because HasFlag(ScaleLinks.None) is always true, so
        // without it a live model could be saved with no link.
        if (need == ScaleLinks.None || !m.Links.HasFlag(need)) return $"{m.Title} bu bağlantı türünü desteklemiyor.";
        // Accepts COM1 to COM999 in any case, e.g. "com3"; a null Port is tested as empty and
        // fails.
        if (Link == ScaleLinkType.Serial && !Regex.IsMatch(Port ?? "", @"^COM\d{1,3}$", RegexOptions.IgnoreCase))
            return "COM portunu seçin.";
        if (Link == ScaleLinkType.Serial && Baud is not (1200 or 2400 or 4800 or 9600 or 19200 or 38400))
            return "Geçersiz hız (baud).";
        // Host must be a literal IP address after trimming, because TryParse does not resolve
        // names. The port must be 1–65535.
        if (Link == ScaleLinkType.SerialOverTcp
            && (!System.Net.IPAddress.TryParse(Host?.Trim(), out _) || TcpPort is <= 0 or > 65535))
            return "Dönüştürücünün IP adresini ve portunu girin.";
        if (Decimals is < 0 or > 4) return "Ondalık hane 0–4 olmalı.";
        if (TimeoutMs is < 200 or > 10000) return "Zaman aşımı 200–10000 ms olmalı.";
        if (CapacityKg is <= 0 or > 1000) return "Kapasite 0–1000 kg arasında olmalı.";
        return null;
    }
}
