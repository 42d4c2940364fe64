namespace CalleLix.Application;

public sealed record LabelPreset(string Name, double WidthMm, double HeightMm, string Use);

/// <summary>
/// Hazır tasarımcı boyutları: “30 × 20 mm”, “40 × 30 mm”, “50 × 30 mm”, “58 × 40 mm”, “100 × 50 mm”.
/// </summary>
public static class LabelPresets
{
    public static readonly LabelPreset[] All =
    [
        new("30 × 20 mm",  30, 20, "Küçük ürün, takı, kozmetik, kırtasiye (barkod + fiyat)"),
        new("40 × 30 mm",  40, 30, "Raf/ürün etiketi: ad, barkod, fiyat"),
        new("50 × 30 mm",  50, 30, "En yaygın perakende etiketi: ad, marka, barkod, fiyat"),
        new("58 × 40 mm",  58, 40, "Giyim/ayakkabı kutusu: model, beden, renk, barkod, fiyat"),
        new("100 × 50 mm", 100, 50, "Koli, raf fiyat kartı, kampanya etiketi")
    ];

    /// <summary>
    /// Başlangıç düzeni: en üstte ürün adı, altta barkod, sağ altta fiyat. Küçük etikette (yüksekliği
    /// ≤22 mm) marka atlanır; marka yalnızca yüksekliği ≥30 mm olan etikette eklenir.
    /// </summary>
    public static LabelDesign Starter(double w, double h)
    {
        var d = new LabelDesign { WidthMm = w, HeightMm = h };
        // The margin is 5% of the shorter side, never below 1 mm. For 30×20 it is 1 mm, for 50×30
        // it is 1.5 mm, and for 100×50 it is 2.5 mm.
        var p = Math.Max(1.0, Math.Min(w, h) * 0.05);          // kenar boşluğu
        // There are three height bands: small for h ≤ 22, medium for 22 < h < 30, and large for h
        // ≥ 30. Only the large band gets a brand line.
        bool small = h <= 22;

        // Ürün adı
        d.Elements.Add(new LabelElement
        {
            Kind = LabelElementKind.Field, Field = LabelField.ProductName,
            X = p, Y = p, W = w - 2 * p, H = small ? h * 0.22 : h * 0.18,
            FontPt = small ? 6 : 8, Bold = true, Z = 1
        });

        // Marka (büyük etikette)
        if (!small && h >= 30)
            d.Elements.Add(new LabelElement
            {
                Kind = LabelElementKind.Field, Field = LabelField.Brand,
                X = p, Y = p + h * 0.18, W = (w - 2 * p) * 0.6, H = h * 0.12,
                FontPt = 6, Z = 2
            });

        // Barkod (ortadan alta)
        double barH = small ? h * 0.48 : h >= 30 ? h * 0.36 : h * 0.42;
        // For 50×30 the bands do not overlap: name 1.5–6.9, brand 6.9–10.5, barcode 11.4–22.2 and
        // price 22.5–28.5 mm.
        double barY = small ? h * 0.26 : h >= 30 ? h * 0.38 : h * 0.30;
        d.Elements.Add(new LabelElement
        {
            Kind = LabelElementKind.Barcode, Field = LabelField.Barcode,
            Symbology = BarcodeKind.Auto,
            X = p, Y = barY, W = w - 2 * p, H = barH, Z = 3
        });

        // Fiyat (sağ alt)
        d.Elements.Add(new LabelElement
        {
            Kind = LabelElementKind.Field, Field = LabelField.Price,
            X = w * 0.45, Y = h - p - h * (small ? 0.24 : 0.20),
            W = w * 0.55 - p, H = h * (small ? 0.24 : 0.20),
            FontPt = small ? 8 : 12, Bold = true, Align = TextAlign.Right, Z = 4
        });
        // The elements get Z values 1 to 4 in the order added, so the price draws on top. GapMm
        // stays at its default of 2.
        return d;
    }
}
