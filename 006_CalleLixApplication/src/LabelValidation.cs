/*
 * Checks a label design before printing and encodes its barcodes. Check walks every element and
 * collects problems. The flag is true for hard errors (out-of-range size, an unencodable barcode,
 * an empty QR) and false for warnings such as overflow or a short bar height. Barcode checks go
 * through Encode, which picks the symbology via Suggest when it is set to Auto.
 */
using System.Linq;
using CalleLix.Domain;

namespace CalleLix.Application;

public static class LabelValidation
{
    public static List<LabelProblem> Check(LabelDesign d, LabelData data, int dpi)
    {
        var problems = new List<LabelProblem>();
        // Both dimensions are checked in mm, with no DPI involved.
        if (d.WidthMm < 10 || d.HeightMm < 8 || d.WidthMm > 220 || d.HeightMm > 400)
            problems.Add(new LabelProblem(null, true, "Etiket ölçüsü 10×8 mm ile 220×400 mm arasında olmalı."));

        foreach (var e in d.Elements)
        {
            // Taşan öğe baskıyı engellemez; yalnız taşan kısım basılmaz.
            if (e.X < -0.01 || e.Y < -0.01 || e.X + e.W > d.WidthMm + 0.01 || e.Y + e.H > d.HeightMm + 0.01)
                problems.Add(new LabelProblem(e.Id, false, $"“{Describe(e)}” etiketin dışına taşıyor; taşan kısım basılmaz."));

            if (e.Kind == LabelElementKind.Barcode)
            {
                var enc = Encode(e, data);
                if (!enc.Ok) { problems.Add(new LabelProblem(e.Id, true, "Barkod basılamaz: " + enc.Error)); continue; }
                if (enc.Warning is { } w)
                    problems.Add(new LabelProblem(e.Id, false, w));
                // At 90° or 270° the bars run along the element's height, so H becomes the length
                // available for modules.
                var len = e.Rotation is 90 or 270 ? e.H : e.W;
                var (_, _, _, fitErr) = LabelGeometry.Fit(enc.Kind, enc.Modules.Length, len, dpi);
                // A fit message is a hard error only when the length in dots is fewer than the
                // modules plus both quiet zones. In other cases it stays a warning.
                if (fitErr is not null)
                    problems.Add(new LabelProblem(e.Id, LabelGeometry.Dots(len, dpi) < enc.Modules.Length
                        + Barcodes.QuietZone(enc.Kind).left + Barcodes.QuietZone(enc.Kind).right, fitErr));
                // The bar height is the side across the modules. Anything under 5 mm is flagged,
                // but printing is not blocked.
                var across = e.Rotation is 90 or 270 ? e.W : e.H;
                if (across < 5)
                    problems.Add(new LabelProblem(e.Id, false, $"Barkod yüksekliği {across:0.#} mm: el okuyucular için en az 8–10 mm önerilir."));
            }

            // A QR element whose resolved content is empty is a hard error.
            if (e.Kind == LabelElementKind.Qr && string.IsNullOrEmpty(data.Resolve(e)))
                problems.Add(new LabelProblem(e.Id, true, "QR içeriği boş."));
        }
        return problems;
    }

    /// <summary>Bir barkod öğesini basım için kodlar.</summary>
    public static BarcodeResult Encode(LabelElement e, LabelData data)
    {
        var content = data.Resolve(e);
        // Whitespace-only content also fails before any symbology is tried.
        if (string.IsNullOrWhiteSpace(content))
            return BarcodeResult.Fail("ürünün barkod numarası yok.");

        // Only EAN-13 and EAN-8 have their own encoders, and every other kind falls through to
        // Code 128.
        var kind = e.Symbology == BarcodeKind.Auto ? Suggest(content) : e.Symbology;
        var r = kind switch
        {
            BarcodeKind.Ean13 => Barcodes.Ean13(content),
            BarcodeKind.Ean8 => Barcodes.Ean8(content),
            _ => Barcodes.Code128(content),
        };
        // The result is tagged with the chosen kind, which matters under Auto because the encoder
        // result may not carry it.
        BarcodeResult res = r with { Kind = kind };
        // Otomatikte kontrol hanesi geçersiz 8 ya da 13 haneli bir numara EAN seçilmez, Code 128 basılır;
        // numaranın GS1 kayıtlı bir ürün barkodu olmadığı uyarı olarak eklenir.
        if (e.Symbology == BarcodeKind.Auto && kind == BarcodeKind.Code128 && res.Ok
            && content.Trim().All(char.IsAsciiDigit) && content.Trim().Length is 8 or 13)
            res = res with { Warning = content.Trim() + ": EAN kontrol hanesi geçersiz; EAN yerine Code 128 basılır (el okuyucu aynı numarayı okur, ancak bu numara GS1 kayıtlı bir ürün barkodu değildir)." };
        return res;
    }

    public static BarcodeKind Suggest(string code)
    {
        // Null becomes an empty string, which fails both length tests and gets Code 128. An EAN is
        // picked only for all digits, the exact length, and an encoder that accepts the check
        // digit. For example, 7 digits gives Code 128.
        var c = (code ?? "").Trim();
        if (c.All(char.IsAsciiDigit) && c.Length == 13 && Barcodes.Ean13(c).Ok) return BarcodeKind.Ean13;
        if (c.All(char.IsAsciiDigit) && c.Length == 8 && Barcodes.Ean8(c).Ok) return BarcodeKind.Ean8;
        return BarcodeKind.Code128;
    }

    public static string Describe(LabelElement e) => e.Kind switch
    {
        LabelElementKind.Field => LabelData.Name(e.Field),
        LabelElementKind.Text => "Metin: " + (e.Text.Length > 20 ? e.Text[..20] + "…" : e.Text),
        LabelElementKind.Barcode => "Barkod (" + (e.Symbology == BarcodeKind.Auto ? "otomatik" : e.Symbology.ToString()) + ")",
        LabelElementKind.Qr => "QR kod",
        LabelElementKind.Rectangle => "Dikdörtgen",
        LabelElementKind.Line => "Çizgi",
        LabelElementKind.Ellipse => "Elips",
        LabelElementKind.Image => "Logo / görsel",
        _ => e.Kind.ToString(),
    };
}
