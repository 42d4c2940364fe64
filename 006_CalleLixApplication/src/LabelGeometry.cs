namespace CalleLix.Application;

/// <summary>Milimetre ↔ yazıcı noktası ve barkodun verilen uzunluğa sığması.</summary>
public static class LabelGeometry
{
    /// <summary>El okuyucuların güvenle okuduğu en ince modül (≈7.5 mil).</summary>
    public const double MinModuleMm = 0.19;

    /// <summary>mm → nokta, en yakın tam sayıya yuvarlanır (203 DPI'da 50 mm = 400 nokta).</summary>
    public static int Dots(double mm, int dpi) => (int)Math.Round(mm * dpi / 25.4);

    /// <summary>
    /// Modüller + sessiz bölge <paramref name="lengthMm"/>'ye tam nokta genişliğinde sığdırılır.
    /// Modül 1 noktadan darsa sığmaz; <see cref="MinModuleMm"/>'den inceyse uyarı döner.
    /// </summary>
    public static (int ModuleDots, int TotalDots, double ModuleMm, string? Error) Fit(BarcodeKind kind, int modules, double lengthMm, int dpi)
    {
        var (left, right) = Barcodes.QuietZone(kind);
        var total = modules + left + right;
        var mod = total > 0 ? Dots(lengthMm, dpi) / total : 0;
        var mm = dpi > 0 ? mod * 25.4 / dpi : 0;
        if (mod < 1) return (0, 0, 0, "Barkod bu genişliğe sığmıyor (sessiz bölge dahil).");
        return (mod, mod * total, mm, mm < MinModuleMm
            ? $"Barkod çizgileri çok ince ({mm:0.###} mm/modül); okuyucu zorlanabilir, barkodu genişletin."
            : null);
    }
}
