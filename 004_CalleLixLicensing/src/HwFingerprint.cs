using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CalleLix.Licensing;

/// <summary>
/// Cihaz kimliğinde kullanılan donanım bileşenlerinin anahtarları ve görünen adları.
/// </summary>
public static class HwKeys
{
    public const string Board = "board";
    public const string Bios = "bios";
    public const string Uuid = "uuid";
    public const string Disk = "disk";
    public const string Cpu = "cpu";
    public const string Ram = "ram";

    /// <summary>
    /// The order of this array sets the key order in Diff and the line order in ProofPayload.
    /// Reordering it changes the signed proof bytes.
    /// </summary>
    public static readonly string[] All = { Board, Uuid, Bios, Disk, Cpu, Ram };

    public static string Label(string k) => k switch
    {
        Board => "Anakart",
        Bios => "BIOS",
        Uuid => "Sistem UUID",
        Disk => "Sistem diski",
        Cpu => "İşlemci",
        Ram => "RAM",
        "key" => "Cihaz anahtarı (TPM/yazılım)",
        _ => k
    };
}

/// <summary>Bir lisans aktivasyonuna bağlı donanım bilgisi. Her alanın yalnız parmak izi saklanır
/// (ham seri saklanmaz). Version=2: çift parmak izi.</summary>
public sealed record DeviceBinding
{
    public int Version { get; init; } = 2;
    public string KeyThumbprint { get; init; } = "";   // SHA256(cihaz SPKI DER)
    public string KeyLevel { get; init; } = "yok";
    public Dictionary<string, string> Hw { get; init; } = new();
}

public enum HwVerdict
{
    Ayni,                    // cihaz eşleşti
    AyniCihazYenidenEslestir,// izin ver + yeniden eşleştir
    FarkliCihaz,             // yeni aktivasyon
}

/// <summary>Cihaz karşılaştırmasının kararı, alan bazında değişiklikler ve gerekçe.</summary>
public sealed record HwDecision(HwVerdict Verdict, IReadOnlyDictionary<string, HwChange> Changes, bool KeyMatch, string Reason)
{
    /// <summary>
    /// This relies on enum order. Ayni and AyniCihazYenidenEslestir come before FarkliCihaz, so
    /// adding or reordering members changes which verdicts are usable.
    /// </summary>
    public bool Usable => Verdict <= HwVerdict.AyniCihazYenidenEslestir;
}

/// <summary>Cihaz kimliği kuralları: donanım değerlerinden parmak izi üretimi, kayıtlı bağlamayla
/// karşılaştırma ve "bu bilgisayar mı" kararı, cihaz kanıtının içeriği ve doğrulanması.
/// </summary>
public static class HwidPolicy
{
    public const int MaxGracePerYear = 3;
    public static readonly TimeSpan ReactivationGrace = TimeSpan.FromDays(14);

    // Bilinen üretici yer tutucuları / boş doldurmalar.
    private static readonly string[] Junk =
    {
        "to be filled by o.e.m.", "to be filled by oem", "default string",
        "system serial number", "system product name", "base board serial number",
        "chassis serial number", "not specified", "not applicable", "none", "n/a", "na",
        "null", "unknown", "oem", "o.e.m.", "invalid", "serial", "123456789", "1234567890",
        "0123456789", "xxxxxxxxxx",
        // Bilinen SMBIOS yer tutucu kimlikleri
        "03000200-0400-0500-0006-000700080009",
        "00000000-0000-0000-0000-000000000000", "ffffffff-ffff-ffff-ffff-ffffffffffff",
    };

    /// <summary>Bu değer güvenilir mi? Boş/çok kısa/yer tutucu olan alanlar karşılaştırmaya SOKULMAZ.</summary>
    public static bool IsTrustworthy(string? raw)
    {
        var v = Normalize(raw);
        // The length check runs on the normalized value, so padding and NULs don't count. For
        // example, " ab " becomes "ab" and is rejected.
        if (v.Length < 4) return false;
        if (Junk.Contains(v)) return false;
        // "0", sadece sıfırlar/nokta/tire tekrarı vb. de çöp.
        var core = v.Replace("-", "").Replace(" ", "").Replace(".", "").Replace(":", "");
        // This rejects values made of one repeated symbol once separators are dropped. For
        // example, "0000-0000" leaves "00000000", which has one distinct character.
        if (core.Length < 4 || core.Distinct().Count() <= 1) return false;
        return true;
    }

