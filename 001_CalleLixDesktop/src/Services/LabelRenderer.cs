using System.IO;
using CalleLix.Application;
using CalleLix.Hardware.Printing;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Etiketi 1-bit raster'a çevirir. Mantık Hardware'dedir.
/// </summary>
public static class LabelRenderer
{
    /// <summary>Etiket görsellerinin arandığı klasör.</summary>
    public static string ImagesDir => Path.Combine(AppPaths.DataDir, "etiket-gorselleri");

    /// <summary>
    /// Only Bitmap is used on the printing path; Warnings are passed through for callers that show
    /// them.
    /// </summary>
    public static Result Render(LabelDesign d, LabelData data, int dpi)
    {
        var r = CalleLix.Hardware.Printing.LabelRasterizer.Render(d, data, dpi, ImagesDir);
        return new Result(r.Bitmap, r.Warnings);
    }

    public sealed record Result(MonoBitmap Bitmap, List<string> Warnings);

    /// <summary>Ekran önizlemesi için 1-bit raster → WPF resmi (siyah=basılan).</summary>
    public static BitmapSource ToBitmapSource(MonoBitmap m)
    {
        var inverted = new byte[m.Data.Length];
        // Raster'da 1=basılan (siyah); WPF BlackWhite'ta 1=beyaz, bu yüzden bitler ters çevrilir.
        for (int i = 0; i < inverted.Length; i++) inverted[i] = (byte)~m.Data[i];
        // The inverted buffer has the same length and stride as the raster, so the row layout is
        // unchanged.
        var src = BitmapSource.Create(m.Width, m.Height, 96, 96, PixelFormats.BlackWhite, null, inverted, m.Stride);
        // Freezing makes the image read-only and usable from threads other than the one that
        // created it.
        src.Freeze();
        return src;
    }

}
