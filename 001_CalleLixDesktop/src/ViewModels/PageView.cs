namespace CalleLix.Desktop.ViewModels;

/// <summary>Bilgi özeti satırı — etiket/değer.</summary>
public sealed record InfoRow(string Label, string Value);

/// <summary>Modül satırı — etkinlik işareti.</summary>
public sealed record ModuleRow(string Name, bool Enabled)
{
    public string Mark => Enabled ? "✓" : "—";
}

/// <summary>Barkod tanılama: sayısal kodun türünü (EAN-8/UPC-A/EAN-13) belirler ve
/// son hanenin kontrol hanesi olarak doğru olup olmadığını bildirir.</summary>
public static class Ean
{
    /// <summary>Rozet metni — "sayısal değil" / "n haneli" / "kontrol hanesi doğru" / "kontrol hanesi hatalı".</summary>
    public static string Describe(string code)
    {
        // An empty code passes this test and is reported as "0 haneli".
        if (!code.All(char.IsAsciiDigit))
            return "sayısal olmayan kod (Code128/QR olabilir)";
        return code.Length switch
        {
            { } n when n is not (8 or 12 or 13) => $"{n} haneli sayısal kod",
            _ => (code.Length switch { 8 => "EAN-8", 12 => "UPC-A", _ => "EAN-13" })
                 + (Valid(code) ? ", kontrol hanesi doğru" : ", kontrol hanesi hatalı"),
        };
    }

    /// <summary>EAN-8/UPC-A/EAN-13 ağırlıklı toplam (sağdan başlayarak alternatif
    /// ağırlıklar 3,1,3,1...) mod 10 yardımcısı.</summary>
    public static bool Valid(string code)
    {
        if (code.Length is not (8 or 12 or 13) || !code.All(char.IsAsciiDigit)) return false;
        string body = code[..^1];
        // Weights start at the digit just left of the check digit. For example, with
        // "036000291452" the reversed body 5,4,1,9,2,0,0,0,6,3,0 gives a sum of 58, so the check
        // digit is 2.
        int sum = body.Reverse().Select(c => c - '0').Select((d, i) => (i % 2 == 0) ? d * 3 : d).Sum();
        // The outer mod 10 turns a remainder of 0 into check digit 0 instead of 10.
        return (10 - sum % 10) % 10 == code[^1] - '0';
    }
}
