namespace CalleLix.Application;

/// <summary>Sektöre göre arayüz profili. Bir işletme kurulumda bir iş grubu seçer;
/// menüler/sekmeler seçilen profile göre şekillenir.
///
/// Profiller tek bir veri tanımıdır; her profile <see cref="Missing"/> ile şu anki tam olmayan
/// davranış da yazılır.</summary>
public sealed record BusinessProfile(
    string Code,
    string Name,
    ProfileSupport Support,
    /// <summary>Kayıt ekranında seçilince işletmecinin gözüne açıklama olarak gösterilir.</summary>
    string Summary,
    /// <summary>Kenarda gösterilecek menü kimlikleri (<see cref="FeatureMenu"/> Id'leri).</summary>
    string[] Menus,
    /// <summary>Ürün/stok ekranında Marka, Model, Renk, Beden, Numara alanları ve barkod etiketi gösterilir.</summary>
    bool ShowLabelFields,
    /// <summary>Ölçü alanının sektörce adı ("Ölçü"; Giyim: "Beden", Ayakkabı: "Numara").</summary>
    string SizeLabel,
    string[] SuggestedModules,
    /// <summary>Bilinçli olarak şu an gelmeyen davranış.</summary>
    string[] Missing,
    /// <summary>Sektöre ilişkin mevzuat notu (yaş/belge/yazarkasa sınırı). Programın otomatik
    /// düzenlemediği bir yükümlülüğü açar notlar; <c>null</c> ise not yoktur.</summary>
    string? Regulatory = null)
{
    /// <summary>
    /// Text formatting of a profile, such as in list controls, shows only its display name rather
    /// than the record's member listing.
    /// </summary>
    public override string ToString() => Name;
}

public static class BusinessProfiles
{
    /// <summary>Perakende mali fiş not metinlerinde tekrarlanan cümle (yalnız perakende
    /// profiller; toptan/servis metinleri ayrıdır).</summary>
    private const string Fiscal = "Perakende satışta mali fiş yazarkasadan ayrıca düzenlenir; " +
        "CalleLix yazarkasanın yerine geçmez (yazarkasa entegrasyonu ertelendi).";

    /// <summary>Perakende profillerin ortak önerilen modülleri.</summary>
    private static readonly string[] Retail = ["stock", "accounts", "campaigns", "label-designer"];

    /// <summary>
    /// Codes must stay unique because Find takes the first match. Menus entries must match
    /// FeatureMenu Ids. Profiles that pass Retail directly share one array instance, so changing it
    /// alters every such profile. The [..Retail, ...] form builds a separate array. Wholesale and
    /// service texts deliberately do not use Fiscal.
    /// </summary>
    public static readonly BusinessProfile[] All =
    [
        new("market-bufe", "Market ve Büfe", ProfileSupport.Tam,
            "Barkodlu hızlı satış, favori düğmeleri, sepet bekletme, stoksuz ürün, kritik stok, cari/veresiye, terazi etiket barkodu.",
            ["finance"], false, "Ölçü", [..Retail, "cas-scale"],
            ["Teraziden kabloyla canlı tartım gerçek cihazda denenmedi"], Fiscal),
        new("tekel", "Tekel Bayii", ProfileSupport.Tam,
            "Hızlı satış, stoksuz ürün, favori düğmeleri, cari ve kampanya.",
            ["finance"], false, "Ölçü", Retail, [],
            Fiscal + " Tütün/alkol satışına ilişkin özel düzenleme kontrolleri (yaş, ruhsat) programda yoktur."),
        new("giyim", "Giyim ve Butik", ProfileSupport.Sinirli,
            "Renk, beden ve model alanları, barkod etiketi, iade, cari ve kampanya.",
            ["trade", "finance"], true, "Beden", Retail,
            ["Varyant matrisi gelişmiş raporları", "Beden/renk değişimi için tek adımlı değişim fişi (iade + yeni satış ile yapılır)"], Fiscal),
        new("ayakkabi", "Ayakkabı Mağazası", ProfileSupport.Sinirli,
            "Numara, renk ve model alanları, her kombinasyona ayrı barkod (varyant), etiket, iade.",
            ["trade", "finance"], true, "Numara", Retail,
            ["Numara değişimi için tek adımlı değişim fişi (iade + yeni satış ile yapılır)"], Fiscal),
        new("kirtasiye", "Kırtasiye", ProfileSupport.Tam,
            "Barkodlu satış, stok, kategori, kampanya, cari ve toplu ürün aktarımı.",
            ["trade", "finance"], false, "Ölçü", Retail, [], Fiscal),
        new("zuccaciye", "Züccaciye ve Ev Eşyaları", ProfileSupport.Tam,
            "Barkodlu satış, stok, kampanya, cari, alış/satış belgeleri.",
            ["trade", "finance"], true, "Ölçü", Retail, [], Fiscal),
        new("bilgisayar", "Bilgisayar ve Teknoloji", ProfileSupport.Tam,
            "Seri numarası ve garanti takibi, servis kaydı, cari ve alış/satış belgeleri.",
            ["serials", "service", "trade", "finance"], true, "Ölçü", [..Retail, "serial", "warranty"], [], Fiscal),
        new("telefon", "Telefon ve Aksesuar", ProfileSupport.Tam,
            "IMEI/seri numarası, garanti ve servis kaydı, aksesuar satışı, cari.",
            ["serials", "service", "trade", "finance"], true, "Ölçü", [..Retail, "serial", "warranty"],
            ["IMEI kayıt (BTK) sorgu entegrasyonu yoktur"], Fiscal),
        new("kozmetik", "Kozmetik", ProfileSupport.Sinirli,
            "Barkodlu satış, stok, kampanya, cari.",
            ["trade", "finance"], true, "Hacim", Retail,
            ["Lot numarası ve son kullanma tarihi takibi (etikette yazdırılabilir, stokta izlenmiyor)"], Fiscal),
        new("oyuncak", "Oyuncak Mağazası", ProfileSupport.Tam,
            "Barkodlu satış, stok, kategori, kampanya ve etiket.",
            ["trade", "finance"], true, "Yaş grubu", Retail, [], Fiscal),
        new("hirdavat", "Hırdavat ve Yapı Malzemeleri", ProfileSupport.Sinirli,
            "Ondalıklı miktar (metre, kg), stok, cari, alış/satış belgeleri.",
            ["trade", "finance"], true, "Ölçü", Retail,
            ["Koli/paket – adet dönüşümü", "Paket/set ürün (bileşen stoğu)"], Fiscal),
        new("oto-yedek", "Oto Yedek Parça", ProfileSupport.Sinirli,
            "Marka/model alanları, stok, cari, alış/satış belgeleri, seri numarası.",
            ["trade", "finance", "serials"], true, "Ölçü", [..Retail, "serial"],
            ["Muadil/OEM parça eşleştirme", "Araç uyumluluk listesi"], Fiscal),
        new("toptan", "Toptan Ticaret", ProfileSupport.Sinirli,
            "Cari hesap, alış/satış belgeleri, tahsilat ve ödeme, ondalıklı miktar.",
            ["trade", "finance"], false, "Ölçü", ["stock", "accounts", "label-designer"],
            ["Müşteriye özel fiyat listesi", "Koli bazlı satış", "Sipariş ve teklif yönetimi"],
            "Toptan satışta fatura (e-Fatura/e-Arşiv) başka sistemden düzenlenir; CalleLix e-belge düzenlemez."),
        new("servis", "Servis ve Hizmet İşletmesi", ProfileSupport.Sinirli,
            "Servis kaydı, stoksuz hizmet kalemi satışı, cari ve tahsilat.",
            ["service", "finance"], false, "Süre", ["accounts", "serial", "warranty"],
            ["Randevu takvimi", "Süreye bağlı hizmet ve personel performansı"],
            "Hizmet satışında da belge düzenleme yükümlülüğü işletmeye aittir."),
        new("genel-perakende", "Genel Perakende", ProfileSupport.Tam,
            "Barkodlu hızlı satış, stok, kampanya, cari, raporlar ve etiket.",
            ["trade", "finance"], true, "Ölçü", Retail, [], Fiscal),
        new("diger", "Diğer / Özel İşletme", ProfileSupport.Sinirli,
            "Tüm genel işlevler açık; sektöre özgü işlemler ihtiyaca göre değerlendirilir.",
            ["trade", "finance", "serials", "service"], true, "Ölçü", Retail,
            ["Sektöre özel işlemler ayrıca değerlendirilir"], Fiscal),
    ];

