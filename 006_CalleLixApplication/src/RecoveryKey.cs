using System.Security.Cryptography;
using System.Text;

namespace CalleLix.Application;

/// <summary>
/// Yedek kurtarma anahtarı: 32 rastgele bayt. Metin hâli anahtar ve 3 baytlık SHA-256 sağlaması,
/// Base32 ile 4'lü gruplar hâlinde (56 karakter); yazım hatası sağlamadan yakalanır.
/// </summary>
public static class RecoveryKey
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static byte[] Generate() => RandomNumberGenerator.GetBytes(32);

    public static string Format(byte[] key)
    {
        byte[] data = [.. key, .. SHA256.HashData(key).AsSpan(0, 3)];
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b; bits += 8;
            while (bits >= 5)
            {
                if (sb.Length > 0 && sb.Length % 5 == 4) sb.Append('-');
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5;
            }
        }
        return sb.ToString();
    }

    /// <summary>Boşluk, tire ve harf büyüklüğü önemsenmez. Geçersiz karakter, uzunluk veya sağlama hatasında null.</summary>
    public static byte[]? Parse(string text)
    {
        var data = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text.ToUpperInvariant())
        {
            if (c is '-' or ' ' or '\t' or '\r' or '\n') continue;
            int v = Alphabet.IndexOf(c);
            if (v < 0) return null;
            buffer = (buffer << 5) | v; bits += 5;
            if (bits >= 8) { data.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        if (data.Count != 35) return null;
        var key = data.Take(32).ToArray();
        return SHA256.HashData(key).AsSpan(0, 3).SequenceEqual(data.Skip(32).ToArray()) ? key : null;
    }
}
