/*
 * Turns label images into printer jobs and stores the label printer profiles. A MonoBitmap is a
 * packed 1-bit raster, and the same bytes feed three outputs. Tspl inverts them into a BITMAP
 * command, Zpl hex-encodes them into a ^GFA field, and LabelPdf compresses them into a 1-bit PDF
 * image. LabelPrinterProfile supplies DPI, offsets, darkness, speed and the 180° flag to both
 * printer languages. LabelPrinterStore loads and saves the profile list as JSON with enum names.
 * QrMatrix turns text into a square module grid.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QRCoder;

namespace CalleLix.Application;

/// <summary>1-bit (mono) raster: i = 1 siyah basar. Satır 8 piksele hizalanmıştır (TSPL ve PNG için ortak).</summary>
public sealed class MonoBitmap
{
    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Each row is padded to a whole byte. For example, a width of 203 gives (203+7)/8 = 26 bytes
    /// per row, and the last 5 bits of each row are never set.
    /// </summary>
    public int Stride => (Width + 7) / 8;
    public byte[] Data { get; }

    /// <summary>
    /// The buffer starts all zero, which is all white.
    /// </summary>
    public MonoBitmap(int w, int h) { Width = w; Height = h; Data = new byte[((w + 7) / 8) * h]; }

    public bool this[int x, int y]
    {
        // Pixel x lives in byte x/8 of its row, with the leftmost pixel in the high bit. For x =
        // 10 that is byte 1 with mask 0x80 >> 2 = 0x20. Reads outside the bitmap return false.
        get => x >= 0 && y >= 0 && x < Width && y < Height && (Data[y * Stride + x / 8] & (0x80 >> x % 8)) != 0;
        set
        {
            // Writes outside the bitmap are dropped silently, so drawing code can clip without
            // checking bounds itself.
            if (x < 0 || y < 0 || x >= Width || y >= Height) return;
            ref var b = ref Data[y * Stride + x / 8];
            if (value) b |= (byte)(0x80 >> x % 8);
            else b &= (byte)~(0x80 >> x % 8);
        }
    }

    public void FillRect(int x, int y, int w, int h, bool black = true)
    {
        // The rectangle is clipped to the bitmap, and a zero or negative w or h draws nothing.
        for (var yy = Math.Max(0, y); yy < Math.Min(Height, y + h); yy++)
            for (var xx = Math.Max(0, x); xx < Math.Min(Width, x + w); xx++)
                this[xx, yy] = black;
    }

    public int BlackCount()
    {
        var n = 0;
        foreach (var b in Data) n += System.Numerics.BitOperations.PopCount(b);
        return n;
    }

    /// <summary>Yazıcının geçiş yönü ayarı üretilemeyen markalarda satır sırasını ve biti ters çevirir =
    /// 180° döndürme. Satır 8 hizalı kalır.</summary>
    public MonoBitmap Rotate180()
    {
        // Pixel (x, y) moves to (W-1-x, H-1-y). Only black pixels are copied, because the new
        // buffer starts white.
        var o = new MonoBitmap(Width, Height);
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                if (this[x, y]) o[Width - 1 - x, Height - 1 - y] = true;
        return o;
    }
}

/// <summary>Yazıcıya ait, etiketten bağımsız basım ayarları. Tüketim yazıcısı ile karıştırılmaz.</summary>
public sealed class LabelPrinterProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Etiket yazıcısı";
    public LabelLanguage Language { get; set; } = LabelLanguage.Tspl;
    public PrinterConnection Connection { get; set; } = PrinterConnection.WindowsQueue;
    public string PrinterName { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 9100;
    public int Dpi { get; set; } = 203;

    public int Darkness { get; set; } = 8;
    public int Speed { get; set; } = 4;
    public double OffsetXmm { get; set; } = 0;
    public double OffsetYmm { get; set; } = 0;
    public bool Rotate180 { get; set; }
    public double GapMm { get; set; } = 2;

    public bool IsDefault { get; set; }
    public Guid? DefaultTemplateId { get; set; }
    public string? LastTest { get; set; }

    /// <summary>
    /// The File and WindowsQueue targets ignore Host and always pass port 9100. Only Tcp uses the
    /// profile's Host and Port.
    /// </summary>
    public PrinterTarget Target() => Connection switch
    {
        PrinterConnection.Tcp => new PrinterTarget(PrinterConnection.Tcp, PrinterName, Host, Port, 9600),
        PrinterConnection.File => new PrinterTarget(PrinterConnection.File, PrinterName, "", 9100, 9600),
        _ => new PrinterTarget(PrinterConnection.WindowsQueue, PrinterName, "", 9100, 9600),
    };

    public string Describe()
    {
        var lang = Language switch
        {
            LabelLanguage.Tspl => "TSPL/TSPL2 (TSC, Xprinter, Gprinter uyumlu)",
            LabelLanguage.Zpl => "ZPL II (Zebra ve ZPL öykünmeli yazıcılar)",
            _ => "Windows yazıcı sürücüsü",
        };
        var conn = Connection switch
        {
            PrinterConnection.Tcp => $"Ethernet {Host}:{Port}",
            PrinterConnection.File => "Dosyaya (deneme)",
            _ => "USB / Windows kuyruğu: " + PrinterName,
        };
        return $"{lang} · {Dpi} DPI · {conn}";
    }
}

/// <summary>Etiket yazıcı profilleri. Tüketim yazıcısı listesi karıştırılmaz.</summary>
public static class LabelPrinterStore
{
    /// <summary>
    /// Enums are stored by name, so the JSON keeps values such as "Tspl" or "Tcp" rather than
    /// numbers.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true,
    };

    public static string PathIn(string dataDir) => System.IO.Path.Combine(dataDir, "cihazlar", "etiket-yazicilari.json");

    public static List<LabelPrinterProfile> Load(string dataDir)
    {
        try
        {
            var path = PathIn(dataDir);
            // A missing file is not an error and gives an empty list, as does a file whose JSON is
            // null.
            if (!System.IO.File.Exists(path)) return [];
            return System.Text.Json.JsonSerializer.Deserialize<List<LabelPrinterProfile>>(System.IO.File.ReadAllText(path), Json) ?? [];
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or System.IO.IOException)
        {
            return []; // bozuk ya da okunamayan dosyada boş liste döner; yazıcılar yeniden kurulur
        }
    }

    public static void Save(string dataDir, List<LabelPrinterProfile> list)
    {
        var path = PathIn(dataDir);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // This changes the caller's list in place: if no profile is marked default, the first one
        // becomes default before writing.
        if (list.Count > 0 && !list.Any(x => x.IsDefault)) list[0].IsDefault = true;
        // The JSON goes to a side file first and then replaces the target with overwrite.
        var tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(list, Json));
        System.IO.File.Move(tmp, path, true); // atomik: yarım yazılmış bir dosya etiket yazıcılarını
    }                                          // tamamen kaybettirmez
}

/// <summary>Nokta yazıcı dili (TSPL/TSPL2). TSC, Xprinter ve Gprinter bu dili uygular; boyut ve ayarlar
/// her iş başına yazıcıya gönderilir (hafıza formatına güvenilmez).
/// Payload Windows RAW ve TCP 9100'e aynı gider.</summary>
public static class Tspl
{
    /// <summary>
    /// The invariant culture keeps the decimal point as '.' whatever the machine's locale. "0.##"
    /// drops trailing zeros, so 40 gives "40" and 25.125 gives "25.13".
    /// </summary>
    static string F(double d) => d.ToString("0.##", Inv);

    /// <summary>CRLF sonlu: el kitaplarındaki örneklerle aynı sınır.</summary>
    public static byte[] Header(LabelPrinterProfile p, double wMm, double hMm, double gapMm)
    {
        var sb = new StringBuilder();
        sb.Append($"SIZE {F(wMm)} mm,{F(hMm)} mm\r\n");
        sb.Append($"GAP {F(gapMm)} mm,0 mm\r\n");
        // The profile's 180° flag maps to DIRECTION 1.
        sb.Append($"DIRECTION {(p.Rotate180 ? 1 : 0)},0\r\n");
        sb.Append("REFERENCE 0,0\r\n");
        sb.Append("OFFSET 0 mm\r\n");
        // Speed is forced into 1–12 and density into 0–15 before sending, so an out-of-range
        // profile value still yields a valid command.
        sb.Append($"SPEED {Math.Clamp(p.Speed, 1, 12)}\r\n");
        sb.Append($"DENSITY {Math.Clamp(p.Darkness, 0, 15)}\r\n");
        sb.Append("SET TEAR ON\r\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>BITMAP komutu bit haritasını doğrudan yazıcının raster RAM'ine basar. 0 = siyah olduğu için
    /// baytlar ters çevrilir ve satır hafızası ile bitişik yazılır.</summary>
    public static byte[] Label(LabelPrinterProfile p, MonoBitmap bmp, int copies)
    {
        // The profile offsets in mm become dot positions. Negative results are clamped to 0 in the
        // BITMAP command.
        var x = LabelGeometry.Dots(p.OffsetXmm, p.Dpi);
        var y = LabelGeometry.Dots(p.OffsetYmm, p.Dpi);
        using var ms = new MemoryStream();
        void A(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b); }
        A("CLS\r\n");
        // The width argument is bytes per row (Stride), not pixels. The raw bytes follow the
        // trailing comma directly.
        A($"BITMAP {Math.Max(0, x)},{Math.Max(0, y)},{bmp.Stride},{bmp.Height},0,");
        var data = new byte[bmp.Data.Length];
        // TSPL reads 0 as black, so each byte is inverted. The row padding bits, which are 0 in
        // the bitmap, become 1 and print white.
        for (var i = 0; i < data.Length; i++) data[i] = (byte)~bmp.Data[i];
        ms.Write(data);                            // ham ikili veri: metin satırından sonra hemen gelir
        A("\r\n");
        // The copy count is clamped to 1–9999.
        A($"PRINT 1,{Math.Clamp(copies, 1, 9999)}\r\n");
        return ms.ToArray();
    }

    /// <summary>Tek işte tüm etiketler: başlık, ardından etiketler.</summary>
    public static byte[] Job(LabelPrinterProfile p, LabelDesign d, IEnumerable<(MonoBitmap bmp, int copies)> labels)
    {
        using var ms = new MemoryStream();
        // The profile's gap wins when it is positive. Otherwise the design's gap is used. The
        // header is sent once, and each label then follows with its own CLS and PRINT.
        ms.Write(Header(p, d.WidthMm, d.HeightMm, p.GapMm > 0 ? p.GapMm : d.GapMm));
        foreach (var (bmp, copies) in labels) ms.Write(Label(p, bmp, copies));
        return ms.ToArray();
    }

    /// <summary>Etiket ölçüsünü verip GAPDETECT ile boşluk sensörünü kalibre eder.</summary>
    public static byte[] Calibrate(LabelPrinterProfile p, double wMm, double hMm)
        => Encoding.ASCII.GetBytes($"SIZE {F(wMm)} mm,{F(hMm)} mm\r\nGAPDETECT\r\n");

    public static byte[] SelfTest() => Encoding.ASCII.GetBytes("SELFTEST\r\n");

    /// <summary>
    /// Declared last, but static field initialisation still happens before any method here runs.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}

/// <summary>ZPL II; Zebra ve ZPL öykünmeli yazıcılar. Boyut her etiketin içinde gönderilir.</summary>
public static class Zpl
{
    /// <summary>
    /// Each label is a complete ^XA…^XZ format that carries its own width, length and settings.
    /// That is why Job can simply concatenate labels.
    /// </summary>
    public static string Label(LabelPrinterProfile p, LabelDesign d, MonoBitmap bmp, int copies)
    {
        var sb = new StringBuilder();
        sb.Append("^XA");
        sb.Append("^PW").Append(LabelGeometry.Dots(d.WidthMm, p.Dpi));
        sb.Append("^LL").Append(LabelGeometry.Dots(d.HeightMm, p.Dpi));
        sb.Append("^LH0,0^MNY");
        // Profile darkness 8 is neutral. Each step away from 8 counts double, so 15 gives ^MD14
        // and 0 gives ^MD-16, within the clamp of ±30.
        sb.Append("^MD").Append(Math.Clamp((p.Darkness - 8) * 2, -30, 30));
        sb.Append("^PR").Append(Math.Clamp(p.Speed, 2, 14));
        // ^POI prints the format inverted when the profile asks for 180°.
        sb.Append(p.Rotate180 ? "^POI" : "^PON");
        sb.Append("^FO").Append(Math.Max(0, LabelGeometry.Dots(p.OffsetXmm, p.Dpi))).Append(',')
          .Append(Math.Max(0, LabelGeometry.Dots(p.OffsetYmm, p.Dpi)));
        // ^GFA takes the total byte count twice, then bytes per row, then hex data. Bit 1 is black
        // here, so the bitmap is sent without inversion. Hex doubles the size: 26×200 = 5200 bytes
        // become 10400 characters.
        sb.Append("^GFA,").Append(bmp.Data.Length).Append(',').Append(bmp.Data.Length).Append(',').Append(bmp.Stride).Append(',');
        sb.Append(Convert.ToHexString(bmp.Data));
        sb.Append("^FS");
        // The copy count is clamped to 1–99999999.
        sb.Append("^PQ").Append(Math.Clamp(copies, 1, 99999999)).Append(",0,1,N");
        sb.Append("^XZ\r\n");
        return sb.ToString();
    }

    public static byte[] Job(LabelPrinterProfile p, LabelDesign d, IEnumerable<(MonoBitmap bmp, int copies)> labels)
        => Encoding.ASCII.GetBytes(string.Concat(labels.Select(l => Label(p, d, l.bmp, l.copies))));

    /// <summary>~JC: ortam sensörünü kalibre eder.</summary>
    public static byte[] Calibrate() => Encoding.ASCII.GetBytes("~JC\r\n");

    public static byte[] SelfTest() => Encoding.ASCII.GetBytes("~WC\r\n");
}

/// <summary>Etiket yazıcı sürücüsü olmayan kurulumlar (Linux CUPS, saf RAW kuyruk) için PDF. Görüntü 1-bit
/// gri tonlama olarak gömülür.</summary>
public static class LabelPdf
{
    /// <summary>
    /// Builds one PDF page per bitmap, each page sized to the label in points. An empty list
    /// throws.
    /// </summary>
    public static byte[] Build(double wMm, double hMm, IReadOnlyList<MonoBitmap> pages)
    {
        if (pages.Count == 0) throw new ArgumentException("Sayfa yok.");
        var inv = CultureInfo.InvariantCulture;
        using var ms = new MemoryStream();
        var offsets = new List<long>();
        void W(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b); }
        // Records the current byte offset of object n for the cross-reference table, growing the
        // list as needed.
        void P(int n) { while (offsets.Count < n) offsets.Add(0); offsets[n - 1] = ms.Position; W($"{n} 0 obj\n"); }
        W("%PDF-1.4\n%âãÏÓ\n");
        var n = pages.Count;
        P(1); W("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        // Objects are numbered 1 for the catalog, 2 for the page tree, and three per page after
        // that. With two pages, page objects are 3 and 6, and the Kids list reads "3 0 R 6 0 R".
        P(2); W("<< /Type /Pages /Count " + n + " /Kids [" + string.Join(" ", Enumerable.Range(0, n).Select(i => $"{3 + i * 3} 0 R")) + "] >>\nendobj\n");
        for (var i = 0; i < n; i++)
        {
            var img = pages[i];
            // The content stream and the image of page i take the next two numbers after its page
            // object.
            var numPage = 3 + i * 3;
            var numContent = numPage + 1;
            var numImage = numPage + 2;
            P(numPage);
            W($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Pt(wMm, inv)} {Pt(hMm, inv)}] /Resources << /XObject << /Im0 {numImage} 0 R >> >> /Contents {numContent} 0 R >>\nendobj\n");
            // Maps the unit image square onto the whole page, so the bitmap is stretched to the
            // label size.
            var content = $"q {Pt(wMm, inv)} 0 0 {Pt(hMm, inv)} 0 0 cm /Im0 Do Q\n";
            P(numContent);
            W($"<< /Length {content.Length} >>\nstream\n{content}endstream\nendobj\n");
            // 1-bit gri: biti 1 = siyah olan bit haritası olduğu gibi FlateDecode'a verilir; DeviceGray'de
            // 1 = beyaz olduğu için "/Decode [1 0]" ile ters okunur.
            byte[] data;
            using (var raw = new MemoryStream())
            {
                // The zlib stream must be disposed before raw.ToArray, otherwise the compressed
                // data is incomplete. The byte-padded rows already match how PDF lays out 1-bit
                // image rows.
                using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
                    z.Write(img.Data);
                data = raw.ToArray();
            }
            P(numImage);
            W($"<< /Type /XObject /Subtype /Image /Width {img.Width} /Height {img.Height} /ColorSpace /DeviceGray /BitsPerComponent 1 /Decode [1 0] /Filter /FlateDecode /Length {data.Length} >>\nstream\n");
            ms.Write(data);
            W("\nendstream\nendobj\n");
        }
        var xref = ms.Position;
        // Object 0 is the mandatory free entry, so the count and /Size are the object count plus
        // one.
        W($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) W(o.ToString("D10") + " 00000 n \n");
        // startxref gives the byte position where the xref keyword begins.
        W($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }

    /// <summary>
    /// mm to PDF points, at 72 per inch. 50 mm gives 141.732.
    /// </summary>
    static string Pt(double mm, CultureInfo inv) => (mm / 25.4 * 72.0).ToString("0.###", inv);
}

/// <summary>QR modül matrisi.</summary>
public static class QrMatrix
{
    public static bool[,]? Encode(string text)
    {
        // Empty text or text over 600 characters yields null instead of a matrix.
        if (string.IsNullOrEmpty(text) || text.Length > 600) return null;
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M, forceUtf8: true);
        var mm = data.ModuleMatrix;
        var n = mm.Count;
        var m = new bool[n, n];
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n; x++)
                m[y, x] = mm[y][x];
        // The grid is indexed [row, column].
        return m;
    }
}