    /// <summary>Kayıttaki eski/boş profil kodu: profil bilinmiyor saymak tüm menüleri gösterir
    /// (eski davranış korunur).</summary>
    public static readonly BusinessProfile Legacy = new("", "Tanımsız (tüm menüler)", ProfileSupport.Tam,
        "Profil seçilmemiş: tüm menüler görünür.", ["trade", "finance", "serials", "service"], true, "Ölçü", [], []);

    /// <summary>Profil çözümünde yerleşik profillerin üzerine uygulanan sektör kataloğu.
    /// Null ise yerleşik profiller bozulmadan döner.</summary>
    public static SectorCatalog? Overlay { get; set; }

    /// <summary>
    /// Never returns null. An unknown, old or empty code falls back to Legacy. Overlay is read on
    /// every call, so a catalog set later affects only later lookups.
    /// </summary>
    public static BusinessProfile Find(string code)
    {
        // The comparison is ordinal and case-sensitive. "Tekel" does not match "tekel" and
        // resolves to Legacy.
        var profile = All.FirstOrDefault(x => x.Code == code) ?? Legacy;
        // Overlay entries are matched against the resolved profile's code. An unknown input code
        // therefore looks for an entry with an empty code.
        var entry = Overlay?.Profiles.FirstOrDefault(e => e.Code == profile.Code);
        // The non-empty check keeps Legacy from ever being changed by an overlay entry with an
        // empty code. This way the all-menus fallback always stays as defined here.
        return entry is not null && profile.Code.Length > 0
            ? SectorCatalogRules.Apply(profile, entry)
            : profile;
    }

    /// <summary>
    /// Every value other than Tam and Sinirli maps to "Planlanıyor". This includes values added to
    /// the enum later and unnamed numeric casts.
    /// </summary>
    public static string SupportText(ProfileSupport s) => s switch
    {
        ProfileSupport.Tam => "Destekleniyor",
        ProfileSupport.Sinirli => "Sınırlı destek",
        _ => "Planlanıyor",
    };

    /// <summary>Bir menü kenarda gösterilsin mi? Veri olan menü her zaman görünür;
    /// “Hepsini göster” seçeneği tüm menüleri açar.</summary>
    public static bool ShowsMenu(BusinessProfile p, string menu, bool showAll, bool hasData)
        => showAll || hasData || p.Menus.Contains(menu);
}