    /// <summary>
    /// Trim() doesn't strip '\0', so the second trim is needed. Lowercasing makes the Junk match
    /// case-insensitive.
    /// </summary>
    public static string Normalize(string? raw) => (raw ?? "").Trim().Trim('\0').ToLowerInvariant();

    /// <summary>Ham değerden parmak izi (SHA256, Base32 ilk 15 bayt = 24 karakter). Çöpse null.</summary>
    public static string? Protect(string component, string? raw)
    {
        if (!IsTrustworthy(raw)) return null;
        // The version tag and component name are hashed in, so the same serial in two components
        // gives different fingerprints. Changing this prefix makes every stored fingerprint
        // unequal.
        var data = Encoding.UTF8.GetBytes("CalleLix|hw2|" + component + "|" + Normalize(raw));
        // 15 bytes is 120 bits, which encodes to exactly 24 Base32 characters with no partial
        // group.
        return Base32(SHA256.HashData(data).AsSpan(0, 15));
    }

    /// <summary>Bir bileşenin güvenilir TÜM değerlerinden tek parmak izi: normalize edilir, yinelenenler atılır
    /// ve sıralanır; böylece okuma sırası sonucu değiştirmez. Güvenilir değer yoksa null.</summary>
    public static string? ProtectSet(string component, IEnumerable<string?> raws)
    {
        // Each kept value is at least 4 characters, so the joined string passes IsTrustworthy
        // again in Protect.
        var set = raws.Where(IsTrustworthy).Select(Normalize).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();
        return set.Length == 0 ? null : Protect(component, string.Join("|", set));
    }

    /// <summary>İki kayıttaki bir alanı karşılaştırır; alan iki taraftan birinde yoksa veya boşsa sonuç bilinmiyor.</summary>
    public static HwChange Compare(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b, string key)
    {
        string? x = null, y = null;
        // A missing or empty side gives Unknown, never Changed. A field that was untrustworthy at
        // binding time can't trigger a device change.
        if (a == null || !a.TryGetValue(key, out x) || string.IsNullOrEmpty(x)
            || b == null || !b.TryGetValue(key, out y) || string.IsNullOrEmpty(y))
            return HwChange.Unknown;
        return string.Equals(x, y, StringComparison.Ordinal) ? HwChange.Same : HwChange.Changed;
    }

    public static Dictionary<string, HwChange> Diff(IReadOnlyDictionary<string, string> bound, IReadOnlyDictionary<string, string> now)
        => HwKeys.All.ToDictionary(k => k, k => Compare(bound, now, k));

