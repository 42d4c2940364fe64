using System.Linq;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Kodlanmış barkod: <see cref="Modules"/> soldan sağa modüller (true = çubuk), sessiz bölge hariç.</summary>
public sealed record BarcodeResult(bool Ok, bool[] Modules, string Text, string? Error = null)
{
    public BarcodeKind Kind { get; init; }
    /// <summary>Baskıyı engellemeyen uyarı (ör. Otomatikte EAN yerine Code 128 seçildi).</summary>
    public string? Warning { get; init; }

    public static BarcodeResult Fail(string error) => new(false, Array.Empty<bool>(), "", error);
}

/// <summary>EAN-13, EAN-8 ve Code 128 (B alt kümesi) kodlayıcıları.</summary>
public static class Barcodes
{
    // EAN L kodları; R = L'nin tersi (bit bit), G = R'nin ayna görüntüsü.
    private static readonly string[] L =
        { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
    // EAN-13'ün ilk hanesi sol altı hanenin L/G eşliğini belirler (1 = G).
    private static readonly string[] Parity =
        { "000000", "001011", "001101", "001110", "010011", "011001", "011100", "010101", "010110", "011010" };

    /// <summary>
    /// GS1 mod-10 kontrol hanesi (ağırlıklar sağdan 3,1,3…). 7 haneli (EAN-8) ya da 12 haneli (EAN-13)
    /// gövde alır; baştaki sıfırlar sonucu değiştirmediği için 12 haneye tamamlanıp
    /// <see cref="ScaleBarcode.CheckDigit"/> kullanılır.
    /// </summary>
    public static int CheckDigit(string digits)
    {
        if (digits.Length is 0 or > 12 || !digits.All(char.IsAsciiDigit))
            throw new ArgumentException("Kontrol hanesi için 1–12 rakam gerekir.", nameof(digits));
        return ScaleBarcode.CheckDigit(digits.PadLeft(12, '0').AsSpan());
    }

    /// <summary>12 hane (kontrol hanesi eklenir) ya da 13 hane (kontrol hanesi doğrulanır); 95 modül.</summary>
    public static BarcodeResult Ean13(string code) => Ean(code, 13);

    /// <summary>7 hane (kontrol hanesi eklenir) ya da 8 hane (kontrol hanesi doğrulanır); 67 modül.</summary>
    public static BarcodeResult Ean8(string code) => Ean(code, 8);

    private static BarcodeResult Ean(string? code, int n)
    {
        var name = n == 13 ? "EAN-13" : "EAN-8";
        var c = (code ?? "").Trim();
        if (!c.All(char.IsAsciiDigit) || (c.Length != n && c.Length != n - 1))
            return BarcodeResult.Fail($"{name} için {n - 1} ya da {n} rakam gerekir.");
        var check = CheckDigit(c[..(n - 1)]);
        if (c.Length == n && c[n - 1] - '0' != check)
            return BarcodeResult.Fail($"{name} kontrol hanesi geçersiz.");
        if (c.Length == n - 1) c += check;

        var sb = new System.Text.StringBuilder("101");
        // EAN-13: ilk hane çubuk olarak basılmaz, sol altı hanenin eşliğinde saklıdır.
        var left = n == 13 ? c[1..7] : c[..4];
        var right = n == 13 ? c[7..] : c[4..];
        var parity = n == 13 ? Parity[c[0] - '0'] : "0000";
        for (var i = 0; i < left.Length; i++)
        {
            var l = L[left[i] - '0'];
            sb.Append(parity[i] == '1' ? new string(Invert(l).Reverse().ToArray()) : l);
        }
        sb.Append("01010");
        foreach (var d in right) sb.Append(Invert(L[d - '0']));
        sb.Append("101");
        return new BarcodeResult(true, sb.ToString().Select(ch => ch == '1').ToArray(), c) { Kind = n == 13 ? BarcodeKind.Ean13 : BarcodeKind.Ean8 };
    }

    private static string Invert(string bits) => new(bits.Select(b => b == '1' ? '0' : '1').ToArray());

    // Code 128 desenleri: çubuk/boşluk genişlikleri (modül), 0–105; 106 = durdurma (son çubuk dahil 13 modül).
    private static readonly string[] C128 =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    };

    /// <summary>Code 128 B: yazdırılabilir ASCII (32–126). Başlangıç + veri + mod-103 sağlama + durdurma.</summary>
    public static BarcodeResult Code128(string text)
    {
        if (string.IsNullOrEmpty(text)) return BarcodeResult.Fail("Code 128 içeriği boş.");
        var bad = text.AsSpan().IndexOfAnyExceptInRange(' ', '~');
        if (bad >= 0)
            return BarcodeResult.Fail($"Code 128 “{text[bad]}” karakterini basamaz (ğ, ş, İ gibi Türkçe harfler ve kontrol karakterleri kullanılamaz).");

        var codes = new List<int> { 104 };
        codes.AddRange(text.Select(ch => ch - 32));
        var sum = 104;
        for (var i = 1; i < codes.Count; i++) sum += codes[i] * i;
        codes.Add(sum % 103);
        codes.Add(106);

        var mods = new List<bool>(codes.Count * 11 + 2);
        foreach (var code in codes)
            for (var k = 0; k < C128[code].Length; k++)
                mods.AddRange(Enumerable.Repeat(k % 2 == 0, C128[code][k] - '0'));
        return new BarcodeResult(true, mods.ToArray(), text) { Kind = BarcodeKind.Code128 };
    }

    /// <summary>Sessiz bölge (modül): EAN-13 11/7, EAN-8 7/7, diğerleri 10/10.</summary>
    public static (int left, int right) QuietZone(BarcodeKind kind) => kind switch
    {
        BarcodeKind.Ean13 => (11, 7),
        BarcodeKind.Ean8 => (7, 7),
        _ => (10, 10),
    };
}
