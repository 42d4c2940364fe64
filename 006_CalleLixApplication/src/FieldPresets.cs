/*
 * Supplies ready-made custom field definitions for each sector code. Builtin holds a fixed list
 * per code, built with the short factory helpers, and codes it does not list get a single note
 * field. For looks for a profile with the same code in the BusinessProfiles overlay. If that
 * profile carries a DefaultFields key list, For resolves those keys through ByKey; otherwise it
 * returns the built-in list. ByKey is built once from every code in AllCodes and cached in a
 * static field.
 */
using System.Linq;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Sektör önayarı — katalogdaki <c>default_fields</c> anahtarlarının hazır karşılığı.</summary>
public static class FieldPresets
{
    /// <summary>
    /// Filled on the first read of ByKey. Keys shared across sectors keep their first definition in
    /// AllCodes order. For example, "olcu" resolves to hirdavat's "Ölçü", not kirtasiye's "Ölçü /
    /// boyut", and "malzeme" keeps hirdavat's options, not zuccaciye's.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyDictionary<string, CustomFieldInput>? _byKey;
    /// <summary>
    /// Each helper builds one input of a single type. Only N sets a unit and only C sets options.
    /// </summary>
    private static CustomFieldInput T(string k, string l) => new(k, l, CustomFieldType.Text);
    private static CustomFieldInput N(string k, string l, string? unit) => new(k, l, CustomFieldType.Number, null, unit);
    private static CustomFieldInput C(string k, string l, params string[] o) => new(k, l, CustomFieldType.Choice, o);
    private static CustomFieldInput D(string k, string l) => new(k, l, CustomFieldType.Date);
    private static CustomFieldInput Y(string k, string l) => new(k, l, CustomFieldType.YesNo);
    /// <summary>
    /// Tüm yerleşik alanlar anahtara göre; aynı anahtar birden çok sektörde varsa ilk tanım geçerli.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, CustomFieldInput> ByKey =>
        _byKey ??= AllCodes.SelectMany(Builtin).GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.First());
    /// <summary>
    /// A new set is copied from the dictionary keys on every read.
    /// </summary>
    public static System.Collections.Generic.IReadOnlySet<string> AllKeys => ByKey.Keys.ToHashSet();
    /// <summary>Sektörün önayar alanları; katalogda <c>default_fields</c> varsa o anahtarlar, yoksa yerleşik liste.</summary>
    public static System.Collections.Generic.IReadOnlyList<CustomFieldInput> For(string profileCode)
    {
        // If the overlay is null or has no profile with exactly this code, the built-in list is
        // used.
        var overlayProfile = BusinessProfiles.Overlay?.Profiles.FirstOrDefault(p => p.Code == profileCode);
        // Catalog keys keep their order, and keys missing from ByKey are dropped without notice.
        // An empty key list yields no fields rather than the built-in ones.
        if (overlayProfile?.DefaultFields is { } keys) return keys.Where(ByKey.ContainsKey).Select(k => ByKey[k]).ToList();
        return Builtin(profileCode);
    }
    /// <summary>
    /// Codes are matched exactly. "diger" and any unlisted code fall to the default arm, and
    /// "tekel" and "market-bufe" share one list.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<CustomFieldInput> Builtin(string profileCode) => profileCode switch
    {
        "ayakkabi" => [C("taban_turu", "Taban türü", "Kauçuk", "Deri", "EVA", "Poliüretan"),
                       C("kullanim", "Kullanım", "Günlük", "Spor", "Klasik", "Bot")],
        "giyim" => [C("kumas", "Kumaş", "Pamuk", "Polyester", "Keten", "Yün"), C("sezon", "Sezon", "Yaz", "Kış", "Dört mevsim")],
        "bilgisayar" => [T("islemci", "İşlemci"), N("ram_gb", "RAM", "GB"), N("depolama_gb", "Depolama", "GB"), N("ekran_inc", "Ekran", "inç")],
        "telefon" => [N("depolama_gb", "Depolama", "GB"), C("renk_kodu", "Kasa durumu", "Sıfır", "Yenilenmiş", "İkinci el")],
        "kozmetik" => [C("cilt_tipi", "Cilt tipi", "Normal", "Kuru", "Yağlı", "Karma", "Hassas"),
                       N("hacim_ml", "Hacim", "ml"), D("acilis_tarihi", "Açılış tarihi")],
        "hirdavat" => [T("olcu", "Ölçü"), N("uzunluk_mm", "Uzunluk", "mm"), N("agirlik_kg", "Ağırlık", "kg"),
                       C("malzeme", "Malzeme", "Çelik", "Paslanmaz", "Plastik", "Bakır", "Alüminyum")],
        "oto-yedek" => [T("arac_uyumu", "Araç uyumu"), T("oem_kodu", "OEM kodu"), C("parca_durumu", "Parça durumu", "Sıfır", "Çıkma", "Yenilenmiş")],
        "kirtasiye" => [T("olcu", "Ölçü / boyut"), N("yaprak", "Yaprak sayısı", "adet")],
        "zuccaciye" => [T("olcu", "Ölçü"), C("malzeme", "Malzeme", "Cam", "Seramik", "Porselen", "Çelik", "Plastik"), Y("bulasik_makinesi", "Bulaşık makinesine uygun")],
        "oyuncak" => [C("yas_grubu", "Yaş grubu", "0-3", "3-6", "6-12", "12+"), Y("pil_gerekir", "Pil gerekir")],
        "tekel" or "market-bufe" => [D("uretim_tarihi", "Üretim tarihi"), T("mensei", "Menşei")],
        "toptan" => [N("koli_adedi", "Koli içi adet", "adet"), T("palet", "Palet bilgisi")],
        "servis" => [N("sure_dk", "Standart süre", "dk"), T("not", "İş notu")],
        _ => [T("ek_not", "Ek not")],
    };
    /// <summary>Yerleşik sektör kodları.</summary>
    private static readonly string[] AllCodes =
    [
        "ayakkabi", "giyim", "bilgisayar", "telefon", "kozmetik", "hirdavat", "oto-yedek",
        "kirtasiye", "zuccaciye", "oyuncak", "market-bufe", "tekel", "toptan", "servis", "diger"
    ];
}
