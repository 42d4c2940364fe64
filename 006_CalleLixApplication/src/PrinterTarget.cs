namespace CalleLix.Application;

/// <summary>
/// Fiş yazıcısı nasıl bağlı? IP'li ağ yazıcısı, USB'de seri olarak görünen bir yazıcı, bir
/// dosya (deneme) veya Windows yazıcı kuyruğu. Aynı kodla hem ağ (TCP) hem COM yazıcısı kullanılabilir;
/// USB yazıcı da buna dahildir (COM portuna verilir).
/// </summary>
public enum PrinterConnection { None, File, Tcp, Serial, WindowsQueue }

/// <summary>
/// Fiş yazıcısı hedefi. Geriye dönük uyumlu; <see cref="Parse"/> metni şu biçimlerden çözer:
///   "TCP:192.168.1.50"        → ağ yazıcısı (port 9100)
///   "TCP:192.168.1.50:9100"  → port belirterek
///   "COM3" / "COM3:9600"      → seri/USB (port): USB'ye takılı termal yazıcı da COM olarak görünür
///   "FILE:C:/tmp/fis.bin"      → diske yaz (mali beklemeden deneme amaçlı)
///   "Mikro Yazıcı"             → Windows yazıcı kuyruğu (GDI/RAW kuyruğuna basılır)
/// Gerçek yazıcı testi (kâğıt kesme, çekmece) hâlâ donanım gerektirir.
/// </summary>
public sealed record PrinterTarget(PrinterConnection Connection, string Name, string Host = "", int Port = 9100, int BaudRate = 9600)
{
    /// <summary>
    /// Checks run in a fixed order: empty, then FILE:, then TCP:, then the COM pattern. Any other
    /// text, including a mistyped prefix, becomes a Windows queue name.
    /// </summary>
    public static PrinterTarget Parse(string? text)
    {
        string t = (text ?? "").Trim();
        // Empty or null text gives None, which ToString turns back into an empty string.
        if (t.Length == 0) return new(PrinterConnection.None, "");
        // Name is the path after the prefix, so ToString rebuilds "FILE:" + Name and the value
        // round-trips.
        if (t.StartsWith("FILE:", StringComparison.OrdinalIgnoreCase)) return new(PrinterConnection.File, t[5..]);
        if (t.StartsWith("TCP:", StringComparison.OrdinalIgnoreCase))
        {
            string rest = t[4..];
            int colon = rest.LastIndexOf(':');
            string host = colon > 0 ? rest[..colon] : rest;
            // A missing, non-numeric or out-of-range port falls back to 9100 without rejecting the
            // target.
            int port = colon > 0 && int.TryParse(rest[(colon + 1)..], out int p) && p is > 0 and < 65536 ? p : 9100;
            return new(PrinterConnection.Tcp, t, host.Trim(), port);
        }
        // The baud part needs 3 to 6 digits, so "COM3:96" fails here and becomes a queue name. Six
        // digits always fit int.Parse.
        var com = System.Text.RegularExpressions.Regex.Match(t, @"^(COM\d{1,3})(?::(\d{3,6}))?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Names are upper-cased, and ToString always appends the baud rate: "com3" gives
        // "COM3:9600".
        if (com.Success) return new(PrinterConnection.Serial, com.Groups[1].Value.ToUpperInvariant(), "", 9100, com.Groups[2].Success ? int.Parse(com.Groups[2].Value) : 9600);
        return new(PrinterConnection.WindowsQueue, t);
    }

    /// <summary>Hedef listede ve karşılaştırmada kullanılan değer; çözümlenebilir biçim.</summary>
    public override string ToString() => Connection switch
    {
        PrinterConnection.Tcp => "TCP:" + Host + ":" + Port,
        PrinterConnection.Serial => Name + ":" + BaudRate,
        PrinterConnection.File => "FILE:" + Name,
        PrinterConnection.WindowsQueue => Name,
        _ => "",
    };

    /// <summary>Ekranda gösterilen, insanın okuyacağı biçim.</summary>
    public string Describe => Connection switch
    {
        PrinterConnection.Tcp => $"Ağ yazıcısı {Host}:{Port}",
        PrinterConnection.Serial => $"Seri port {Name} ({BaudRate} baud)",
        PrinterConnection.File => "Dosyaya yazdırma (deneme; gerçek yazıcı değil)",
        PrinterConnection.WindowsQueue => "Windows yazıcısı “" + Name + "”",
        _ => "Yazıcı seçilmedi",
    };

    /// <summary>TCP ve COM bağlantılarında ESC/POS gerçek zamanlı durum okunabilir.</summary>
    public bool SupportsRealtimeStatus => Connection is PrinterConnection.Tcp or PrinterConnection.Serial;
}

/// <summary>
/// Yazıcının anlık durumu. ESC/POS gerçek zamanlı durum komutu ile okunur; yazıcı veya durum
/// okunamıyorsa <see cref="Known"/> false döner ve bu bir “kapalı/durduruldu” anlamına gelmez —
/// kullanıcı yine de fişi yazdırabilir.
/// </summary>
public sealed record PrinterStatus(bool Known, bool Online, bool CoverOpen, bool PaperOut, bool PaperNearEnd, string Message)
{
    /// <summary>
    /// All flags are false, so Ready is false, but Known=false only means the status could not be
    /// read.
    /// </summary>
    public static PrinterStatus Unknown(string message) => new(false, false, false, false, false, message);

    /// <summary>Yazıcı okunabildi, hazır (kapak kapalı, kâğıt var). Bir fişi basmadan önce bunu kontrol et.</summary>
    public bool Ready => Known && Online && !CoverOpen && !PaperOut;
}

/// <summary>ESC/POS para çekmecesi (cash drawer) tetik komutu. Çekmece genelde yazıcının RJ11
/// "drawer kick" bağlantı noktasına takılır.</summary>
public static class DrawerCommand
{
    /// <summary>Çekmece vurma komutu: ESC p m t1 t2 (ESC/POS). m: 0 = pin 2, 1 = pin 5.</summary>
    public static byte[] Kick(int pin = 0, int onMs = 50, int offMs = 500) =>
        [0x1B, (byte)'p', (byte)(pin == 0 ? 0 : 1), (byte)Math.Clamp(onMs / 2, 1, 255), (byte)Math.Clamp(offMs / 2, 1, 255)];
}

/// <summary>Çekmece açma girişimi sonucu: komutun gönderilip gönderilmediği ve açıklaması.</summary>
public sealed record DrawerOpenResult(bool Opened, string Message);

/// <summary>Bir çekmece açma olayının görünüm satırı: zaman, kullanıcı, sebep ve sonuç.</summary>
public sealed record DrawerEventRow(DateTime At, string User, string Reason, bool Ok, string? Error);

/// <summary>Bir donanım aygıtının anlık durumu. <see cref="VerifiedOnRealDevice"/> false ise bu okuma
/// gerçek bir aygıtta doğrulanmamış demek.</summary>
public sealed record DeviceInfo(DeviceKind Kind, string Name, DeviceState State, string Detail, bool VerifiedOnRealDevice, string Note);
