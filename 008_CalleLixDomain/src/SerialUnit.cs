namespace CalleLix.Domain;

/// <summary>
/// Fiziksel, seri numaralı tek bir cihaz. Stoktaki tek tek cihazın (telefon, laptop, tablet)
/// tüm yaşam döngüsü ve garanti durumu buradan izlenir.
///
/// "Neye garantili, ne kadar garantili, ne zaman garantili" sorusunun çekirdeği burasıdır:
/// - Stokta / satıldı / iade edildi / serviste / hurdaya ayrıldı gibi durumlar
///   burada.
/// - Garanti penceresi (başlangıç, bitiş) burada tutulur; teslim tarihinden hesaplanır.
/// </summary>
public class SerialUnit
{
    /// <summary>
    /// A new instance gets its own Guid at construction, so the id exists before the row is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Not nullable: a unit created without a product keeps Guid.Empty here.
    /// </summary>
    public Guid ProductId { get; set; }

    /// <summary>Ürünün fiziksel üzerindeki seri numarası.</summary>
    public string Serial { get; set; } = "";

    /// <summary>
    /// Karşılaştırma anahtarı: büyük/küçük harf duyarsız kimlik; bkz. <see cref="Key"/>.
    /// </summary>
    public string SerialKey { get; set; } = "";

    /// <summary>
    /// New units start in stock. The enum begins at 1, so 0 would be no defined status.
    /// </summary>
    public SerialStatus Status { get; set; } = SerialStatus.InStock;

    /// <summary>Cihazı stoğa giren kullanıcı.</summary>
    public Guid? StockInUserId { get; set; }

    /// <summary>Satıldığı fiş, varsa.</summary>
    public Guid? SaleId { get; set; }
    /// <summary>
    /// These stay null on units never sold through a receipt; SaleDocumentId covers sales made by
    /// document.
    /// </summary>
    public Guid? SaleLineId { get; set; }
    public DateTime? SoldAt { get; set; }
    public Guid? SoldByUserId { get; set; }

    /// <summary>Müşteriye elden teslim edildiği an.</summary>
    public DateTime? DeliveredAt { get; set; }

    /// <summary>Garantinin resmi başlangıcı (çoğunlukla teslim anı).</summary>
    public DateTime? WarrantyStart { get; set; }

    /// <summary>Garantinin resmi bitişi.</summary>
    public DateTime? WarrantyEnd { get; set; }

    /// <summary>
    /// This is UTC, like every other timestamp default in these models.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // ----- Edinme: hangi cihaz nereden, hangi bedelle geldi -----
    // Bir cihazın kaynağı yoksa o cihaz BİLİNMİYOR demektir; kârlılık, maliyet
    // ve "şu tedarikçiden alınan herhangi bir cihaz kaç gün arızalı kaldı?"
    // soruları bu alanlar olmadan cevaplanamaz. Geriye dönük doldurulma
    // yapılmaz: bilinmeyen kaynak eski satırlarda boş kalır.

    /// <summary>Tedarikçi hesabı.</summary>
    public Guid? SupplierAccountId { get; set; }
    /// <summary>
    /// Together with PurchaseLineId, this points at the exact purchase line the unit came in on.
    /// </summary>
    public Guid? PurchaseDocumentId { get; set; }
    public Guid? PurchaseLineId { get; set; }

    /// <summary>Fiilen ödenen alış bedeli.</summary>
    public decimal? PurchasePrice { get; set; }

    /// <summary>Edinildiği an.</summary>
    public DateTime? PurchasedAt { get; set; }

    /// <summary>
    /// Stoğa giriş sırasında eksik bırakılan kaynağın sonradan tamamlandığını
    /// gösteren serbest not.
    /// </summary>
    public string? PurchaseSourceNote { get; set; }

    // ----- Satış: kime gitti -----

    /// <summary>Alıcı hesap (müşteri).</summary>
    public Guid? CustomerAccountId { get; set; }

    /// <summary>Satılan belge; fişten ayrı satış belgesiyle satılan cihaz buradan izlenir.</summary>
    public Guid? SaleDocumentId { get; set; }

    // ----- Garanti değişimi zinciri -----

    /// <summary>Bu cihaz hangi arızalı cihazın yerine verildi.</summary>
    public Guid? ReplacesSerialUnitId { get; set; }

    /// <summary>Bu cihazın yerine verilen cihaz.</summary>
    public Guid? ReplacedBySerialUnitId { get; set; }

