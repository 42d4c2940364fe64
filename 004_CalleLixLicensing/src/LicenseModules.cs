/*
 * Defines the string ids of licensable modules and their display names. All is taken from the keys
 * of Names, so an id that is absent from Names appears in neither All nor Offerable. Offerable
 * removes the ids in Deferred, which leaves every id except FiscalPos.
 */
namespace CalleLix.Licensing;

/// <summary>Yetki kimlikleri.</summary>
public static class LicenseModules
{
    public const string CoreSales = "core-sales";
    public const string Stock = "stock";
    public const string SerialTracking = "serial";
    public const string Warranty = "warranty";
    public const string CasScale = "cas-scale";
    public const string FiscalPos = "fiscal-pos";
    public const string AdvancedReports = "reports-adv";
    public const string MultiTerminal = "multi-terminal";
    public const string Accounts = "accounts";
    public const string Staff = "staff";
    public const string Campaigns = "campaigns";
    public const string MultiBranch = "multi-branch";
    public const string LabelDesigner = "label-designer";

    /// <summary>
    /// Every constant above has an entry here; this dictionary is the only source that All and
    /// Offerable read from.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>
    {
        [CoreSales] = "Temel Hızlı Satış",
        [Stock] = "Stok Yönetimi",
        [Accounts] = "Cari Hesap",
        [Staff] = "Personel Yönetimi",
        [SerialTracking] = "Seri Numarası Takibi",
        [Warranty] = "Garanti Takibi",
        [CasScale] = "CAS Terazi Entegrasyonu",
        [FiscalPos] = "Yazarkasa POS Entegrasyonu (ertelendi)",
        [AdvancedReports] = "Gelişmiş Raporlama",
        [MultiTerminal] = "Çoklu Kasa",
        [Campaigns] = "Kampanya Yönetimi",
        [MultiBranch] = "Çok Şube (Genel Merkez)",
        [LabelDesigner] = "Barkod ve Etiket Tasarımcısı",
    };

    /// <summary>
    /// Ertelenen modüller (ör. yazarkasa).
    /// </summary>
    public static readonly IReadOnlySet<string> Deferred = new HashSet<string> { FiscalPos };

    /// <summary>
    /// Each access builds a new array from the keys, so a caller can change the result without
    /// affecting Names.
    /// </summary>
    public static string[] All => Names.Keys.ToArray();

    /// <summary>
    /// Unknown ids fall back to themselves: Name("stock") returns its display name, while Name("x")
    /// returns "x".
    /// </summary>
    public static string Name(string id) => Names.TryGetValue(id, out var n) ? n : id;

    /// <summary>
    /// The set uses the default string comparer, which is ordinal and case-sensitive, so
    /// "FISCAL-POS" is not treated as deferred.
    /// </summary>
    public static bool IsDeferred(string id) => Deferred.Contains(id);

    /// <summary>Bugünkü dağıtımda seçilebilir modüller.</summary>
    public static string[] Offerable => All.Where(m => !IsDeferred(m)).ToArray();
}
