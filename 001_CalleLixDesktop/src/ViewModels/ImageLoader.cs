/*
 * Loads an image file from disk as a frozen, downscaled bitmap, returning null when the path is
 * blank, missing, or fails to decode.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Ürün görselini diskten yükler — bulunamazsa null döner.</summary>
public static class ImageLoader
{
    public static ImageSource? Load(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad; // dosya kilitlenmez
            img.DecodePixelWidth = 160; // izgara için küçült — belleği şişirme
            // A relative path throws here; the catch below turns that into null.
            img.UriSource = new Uri(path, UriKind.Absolute);
            img.EndInit();
            // Freezing makes the bitmap read-only, so it can be shared across threads and
            // bindings.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }
}
