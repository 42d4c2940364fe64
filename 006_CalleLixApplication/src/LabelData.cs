/*
 * Builds one field-to-text map per product so the label preview and the printed label read the
 * same strings. FromProduct fills each field from a Product plus optional discount, lot, expiry
 * and print date, formatting money, dates and rates with Turkish culture. Resolve then turns a
 * label element into its final text: fixed text, a prefixed and suffixed field value, or barcode
 * content.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// “Dosyadan oku” alan içerikleri için TEK veri yolu. Önizleme ile baskı aynı sözlükten beslenir — ikisi
/// ayrı ayrı hesaplanırsa “ekranda doğru gözüküyordu ama yazıcı farklı bastı” parçalanır.
/// </summary>
public sealed class LabelData
{
    /// <summary>
    /// Fixed Turkish culture makes output independent of the machine's locale; for example
    /// Money(1249.90m) gives "1.249,90 ₺", with a dot for thousands and a comma for decimals.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    private readonly Dictionary<LabelField, string> v = [];

    /// <summary>
    /// Null writes are stored as "" and missing keys read as "", so callers never see null;
    /// Resolve's length check depends on this.
    /// </summary>
    public string this[LabelField f]
    {
        set => v[f] = value ?? "";
        get => v.TryGetValue(f, out var s) ? s : "";
    }

    /// <summary>Para metni: “₺” ile.</summary>
    public static string Money(decimal d) => d.ToString("#,##0.00", Tr) + " ₺";

    /// <summary>
    /// printDate falls back to the current time, so two calls can give different PrintDate values.
    /// </summary>
    public static LabelData FromProduct(Product p, string company, decimal? discountedPrice = null,
        string? lot = null, DateTime? expiry = null, DateTime? printDate = null)
    {
        var d = new LabelData();
        d[LabelField.ProductName] = p.Name;
        d[LabelField.Brand] = p.Brand ?? "";
        d[LabelField.Model] = p.Model ?? "";
        d[LabelField.Variant] = p.Variant ?? "";
        d[LabelField.Size] = p.Size ?? "";
        d[LabelField.Color] = p.Color ?? "";
        d[LabelField.Barcode] = p.Barcode ?? "";
        d[LabelField.StockCode] = p.StockCode ?? "";
        d[LabelField.Category] = p.Category?.Name ?? "";
        d[LabelField.Description] = p.Description ?? "";
        d[LabelField.Company] = company;

        // Any unit other than kilogram, gram or litre falls back to "adet".
        d[LabelField.Unit] = p.Unit switch { UnitType.Kilogram => "kg", UnitType.Gram => "g", UnitType.Litre => "L", _ => "adet" };
        // "0.##" drops trailing zeros: 20 gives "%20" and 18.5 gives "%18,5".
        d[LabelField.VatRate] = "%" + p.VatRate.ToString("0.##", Tr);
        d[LabelField.PrintDate] = (printDate ?? DateTime.Now).ToString("dd.MM.yyyy", Tr);

        d[LabelField.Lot] = lot ?? "";
        d[LabelField.ExpiryDate] = expiry?.ToString("dd.MM.yyyy", Tr) ?? "";

        // İndirim: satış fiyatının altındaki fiyatta “Fiyat” indirimli olana yazılır; ikisi de ayrı alan olarak
        // erişilebilir kalır — tasarımcı ister ikisini de basabilir (“₺100'ü ₺74,90”).
        if (discountedPrice.HasValue && discountedPrice < p.SalePrice)
        {
            // This branch runs only when the discount is strictly below SalePrice; an equal or
            // higher value goes to the else branch. With Sample's values, Price and
            // DiscountedPrice are "999,90 ₺" and OldPrice is "1.249,90 ₺".
            d[LabelField.Price] = Money(discountedPrice.Value);
            d[LabelField.DiscountedPrice] = Money(discountedPrice.Value);
            d[LabelField.OldPrice] = Money(p.SalePrice);
        }
        else
        {
            d[LabelField.Price] = Money(p.SalePrice);
            // Empty values make Field elements bound to these fields resolve to "", so their
            // prefix and suffix are not printed either.
            d[LabelField.DiscountedPrice] = "";
            d[LabelField.OldPrice] = "";
        }
        // This must come after Unit is set, because it reads that field back. It always uses
        // SalePrice, even when discounted: "1.249,90 ₺ / adet".
        d[LabelField.UnitPrice] = Money(p.SalePrice) + " / " + d[LabelField.Unit];
        return d;
    }

    /// <summary>Örnek değerler — tasarım önizlemesi için.</summary>
    public static LabelData Sample(string company = "Örnek İşletme") => FromProduct(new Product
    {
        Name = "Örnek Ürün Adı", Brand = "Marka", Model = "Model 2026", Variant = "Klasik",
        Size = "42", Color = "Siyah", Barcode = "8690000000012", StockCode = "STK-0001",
        SalePrice = 1249.90m, Description = "Kısa açıklama", VatRate = 20
    }, company, discountedPrice: 999.90m, lot: "L2611", expiry: DateTime.Today.AddMonths(12));

    /// <summary><see cref="LabelField"/> için kullanıcıya gösterilen ad.</summary>
    public static string Name(LabelField f) => f switch
    {
        LabelField.ProductName => "Ürün adı",
        LabelField.Brand => "Marka",
        LabelField.Model => "Model",
        LabelField.Variant => "Varyant / çeşit",
        LabelField.Size => "Beden / ölçü",
        LabelField.Color => "Renk",
        LabelField.Barcode => "Barkod numarası",
        LabelField.StockCode => "Stok kodu",
        LabelField.Price => "Satış fiyatı (indirim varsa indirimli)",
        LabelField.DiscountedPrice => "İndirimli fiyat",
        LabelField.OldPrice => "Eski fiyat (indirim varsa)",
        LabelField.UnitPrice => "Birim fiyat",
        LabelField.Unit => "Birim",
        LabelField.Category => "Kategori",
        LabelField.Description => "Açıklama",
        LabelField.Company => "Firma adı",
        LabelField.PrintDate => "Baskı tarihi",
        LabelField.Lot => "Lot / parti no",
        LabelField.ExpiryDate => "Son kullanma tarihi",
        LabelField.VatRate => "KDV oranı",
        _ => f.ToString()
    };

    /// <summary>
    /// Bir elemanın BASILACAK TEK metni. Barkod/QR için sonuç barkod içeriğidir — çizim ve baskı aynı
    /// yoldan okur, yoksa ikiside farklı şey basardı.
    /// </summary>
    public string Resolve(LabelElement e) => e.Kind switch
    {
        LabelElementKind.Text => e.Text,
        LabelElementKind.Field => this[e.Field] is { Length: > 0 } s ? e.Prefix + s + e.Suffix : "",
        LabelElementKind.Barcode or LabelElementKind.Qr => e.UseField ? this[e.Field] : e.Text,
        _ => ""
    };
}