    /// <summary>Karşılaştırma/DB anahtarı: büyük harfe çekilmiş, kırpılmış seri.</summary>
    public static string Key(string serial) => (serial ?? "").Trim().ToUpperInvariant();
}

/// <summary>
/// Serinin yaşam döngüsü. Her geçiş bir SerialEvent satırı da üretmeli; aksi hâlde
/// "cihazın geçmişi" sorusu "son durum + son tarih" kadar ayrıntısız kalır.
/// </summary>
public enum SerialStatus
{
    /// <summary>Stokta, satışa hazır.</summary>
    InStock = 1,

    /// <summary>Satıldı.</summary>
    Sold = 2,

    /// <summary>Tam iade geldi.</summary>
    Returned = 3,

    /// <summary>Serviste (garanti için veya ücretli onarım).</summary>
    InService = 4,

    /// <summary>Hurdaya ayrıldı / kullanılamaz.</summary>
    Scrapped = 5,

    /// <summary>Tedarikçiye iade edildi.</summary>
    ReturnedToSupplier = 6,

    /// <summary>Tedarikçide (cihaz fiziksel olarak onda).</summary>
    AtSupplier = 7,
}

/// <summary>
/// SerialUnit'in durum değişim günlüğü.
///
/// Yapısal bırakılmıştır (metin değil): şunlar cevap bekler —
/// "şu cihaz kaç kez servise gitti", "bu partide kaç cihaz hurdaya ayrıldı",
/// "garanti içi oranımız ne, bu ay hangi üründe arıza artıyor".
/// </summary>
public class SerialEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// This is not nullable, so every event belongs to exactly one unit.
    /// </summary>
    public Guid SerialUnitId { get; set; }

    /// <summary>
    /// There is no default, so a new event has value 0, which matches no SerialEventType member
    /// until Type is set.
    /// </summary>
    public SerialEventType Type { get; set; }

    public Guid? UserId { get; set; }

    /// <summary>
    /// Both are nullable, so events unrelated to a sale or refund carry neither.
    /// </summary>
    public Guid? SaleId { get; set; }
    public Guid? RefundId { get; set; }

    /// <summary>
    /// The window is kept on the event itself, so the history shows it as it stood then, not the
    /// unit's current dates.
    /// </summary>
    public DateTime? WarrantyStart { get; set; }
    public DateTime? WarrantyEnd { get; set; }

    /// <summary>Serbest not — karşılık gelen bir alanı yoksa (örn. arıza sebebi).</summary>
    public string? Detail { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public enum SerialEventType
{
    /// <summary>Stoğa girdi.</summary>
    StockIn = 1,

    /// <summary>Satıldı.</summary>
    Sold = 2,

    /// <summary>İade edildi (değişim hariç).</summary>
    Refunded = 3,

    /// <summary>Satış iptal edildi → stoğa döner.</summary>
    SaleCancelled = 4,

    /// <summary>Servise girdi.</summary>
    ServiceIn = 5,

    /// <summary>Servisten çıktı.</summary>
    ServiceOut = 6,

    /// <summary>Servis sırasında herhangi bir not/bulgu.</summary>
    ServiceNote = 7,

    /// <summary>Teslim tarihi girildi → garanti başlangıcı belli oldu.</summary>
    DeliveryDate = 8,

    /// <summary>Hurdaya ayrıldı.</summary>
    Scrapped = 9,

    /// <summary>Değişim: bu cihaz müşteriye gitti.</summary>
    ExchangedOut = 10,

    /// <summary>Değişim: bu cihaz müşteriden geri alındı.</summary>
    ExchangedIn = 11,

    /// <summary>Tedarikçiden mal alım belgesiyle stoğa girdi.</summary>
    Purchased = 12,

    /// <summary>Satış belgesiyle satıldı.</summary>
    SoldByDocument = 13,

    /// <summary>Mal alım iadesiyle tedarikçiye geri verildi.</summary>
    PurchaseReturned = 14,

    /// <summary>Tedarikçiye gönderildi.</summary>
    SentToSupplier = 15,

    /// <summary>Tedarikçiden geri geldi.</summary>
    BackFromSupplier = 16,

    /// <summary>Stoğa giriş sırasında eksik bırakılan edinme kaynağı sonradan tamamlandı.</summary>
    SourceCorrected = 17,

    /// <summary>Servis dosyası açıldı.</summary>
    ServiceCaseOpened = 18,
}
