/*
 * Renders a label design filled with data into a one-bit dot grid at a given printer resolution.
 * Render paints a white 32-bit GDI+ bitmap sized from the label's millimetre dimensions and walks
 * the design's Ordered elements through DrawElement. DrawElement wraps each shape in Rotated, so
 * the drawing code works in box-local coordinates, with width and height swapped for quarter
 * turns. Drawing problems become warning strings rather than failures. ToMono then thresholds the
 * finished bitmap into a MonoBitmap, which is returned with the warnings.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using CalleLix.Application;

namespace CalleLix.Hardware.Printing;

/// <summary>Etiketi monokrom bitmap'e çevirir: 1 = boyanacak nokta.
/// Metin, barkod ve QR aynı nokta ızgarasına çizilir.</summary>
public static class LabelRasterizer
{
    /// <param name="imagesDir">Logo dosyalarının klasörü. Dosyası yoksa kutuya çarpı çizilir, çökmezsiniz; uyarı <see cref="Result.Warnings"/>'e gider.</param>
    public static Result Render(LabelDesign d, LabelData data, int dpi, string? imagesDir = null)
    {
        // Both sides are floored at 8 dots, so a zero or tiny design size still gives a drawable
        // bitmap.
        int w = Math.Max(8, LabelGeometry.Dots(d.WidthMm, dpi));
        int h = Math.Max(8, LabelGeometry.Dots(d.HeightMm, dpi));
        var warnings = new List<string>();

        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        bmp.SetResolution(dpi, dpi);
        using (var g = Graphics.FromImage(bmp))
        {
            // Pixel units make every coordinate below a printer dot. Antialiasing is off and text
            // is grid-fitted at one bit per pixel, so edges land on whole dots and leave few grey
            // pixels for the ToMono threshold to decide.
            g.PageUnit = GraphicsUnit.Pixel;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            g.Clear(Color.White);

            foreach (var e in d.Ordered)
            {
                // Only the listed exception kinds are caught. That element is skipped and
                // reported, and later elements still draw; any other exception leaves Render.
                try { DrawElement(g, e, data, dpi, warnings, imagesDir); }
                catch (Exception ex) when (ex is ArgumentException or ExternalException or IOException or OutOfMemoryException)
                {
                    warnings.Add($"{LabelValidation.Describe(e)} çizilemedi: {ex.Message}");
                }
            }
        }
        // ToMono runs after the Graphics block is disposed, so all drawing is finished before the
        // pixels are locked.
        return new Result(ToMono(bmp), warnings);
    }

    /// <summary>Koyu ve opak noktalar = baskı.</summary>
    private static MonoBitmap ToMono(Bitmap bmp)
    {
        var m = new MonoBitmap(bmp.Width, bmp.Height);
        var rect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
        // 32 bpp üzerinde parlaklık eşiğiyle ikiye ayırıyoruz.
        var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // One buffer of Stride bytes is reused for every row, and each row is copied from its
            // own Stride offset.
            var row = new byte[data.Stride];
            for (int y = 0; y < bmp.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                for (int x = 0; x < bmp.Width; x++)
                {
                    int o = x * 4;   // B G R A
                    // Channels are weighted 0.114 blue, 0.587 green and 0.299 red, scaled by 1000.
                    // For example, pure red (0,0,255) gives 255*299/1000 = 76, which is below 128,
                    // so it prints.
                    int lum = (row[o] * 114 + row[o + 1] * 587 + row[o + 2] * 299) / 1000;
                    // A dot prints only when alpha is at least 128 and luminance is below 128;
                    // transparent pixels stay blank whatever their colour.
                    if (row[o + 3] >= 128 && lum < 128) m[x, y] = true;
                }
            }
        }
        finally { bmp.UnlockBits(data); }
        return m;
    }

    /// <summary>
    /// A point is 1/72 inch, so 10 pt at 203 dpi is 10/72*203 ≈ 28.2 dots.
    /// </summary>
    private static float PtToDots(double pt, int dpi) => (float)(pt / 72.0 * dpi);

    /// <summary>Öğe kutusunda Graphics'i döndürüp çizme yapar (90/180/270). Kutunun konumu dönmez; yön yalnızca içinde.</summary>
    private static void Rotated(Graphics g, LabelElement e, int dpi, Action<float, float> draw)
    {
        float x = LabelGeometry.Dots(e.X, dpi), y = LabelGeometry.Dots(e.Y, dpi);
        float w = LabelGeometry.Dots(e.W, dpi), h = LabelGeometry.Dots(e.H, dpi);
        // Folds any angle, including negative ones, into 0–359; for example, -90 becomes 270.
        // Angles other than exactly 90, 180 or 270 fall to the unrotated default.
        int r = ((e.Rotation % 360) + 360) % 360;
        var state = g.Save();
        // The clip is set before any transform, so it stays in page coordinates and confines
        // drawing to the element's box.
        g.SetClip(new RectangleF(x, y, w, h));
        switch (r)
        {
            // Each translation puts the origin at the box corner that becomes the local top-left
            // after rotating. The local area then maps back onto the same box; at 90 the local x
            // axis runs downward from the top-right corner.
            case 90: g.TranslateTransform(x + w, y); g.RotateTransform(90); break;
            case 180: g.TranslateTransform(x + w, y + h); g.RotateTransform(180); break;
            case 270: g.TranslateTransform(x, y + h); g.RotateTransform(270); break;
            default: g.TranslateTransform(x, y); break;
        }
        bool swap = r is 90 or 270;
        // Quarter turns hand the callback the box height as its width. Restore in finally clears
        // the clip and transform even if drawing throws.
        try { if (swap) draw(h, w); else draw(w, h); }
        finally { g.Restore(state); }
    }

    private static void DrawElement(Graphics g, LabelElement e, LabelData data, int dpi, List<string> warnings, string? imagesDir)
    {
        // The stroke is at least one dot, even when StrokeMm rounds to zero.
        int stroke = Math.Max(1, LabelGeometry.Dots(e.StrokeMm, dpi));
        switch (e.Kind)
        {
            case LabelElementKind.Text:
            case LabelElementKind.Field:
                var txt = data.Resolve(e);
                Rotated(g, e, dpi, (bw, bh) =>
                {
                    // Inverted text fills the box black first, then draws the text in white.
                    if (e.Inverted) g.FillRectangle(Brushes.Black, 0, 0, bw, bh);
                    if (txt.Length > 0) DrawText(g, e, txt, bw, bh, dpi, e.Inverted ? Brushes.White : Brushes.Black, warnings);
                });
                break;

            case LabelElementKind.Barcode:
                var code = LabelValidation.Encode(e, data);
                Rotated(g, e, dpi, (bw, bh) =>
                {
                    if (code.Ok) DrawBarcode(g, e, code, bw, bh, dpi, warnings);
                    else DrawError(g, bw, bh);
                });
                break;

            case LabelElementKind.Qr:
                var text = data.Resolve(e);
                Rotated(g, e, dpi, (bw, bh) =>
                {
                    var m = QrMatrix.Encode(text);
                    if (m == null) { DrawError(g, bw, bh); return; }
                    int n = m.GetLength(0);
                    // The module size is a whole number of dots, so all modules match. For
                    // example, 25 modules in a 100×80 box give floor(80/25) = 3 dots and use 75
                    // dots.
                    int mod = (int)Math.Floor(Math.Min(bw, bh) / n);
                    if (mod < 1) { warnings.Add("QR kod bu kutuya sığmıyor; kutuyu büyütün veya içeriği kısaltın."); DrawError(g, bw, bh); return; }
                    double mmPerMod = mod * 25.4 / dpi;
                    // For example, 2 dots at 203 dpi is about 0.25 mm and gives no warning, while
                    // 1 dot (about 0.125 mm) warns.
                    if (mmPerMod < 0.25) warnings.Add($"QR modülü {mmPerMod:0.00} mm: telefonla okunması zorlaşabilir (en az 0,3 mm önerilir).");
                    // Centres the symbol; with the 100×80 example, ox = floor(25/2) = 12 and oy =
                    // floor(5/2) = 2.
                    float ox = (float)Math.Floor((bw - mod * n) / 2.0), oy = (float)Math.Floor((bh - mod * n) / 2.0);
                    for (int cy = 0; cy < n; cy++)
                        for (int cx = 0; cx < n; cx++)
                            if (m[cy, cx]) g.FillRectangle(Brushes.Black, ox + cx * mod, oy + cy * mod, mod, mod);
                });
                break;

            case LabelElementKind.Rectangle:
                Rotated(g, e, dpi, (bw, bh) =>
                {
                    if (e.Filled) { g.FillRectangle(Brushes.Black, 0, 0, bw, bh); return; }
                    // The outline is four filled bars inside the box, so the stroke grows inward
                    // and stays within the clip.
                    g.FillRectangle(Brushes.Black, 0, 0, bw, stroke);
                    g.FillRectangle(Brushes.Black, 0, bh - stroke, bw, stroke);
                    g.FillRectangle(Brushes.Black, 0, 0, stroke, bh);
                    g.FillRectangle(Brushes.Black, bw - stroke, 0, stroke, bh);
                });
                break;

            case LabelElementKind.Line:
                // A line is a horizontal bar centred vertically in the box; any other direction
                // comes from the element's rotation.
                Rotated(g, e, dpi, (bw, bh) => g.FillRectangle(Brushes.Black, 0, (float)Math.Floor((bh - stroke) / 2.0), bw, stroke));
                break;

            case LabelElementKind.Ellipse:
                Rotated(g, e, dpi, (bw, bh) =>
                {
                    if (e.Filled) { g.FillEllipse(Brushes.Black, 0, 0, bw, bh); return; }
                    using var pen = new Pen(Color.Black, stroke);
                    // A pen is centred on its path, so insetting by half the stroke keeps the
                    // whole outline inside the box.
                    g.DrawEllipse(pen, stroke / 2f, stroke / 2f, Math.Max(1, bw - stroke), Math.Max(1, bh - stroke));
                });
                break;

            case LabelElementKind.Image:
                // Etiket logosu; dosya yoksa kutuya çarpı çizilir.
                string path = imagesDir == null ? "" : Path.Combine(imagesDir, Path.GetFileName(e.ImageFile ?? ""));
                // Path.GetFileName drops any directory part of ImageFile, so only a file directly
                // in imagesDir is looked up. Without imagesDir, the existence check fails and the
                // cross is drawn.
                Rotated(g, e, dpi, (bw, bh) =>
                {
                    if (e.ImageFile is not { Length: > 0 } || !File.Exists(path)) { DrawError(g, bw, bh); warnings.Add($"Logo dosyası bulunamadı: {e.ImageFile}"); return; }
                    using var img = Image.FromFile(path);
                    // Scaling by the smaller ratio keeps the aspect ratio. A 200×100 image in a
                    // 100×100 box gets k = 0.5 and is drawn 100×50, 25 dots down.
                    float k = Math.Min(bw / img.Width, bh / img.Height);
                    float iw = img.Width * k, ih = img.Height * k;
                    g.DrawImage(img, (bw - iw) / 2, (bh - ih) / 2, iw, ih);
                });
                break;
        }
    }

    private static void DrawError(Graphics g, float bw, float bh)
    {
        using var pen = new Pen(Color.Black, 1);
        // DrawRectangle covers one pixel more than its width and height, so the sizes are reduced
        // by one to stay inside the box.
        g.DrawRectangle(pen, 0, 0, bw - 1, bh - 1);
        g.DrawLine(pen, 0, 0, bw, bh);
        g.DrawLine(pen, bw, 0, 0, bh);
    }

    private static Font MakeFont(LabelElement e, float sizeDots)
    {
        var style = (e.Bold ? FontStyle.Bold : 0) | (e.Italic ? FontStyle.Italic : 0) | (e.Strike ? FontStyle.Strikeout : 0);
        // If the family cannot be created, the fallback uses the same size and style.
        try { return new Font(string.IsNullOrWhiteSpace(e.FontFamily) ? "Segoe UI" : e.FontFamily, Math.Max(1, sizeDots), style, GraphicsUnit.Pixel); }
        catch (ArgumentException) { return new Font("Segoe UI", Math.Max(1, sizeDots), style, GraphicsUnit.Pixel); }
    }

    private static StringFormat Format(TextAlign a, bool wrap)
    {
        // Flags of 0 allow wrapping; NoWrap keeps the text on one line.
        return new StringFormat(wrap ? 0 : StringFormatFlags.NoWrap)
        {
            Alignment = a == TextAlign.Center ? StringAlignment.Center : a == TextAlign.Right ? StringAlignment.Far : StringAlignment.Near,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
        };
    }

    /// <summary>Metni kutuya sığdırır: ShrinkToFit açıksa yazı küçültülür; yine sığmazsa metin üç noktayla kısaltılır
    /// ve uyarı eklenir.</summary>
    private static void DrawText(Graphics g, LabelElement e, string s, float bw, float bh, int dpi, Brush brush, List<string> warnings)
    {
        float sz = PtToDots(e.FontPt, dpi);
        float min = PtToDots(4, dpi);
        using var fmt = Format(e.Align, true);

        var font = MakeFont(e, sz);
        SizeF Need() => g.MeasureString(s, font, new SizeF(bw, 10000), fmt);
        try
        {
            // Each pass shrinks the font by 8% while either check fails. One check is the wrapped
            // height against the box height, with half a dot of slack. The other is the one-line
            // width against the box width times the lines that fit. Shrinking stops at 4 pt; for
            // example, 12 pt goes to 11.04, then 10.16.
            if (e.ShrinkToFit)
                while ((Need().Height > bh + 0.5f || g.MeasureString(s, font, new SizeF(10000, 10000), fmt).Width >
                        bw * Math.Max(1, Math.Floor(bh / Math.Max(1f, font.GetHeight(g))))) && sz > min)
                { sz *= 0.92f; font.Dispose(); font = MakeFont(e, sz); }

            // Yine de sığmıyorsa (küçültülse bile) kutu dışına taşmaktansa kırpıyoruz; kullanıcıya bildiriyoruz.
            bool overflows = Need().Height > bh + 0.5f;
            // The check is repeated after shrinking. EllipsisCharacter trimming makes DrawString
            // cut the text, so it never spills past the box.
            if (overflows) warnings.Add($"“{LabelValidation.Describe(e)}” kutuya sığmıyor; metin kısaltıldı.");
            g.DrawString(s, font, brush, new RectangleF(0, 0, bw, bh), fmt);
        }
        finally { font.Dispose(); }
    }

    private static void DrawBarcode(Graphics g, LabelElement e, BarcodeResult r, float bw, float bh, int dpi, List<string> warnings)
    {
        var (lq, rq) = Barcodes.QuietZone(r.Kind);
        int total = r.Modules.Length + lq + rq;
        // For example, 95 modules plus 9+9 quiet modules is 113. A 400-dot box then gives 3 dots
        // per module (339 dots), and ox = floor(61/2) + 27 = 57.
        int mod = (int)Math.Floor(bw / total);
        if (mod < 1) { warnings.Add("Barkod bu genişliğe sığmıyor (sessiz bölge dahil)."); DrawError(g, bw, bh); return; }

        // Kod alanı önce, insan okunur satır alttan ayrılıyor: barkod kutunun altına taşamaz.
        float textH = e.ShowHumanText ? (float)Math.Min(bh * 0.30, PtToDots(7, dpi) * 1.25) : 0;
        float barH = Math.Max(1, (float)Math.Floor(bh - textH));
        float ox = (float)Math.Floor((bw - total * mod) / 2.0) + lq * mod;

        int i = 0;
        while (i < r.Modules.Length)
        {
            if (!r.Modules[i]) { i++; continue; }
            // Each run of dark modules becomes one rectangle, so adjacent bars leave no seams.
            int j = i; while (j < r.Modules.Length && r.Modules[j]) j++;
            g.FillRectangle(Brushes.Black, ox + i * mod, 0, (j - i) * mod, barH);
            i = j;
        }

        if (e.ShowHumanText && textH > 0)
        {
            using var fmt = Format(TextAlign.Center, false);
            float sz = textH / 1.25f;
            var font = new Font("Consolas", Math.Max(1, sz), FontStyle.Regular, GraphicsUnit.Pixel);
            // Shrinks by 12% per step until the text fits the width or the size is no longer above
            // 4 dots.
            while (g.MeasureString(r.Text, font).Width > bw && sz > 4)
            { sz *= 0.88f; font.Dispose(); font = new Font("Consolas", sz, FontStyle.Regular, GraphicsUnit.Pixel); }
            // The text goes into the band under the bars, centred horizontally.
            g.DrawString(r.Text, font, Brushes.Black, new RectangleF(0, barH, bw, bh - barH), fmt);
            font.Dispose();
        }
    }

    /// <summary>
    /// Bundles the dot grid with the warnings collected while drawing.
    /// </summary>
    public sealed record Result(MonoBitmap Bitmap, List<string> Warnings);
}
