using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalleLix.Application;

/// <summary>
/// Tek etiket elemanı. JSON'a yazılırken record olarak değil, nesne olarak serileşir — tasarım
/// dosyası elle düzenlenebilir kalır istiyoruz.
/// </summary>
public sealed class LabelElement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public LabelElementKind Kind { get; set; }

    // Konum/boyut: her zaman mm ile saklanır, ekran ölçeğinden bağımsız.
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; } = 20;
    public double H { get; set; } = 6;
    public int Rotation { get; set; }    // 0/90/180/270
    public int Z { get; set; }
    public bool Locked { get; set; }

    // Text özellikleri
    public string Text { get; set; } = "";
    public string Prefix { get; set; } = "";   // "Fiyat: " gibi
    public string Suffix { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public double FontPt { get; set; } = 8;
    public string FontFamily { get; set; } = "Segoe UI";
    public TextAlign Align { get; set; }
    public bool Strike { get; set; }
    public bool ShrinkToFit { get; set; } = true;

    // Barkod/QR
    public BarcodeKind Symbology { get; set; } = BarcodeKind.Auto;
    public bool ShowHumanText { get; set; } = true;

    // Dosyadan okunacak alan içeriği: Text yerine hangi LabelField basılır.
    public LabelField Field { get; set; }
    public bool UseField { get; set; } = true;

    // Kutu
    public double StrokeMm { get; set; } = 0.3;
    public bool Filled { get; set; }
    public bool Inverted { get; set; }

    // Görsel
    public string ImageFile { get; set; } = "";

    public LabelElement Clone()
    {
        // MemberwiseClone is a shallow copy, which is enough here because every property is a
        // value type or a string. The copy gets a new Id so it is not confused with its source.
        var c = (LabelElement)MemberwiseClone();
        c.Id = Guid.NewGuid();
        return c;
    }
}

/// <summary>
/// Etiket tasarımı: kimi yazıcıdan bağımsız, mutlak mm koordinatlı. Yazıcı dili (ZPL/TSPL) yalnızca
/// baskı anında bu modelden üretilir.
/// </summary>
public sealed class LabelDesign
{
    /// <summary>
    /// Enums are written by name. Renaming a LabelElementKind, LabelField or BarcodeKind member
    /// makes older saved designs throw JsonException on load, and ParseElements then returns them
    /// empty.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = false
    };

    public double WidthMm { get; set; } = 50;
    public double HeightMm { get; set; } = 30;

    /// <summary>Ardışık etiketler arası boşluk (mm) — yazıcıya “gap”.</summary>
    public double GapMm { get; set; } = 2;

    public List<LabelElement> Elements { get; set; } = [];

    public string ElementsJson() => JsonSerializer.Serialize(Elements, Json);

    /// <summary>Kayıt dosyasını okur. Bozuk/boş JSON tüm tasarımı çökertmesin: boş dön.</summary>
    public static List<LabelElement> ParseElements(string json)
    {
        // Null, whitespace, the JSON literal null and malformed JSON all give an empty list.
        // Exceptions other than JsonException still propagate.
        try { return string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<LabelElement>>(json, Json) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>Kayıtlı şablondan tasarım nesnesi.</summary>
    public static LabelDesign From(CalleLix.Domain.LabelTemplate t) => new()
    {
        WidthMm = t.WidthMm, HeightMm = t.HeightMm, GapMm = t.GapMm,
        Elements = ParseElements(t.ElementsJson)
    };

    /// <summary>
    /// Elements are round-tripped through JSON, so each element becomes a new instance with its Id
    /// kept, unlike LabelElement.Clone.
    /// </summary>
    public LabelDesign Clone() => new()
    {
        WidthMm = WidthMm, HeightMm = HeightMm, GapMm = GapMm,
        Elements = ParseElements(ElementsJson())
    };

    /// <summary>Z'ye göre sıralı eleman dizisi (çizim/baskı sırası aynı olsun diye tek merkez).</summary>
    public IEnumerable<LabelElement> Ordered => Elements.OrderBy(e => e.Z);
}