    /// <summary>Karar: anakart değişmişse veya sistem kimliklerinden (anakart/UUID/BIOS) en az ikisi değişmişse
    /// farklı cihaz. Cihaz anahtarı eşleşiyorsa disk, RAM veya işlemci değişimi yeniden eşleştirme gerektirir.
    /// Anahtar eşleşmiyorsa en az iki sistem kimliği aynı ve hiçbiri değişmemişse yeniden eşleştirme, değilse farklı cihaz.</summary>
    public static HwDecision Decide(DeviceBinding bound, IReadOnlyDictionary<string, string> now, bool keyMatch)
    {
        var d = Diff(bound.Hw, now);
        // The indexer can't miss because Diff returns every key in HwKeys.All.
        bool Same(string k) => d[k] == HwChange.Same;
        bool Changed(string k) => d[k] == HwChange.Changed;

        var servers = new[] { HwKeys.Board, HwKeys.Uuid, HwKeys.Bios };
        int same = servers.Count(Same), changed = servers.Count(Changed);

        // A changed board is decisive on its own. Otherwise two of the three IDs must change. For
        // example, UUID and BIOS changed with the board Unknown gives a different device.
        if (Changed(HwKeys.Board) || changed >= 2)
            return new(HwVerdict.FarkliCihaz, d, keyMatch,
                "Anakart (veya sistem kimlikleri) değişmiş: bu lisans bu bilgisayarda geçersiz. Yeniden aktivasyon ve Quadano onayı gerekir.");

        if (keyMatch)
        {
            // Anahtar aynı ama disk değişmiş → yeniden eşleştirme
            if (Changed(HwKeys.Disk))
                return new(HwVerdict.AyniCihazYenidenEslestir, d, keyMatch,
                    "Sistem diski değişmiş (cihaz anahtarı aynı). Lisansın bu bilgisayarda yeniden doğrulanması gerekiyor.");
            // The board can't be changed here, so changed == 1 means exactly one of UUID or BIOS
            // changed.
            bool small = Changed(HwKeys.Ram) || Changed(HwKeys.Cpu) || changed == 1;
            return new(small ? HwVerdict.AyniCihazYenidenEslestir : HwVerdict.Ayni, d, keyMatch,
                small ? "Donanımda küçük değişiklik algılandı (RAM/işlemci); lisans geçerli." : "Cihaz eşleşti.");
        }

        // Anahtar eşleşmedi: sistem kimliklerinin çoğunluğu aynıysa aynı cihaz sayılır
        if (same >= 2 && changed == 0)
            return new(HwVerdict.AyniCihazYenidenEslestir, d, keyMatch,
                "Cihaz anahtarı bulunamadı (Windows veya disk değişmiş olabilir). Aynı anakart algılandı; lisansın yeniden etkinleştirilmesi gerekiyor.");

        return new(HwVerdict.FarkliCihaz, d, keyMatch, "Lisans bu bilgisayara ait değil (cihaz anahtarı ve donanım kimlikleri eşleşmiyor).");
    }

    /// <summary>Cihaz anahtarı izi: SubjectPublicKeyInfo DER'in SHA256'sı, Base32 ilk 20 bayt.</summary>
    public static string Thumbprint(byte[] spki) => Base32(SHA256.HashData(spki).AsSpan(0, 20));

    /// <summary>Cihaz kanıtının imzalanan içeriği (KPOSHW2): istek, cihaz, zaman, lisans no ve donanım izleri.</summary>
    public static byte[] ProofPayload(Guid requestId, string deviceId, DateTimeOffset createdAt,
        IReadOnlyDictionary<string, string> hw, string? licenseNo)
    {
        // Both signer and verifier must build these bytes identically. Device and license numbers
        // are trimmed and uppercased, and the time is UTC with milliseconds in invariant culture.
        var sb = new StringBuilder("KPOSHW2\n")
            .Append(requestId.ToString("N")).Append('\n')
            .Append(deviceId.Trim().ToUpperInvariant()).Append('\n')
            .Append(createdAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)).Append('\n')
            .Append((licenseNo ?? "").Trim().ToUpperInvariant()).Append('\n');
        foreach (var k in HwKeys.All)
            sb.Append(k).Append('=').Append(hw != null && hw.TryGetValue(k, out var v) ? v : "").Append('\n');
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public static bool VerifyProof(byte[] spki, byte[] payload, byte[] signature)
    {
        // A key that fails to import raises CryptographicException, which is turned into false.
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            // Keys of any size other than 256 bits are refused.
            if (ecdsa.KeySize != 256) return false;
            // The signature is fixed-length r||s, not DER, so a DER-encoded signature does not
            // verify.
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    private static string Base32(ReadOnlySpan<byte> data)
    {
        // 32 symbols, with I, L, O and U left out.
        const string alpha = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            // Only the low bits still pending are read, so older bits shifting out of the int
            // don't matter.
            buffer = (buffer << 8) | b; bits += 8;
            while (bits >= 5) { sb.Append(alpha[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        // Leftover bits are padded with zeros on the right to fill the last symbol.
        if (bits > 0) sb.Append(alpha[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }
}
