namespace CalleLix.Application;

/// <summary>Tek-parça uygulama ayarları.</summary>
public sealed record PosSettings
{
    /// <summary>
    /// Every string here defaults to an empty string rather than null, so "not set" shows up as
    /// empty text. Record equality compares every property, so adding one here also changes when
    /// two settings count as equal.
    /// </summary>
    public string BusinessName { get; init; } = "";
    public string Address { get; init; } = "";
    public string Phone { get; init; } = "";
    public string TaxOffice { get; init; } = "";
    public string TaxNo { get; init; } = "";
    /// <summary>
    /// This is the only text property with a non-empty default. A copy made with `with` keeps it
    /// unless it is set explicitly.
    /// </summary>
    public string ReceiptFooter { get; init; } = "Teşekkür ederiz.";

    // --- Termal yazıcı ---
    /// <summary>Windows yazıcı adı.</summary>
    public string PrinterName { get; init; } = "";
    /// <summary>58 veya 80 mm.</summary>
    public int PaperWidthMm { get; init; } = 80;
    /// <summary>Ödeme sonrası fişi otomatik yazdır.</summary>
    public bool AutoPrint { get; init; }
    /// <summary>Yazdırma sonrası kağıt kesme komutu (ESC/POS).</summary>
    public bool CutPaper { get; init; } = true;
    /// <summary>Nakit ödemede para çekmecesini aç.</summary>
    public bool OpenDrawerOnCash { get; init; }

    // --- Yazar kasa (ÖKC) ---
    public bool FiscalEnabled { get; init; }
    /// <summary>
    /// The fiscal connection fields keep their values whatever FiscalEnabled holds. Turning it off
    /// does not clear them.
    /// </summary>
    public string FiscalBrand { get; init; } = "";
    public string FiscalModel { get; init; } = "";
    public string FiscalHost { get; init; } = "";
    /// <summary>
    /// No range check is made here, so zero, negative values or values above 65535 are kept as
    /// given. ScaleTcpPort likewise defaults to zero.
    /// </summary>
    public int FiscalPort { get; init; } = 4443;
    public string FiscalSerial { get; init; } = "";
    public bool FiscalProduction { get; init; }       // false = TEST modu
    public string FiscalSoftwareId { get; init; } = "";
    public string DocumentMethod { get; init; } = "";

    // --- Ticari mod: POS arayüzü hangi iş kolu için ---
    /// <summary>restaurant | cafe | retail</summary>
    public string BusinessProfile { get; init; } = "";
    /// <summary>true: tüm menüler görünür (gelişmiş); false: seçilen sektöre özgü sade mod.</summary>
    public bool ShowAllMenus { get; init; }
    /// <summary>×: "Tray" = tepsiye küçült (uygulama açık kalır) | "Exit" = kapat. Varsayılan Tray.</summary>
    public string CloseBehavior { get; init; } = "Tray";
    /// <summary>Tepsiye küçültme bildirimi bir kez gösterildi mi.</summary>
    public bool TrayHintShown { get; init; }

    // --- Lisans ---
    /// <summary>Uzak aktivasyon sunucusunun temel adresi.</summary>
    public string LicenseServerUrl { get; init; } = "";
    /// <summary>Bitmeye kaç gün kala uyarı çıkacağı — "15,7,3,1" gibi virgüllü liste.</summary>
    public string LicenseWarnDays { get; init; } = "15,7,3,1";

    // --- Vardiya ---
    /// <summary>true → açık vardiya olmadan satış yapılamaz.</summary>
    public bool RequireOpenShift { get; init; }

    /// <summary>
    /// This is free text with no check here, so any value other than the default is stored
    /// unchanged.
    /// </summary>
    public string StockPolicy { get; init; } = "approve";

    // --- Otomatik yedekleme ---
    /// <summary>Yedeklerin yazılacağı klasör; boşken varsayılan klasör kullanılır.</summary>
    public string BackupDir { get; init; } = "";
    /// <summary>Kaç saatte bir sessiz yedek alınacağı. Varsayılan 24 saat.</summary>
    public int AutoBackupHours { get; init; } = 24;
    /// <summary>Klasörde tutulacak en yeni N yedek dosyası.</summary>
    public int BackupKeep { get; init; } = 30;

    /// <summary>Veritabanı demo verisi içeriyorsa true.</summary>
    public bool IsDemoData { get; init; }

    // --- Terazi barkodu ---
    /// <summary>Terazi barkodu çözümlemesi açık mı.</summary>
    public bool ScaleBarcodeEnabled { get; init; }
    /// <summary>Tartılı barkod profillerinin JSON listesi.</summary>
    public string ScaleBarcodeProfilesJson { get; init; } = "";

    /// <summary>Terazi modeli.</summary>
    public string ScaleModel { get; init; } = "";

    /// <summary>Terazinin bağlantı türü.</summary>
    public string ScaleConnection { get; init; } = "COM";
    /// <summary>Terazinin takılı olduğu COM portu (ör. "COM3").</summary>
    public string ScalePort { get; init; } = "COM1";
    /// <summary>Ağlı modellerin TCP sunucu IP'si.</summary>
    public string ScaleHost { get; init; } = "";
    /// <summary>Ağlı modellerin TCP portu.</summary>
    public int ScaleTcpPort { get; init; }

    // --- Gün sınırı ---
    /// <summary>İş gününün başladığı saat.</summary>
    public int DayStartHour { get; init; }

    // --- Paylaşımlı vardiya ---
    /// <summary>true → paylaşımlı vardiya modu.</summary>
    public bool SharedShift { get; init; }
}
