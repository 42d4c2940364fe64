using CalleLix.Licensing;

namespace CalleLix.Application;

/// <summary>Admin-Web'den yayımlanan sektör kataloğu (SDR-0006).
/// Sabit profiller koda bağlıdır; admin iznin ve önerinin ne olduğunu
/// bu belgeyle değiştirir — profil listesi eklenmez, fiyat taşınmaz.</summary>
public sealed record SectorCatalog(int Version, DateTimeOffset UpdatedAt, List<SectorEntry> Profiles);

public sealed record SectorEntry(string Code, string Summary,
                                 string[] Menus, string[] DefaultFields, string[] RecommendedModules);

public static class SectorCatalogRules
{
    public const int MaxProfiles = 40;
    public const int MaxSummary = 400;
    /// <summary>Bu motorun okuyabildiği menü kimlikleri. Kataloğun bilmediği bir kimlik
    /// bilgi değil emir sayılır: belge reddedilir.</summary>
    public static readonly string[] MenuIds = ["trade", "finance", "serials", "service"];
    public static IReadOnlySet<string> KnownFieldKeys => FieldPresets.AllKeys;
    /// <summary>
    /// Rebuilt as a new set on every access.
    /// </summary>
    public static IReadOnlySet<string> KnownModules => LicenseModules.Offerable.ToHashSet();
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>null = geçerli. Bilinmeyen profil KOD değişir, imzalı bir sürüm direktifi değil.</summary>
    public static string? Validate(SectorCatalog? c)
    {
        // Version must be at least 1. An empty profile list is still valid.
        if (c is null || c.Version < 1) return "sürüm geçersiz";
        if (c.Profiles is null || c.Profiles.Count > MaxProfiles) return "profil listesi geçersiz";
        var builtin = BusinessProfiles.All.Select(p => p.Code).ToHashSet();
        var seen = new HashSet<string>();
        foreach (var e in c.Profiles)
        {
            // Only compiled profile codes are allowed, so a catalog can change existing profiles
            // but never add one.
            if (e.Code is null || !builtin.Contains(e.Code)) return "bilinmeyen profil: " + e.Code;
            if (!seen.Add(e.Code)) return "tekrarlı profil: " + e.Code;
            // A null summary passes. Any control character, including a newline, refuses the whole
            // document.
            if (e.Summary is { } s && (s.Length > MaxSummary || s.Any(char.IsControl)))
                return e.Code + ": açıklama geçersiz";
            if (e.Menus is { } ms && ms.Any(x => !MenuIds.Contains(x))) return e.Code + ": bilinmeyen menü";
            if (e.DefaultFields is { } fs && fs.Any(x => !KnownFieldKeys.Contains(x))) return e.Code + ": bilinmeyen alan";
            if (e.RecommendedModules is { } mm && mm.Any(x => !KnownModules.Contains(x)))
                return e.Code + ": bilinmeyen veya ertelenmiş modül";
        }
        return null;
    }

    /// <summary>Katalog kaydını profilin derlenmiş alanlarının üzerine yazar;
    /// kayıtta boş kalan alanlar derlenmiş değeri korur.</summary>
    public static BusinessProfile Apply(BusinessProfile p, SectorEntry? e) =>
        e is null ? p : p with
        {
            Summary = string.IsNullOrWhiteSpace(e.Summary) ? p.Summary : e.Summary.Trim(),
            Menus = e.Menus ?? p.Menus,
            SuggestedModules = e.RecommendedModules ?? p.SuggestedModules,
        };

    public static string Serialize(SectorCatalog c) => System.Text.Json.JsonSerializer.Serialize(c, Json);

    public static SectorCatalog? Parse(string json)
    {
        try
        {
            // Oversized input is refused before deserializing, and malformed JSON gives null
            // rather than an exception.
            if (json.Length > 200_000) return null;
            return System.Text.Json.JsonSerializer.Deserialize<SectorCatalog>(json, Json);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>Son iyi durum: katalog + SHA256 (bütünlük denetimi, kritik değil — SDR-0006).</summary>
public static class SectorCatalogStore
{
    private static string Hash(string json) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));

    /// <summary>Saklı katalog. Dosya yok, SHA uyuşmuyor, ayrıştırılamıyor,
    /// doğrulamadan geçmiyor veya okunamıyor → null.</summary>
    public static SectorCatalog? Load(string path)
    {
        try
        {
            if (!File.Exists(path) || !File.Exists(path + ".sha256")) return null;
            var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            // The hash is taken over the exact text read. Convert.ToHexString gives upper case, so
            // the comparison ignores case.
            if (!string.Equals(Hash(json), File.ReadAllText(path + ".sha256").Trim(),
                               StringComparison.OrdinalIgnoreCase))
                return null;
            var c = SectorCatalogRules.Parse(json);
            // Validate runs again on load, so a stored file is checked against the field and
            // module sets known at that time.
            return c is not null && SectorCatalogRules.Validate(c) is null ? c : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>Sürümü saklı olandan büyük değilse reddedilir: eski bir yanıt
    /// değişiklikleri geri sarmasın. Geçerli belge geçici dosyalar üzerinden
    /// yazılıp yerine taşınır; null = kabul edildi.</summary>
    public static string? Accept(string path, SectorCatalog incoming, SectorCatalog? current)
    {
        var err = SectorCatalogRules.Validate(incoming);
        if (err is not null) return err;
        // An equal version is refused too. With no current catalog, any valid version is accepted.
        if (current is not null && incoming.Version <= current.Version) return "sürüm eskiden küçük veya eşit";
        var json = SectorCatalogRules.Serialize(incoming);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path + ".tmp", json, System.Text.Encoding.UTF8);
        File.WriteAllText(path + ".sha256.tmp", Hash(json));
        // The data file is replaced before its hash file. If only the first move completes, Load
        // sees a mismatch and returns null.
        File.Move(path + ".tmp", path, overwrite: true);
        File.Move(path + ".sha256.tmp", path + ".sha256", overwrite: true);
        return null;
    }
}
