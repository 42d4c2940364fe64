/*
 * Maps roles and per-person settings to sets of permissions, and supplies a Turkish display name
 * for each listed permission. Defaults gives the fixed set per role: owners get every enum value,
 * managers get a fixed list, and any other role gets only Sell. Effective layers an optional
 * comma-separated override on top of that for non-owners, and ToCsv writes a set back in a form
 * Effective can read. Can consults only Defaults, so a per-person override has no effect on it.
 */
namespace CalleLix.Application;

using Domain;

/// <summary>Rollere göre yetki haritası; tek kaynak.</summary>
public static class Permissions
{
    /// <summary>Tüm tanımlı yetkiler.</summary>
    public static readonly Permission[] All = Enum.GetValues<Permission>();

    /// <summary>Yetki → ekranda görünen ad.</summary>
    public static readonly IReadOnlyDictionary<Permission, string> Names = new Dictionary<Permission, string>
    {
        [Permission.Sell] = "Satış yapma",
        [Permission.Discount] = "İndirim uygulama",
        [Permission.ChangePrice] = "Ürün ekleme / fiyat değiştirme",
        [Permission.CancelSale] = "Satış iptali",
        [Permission.Refund] = "İade",
        [Permission.StockChange] = "Stok değiştirme",
        [Permission.ViewReports] = "Raporları görme",
        [Permission.DeviceSettings] = "Cihaz ve yazarkasa ayarları",
        [Permission.UserManagement] = "Personel yönetimi",
        [Permission.AccountManage] = "Cari kart oluşturma/düzenleme",
        [Permission.AccountSale] = "Cariye (veresiye) satış",
        [Permission.AccountCollect] = "Cari tahsilat",
        [Permission.AccountAdjust] = "Cari bakiye düzeltme / ters kayıt",
        [Permission.ShiftClose] = "Başkasının kasasını kapatma",
        [Permission.LicenseSettings] = "Lisans ayarları",
        [Permission.Backup] = "Yedekleme ve geri yükleme",
        [Permission.SerialManage] = "Seri/garanti kaydı: servis, teslim tarihi, hurda",
        [Permission.CashMove] = "Kasa giriş / çıkış / gider kaydı",
        [Permission.DayClose] = "Gün sonu kapanışı",
        [Permission.TakeOverCart] = "Başka personelin bekleyen sepetini devralma / silme",
        [Permission.ViewAudit] = "İşlem ve güvenlik kayıtlarını görme",
        [Permission.OpenDrawer] = "Para çekmecesini elle açma",
        [Permission.SellWithoutStock] = "Stok yetersizken satışı onaylama",
        [Permission.TradeDocs] = "Alış / satış belgeleri",
        [Permission.Finance] = "Tahsilat, tedarikçi ödemesi ve banka",
        [Permission.ServiceCases] = "Servis / garanti kayıtları",
    };

    /// <summary>Bir rolün sabit yetkileri.</summary>
    public static IReadOnlySet<Permission> Defaults(Role role) => role switch
    {
        Role.Owner => All.ToHashSet(),
        Role.Manager => new HashSet<Permission>
        {
            Permission.Sell, Permission.Discount, Permission.ChangePrice, Permission.CancelSale, Permission.Refund, Permission.StockChange,
            Permission.ViewReports, Permission.AccountManage, Permission.AccountSale, Permission.AccountCollect, Permission.AccountAdjust,
            Permission.ShiftClose, Permission.SerialManage, Permission.CashMove, Permission.DayClose, Permission.TakeOverCart, Permission.OpenDrawer, Permission.SellWithoutStock,
            Permission.TradeDocs, Permission.Finance, Permission.ServiceCases,
        },
        _ => new HashSet<Permission> { Permission.Sell },
    };

    /// <summary>Etkin yetkiler: patron sabit kümeyi geçemez; satıcının yetkileri kişi başına ayarlanabilir (CSV, boşsa varsayılan).</summary>
    public static IReadOnlySet<Permission> Effective(Role role, string? csv)
    {
        // Owners always get the full default set and any stored CSV is ignored. For other roles, a
        // null, empty or whitespace-only CSV falls back to the role defaults.
        if (role is Role.Owner || string.IsNullOrWhiteSpace(csv)) return Defaults(role);
        // A non-blank CSV replaces the defaults rather than adding to them. Tokens are split on
        // commas, trimmed and stripped of empty entries, and any token that fails to parse is
        // silently dropped. For example, " Sell, Refund,,Bogus" gives {Sell, Refund}. A CSV made
        // only of unparseable tokens gives an empty set, not the defaults.
        return csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => Enum.TryParse<Permission>(x, out var p) ? (Permission?)p : null).Where(p => p.HasValue).Select(p => p!.Value).ToHashSet();
    }

    /// <summary>CSV'ye çevirir.</summary>
    public static string ToCsv(IEnumerable<Permission> ps) => string.Join(",", ps.Distinct().OrderBy(p => p));

    /// <summary>Rolün o yetkisi var mı.</summary>
    public static bool Can(Role role, Permission p) => Defaults(role).Contains(p);
}
