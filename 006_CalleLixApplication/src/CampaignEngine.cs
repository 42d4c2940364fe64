using System.Globalization;

namespace CalleLix.Application;

/// <summary>Bir kampanya tanımı: bir ürüne ya da bir kategoriye bağlıdır, tarih aralığında geçerlidir.</summary>
public sealed record CampaignRule(Guid Id, string Name, Domain.CampaignKind Kind, Guid? ProductId,
    Guid? CategoryId, decimal Value, int BuyQty, int PayQty, DateTime StartsOn, DateTime EndsOn);

/// <summary>Kampanya hesabına giren bir satış satırı.</summary>
public sealed record CampaignLine(Guid ProductId, Guid? CategoryId, decimal Quantity, decimal UnitPrice,
    decimal Gross, bool Weighed);

public sealed record CampaignHit(Guid CampaignId, string Label, decimal Discount);

/// <summary>Kampanyaların saf hesabı. Bütün formüller:
/// yüzde → brüt × % / 100; adet sabit → ürün başına tutar × miktar; X al Y öde → grup × (X−Y) × birim
/// fiyat. Bir satırda birden fazla kampanya varsa en yüksek indirimli kazanır (berabere: ürüne özel,
/// kategoriye özel olanı ezer). İndirim asla satır brütünü geçmez.</summary>
public static class CampaignEngine
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Aktif mi — bugün tarih aralığında (iki ucu dahil).</summary>
    public static bool IsLive(CampaignRule r, DateTime nowLocal) =>
        nowLocal.Date >= r.StartsOn.Date && nowLocal.Date <= r.EndsOn.Date;

    /// <summary>Bir satır için EN İYİ kampanya (hiçbiri geçerli değilse null). Berabere kalırsa ürüne
    /// özel kampanya kazanır.</summary>
    public static CampaignHit? Best(CampaignLine l, IReadOnlyList<CampaignRule> rules, DateTime nowLocal)
    {
        CampaignHit? best = null;
        var bestProductSpecific = false;
        foreach (var r in rules.Where(r => IsLive(r, nowLocal)))
        {
            // A null rule product never equals the line's product, so category rules fall through
            // to the next check.
            var productSpecific = r.ProductId == l.ProductId;
            if (!productSpecific && r.ProductId is not null) continue;
            // A category rule matches only when both category ids are present and equal. A rule
            // with neither a product nor a category never matches.
            if (!productSpecific && !(r.CategoryId is { } cid && l.CategoryId is { } lcid && cid == lcid)) continue;
            var d = Discount(r, l);
            // A rule that yields no positive discount, such as buy X pay Y on a weighed line,
            // never becomes a hit.
            if (d <= 0) continue;
            // A strict greater-than keeps the first of equally good category rules. An equal
            // discount replaces the current hit only when it is product-specific and the current
            // one is not.
            if (best is null || d > best.Discount || (d == best.Discount && productSpecific && !bestProductSpecific))
            {
                best = new CampaignHit(r.Id, Label(r), d);
                bestProductSpecific = productSpecific;
            }
        }
        return best;
    }

    /// <summary>Tek kampanya × tek satır indirimi (≥ 0, satır brütünü geçmez). X al Y öde, tartılı
    /// satırlara ve tam sayı olmayan miktarlara uygulanmaz.</summary>
    public static decimal Discount(CampaignRule r, CampaignLine l)
    {
        if (l.Gross <= 0 || l.Quantity <= 0) return 0;
        var raw = r.Kind switch
        {
            Domain.CampaignKind.PercentOff when r.Value is > 0 and <= 100 =>
                Domain.Money.Round(l.Gross * r.Value / 100m),
            Domain.CampaignKind.AmountOffPerUnit when r.Value > 0 =>
                Domain.Money.Round(r.Value * l.Quantity),
            Domain.CampaignKind.BuyXPayY when !l.Weighed && r.BuyQty > r.PayQty && r.PayQty >= 1
                && l.Quantity == Math.Floor(l.Quantity) =>
                Domain.Money.Round(Math.Floor(l.Quantity / r.BuyQty) * (r.BuyQty - r.PayQty) * l.UnitPrice),
            _ => 0m,
        };
        // Caps the discount at the line total. Example: a fixed 15 per unit on 2 units gives 30,
        // but on a gross of 25 it becomes 25.
        return Math.Min(raw, l.Gross);
    }

    /// <summary>Fiş satırında görünen etiket ("Yaz İndirimi (%20)").</summary>
    public static string Label(CampaignRule r) => r.Kind switch
    {
        Domain.CampaignKind.PercentOff => $"{r.Name} (%{r.Value.ToString("0.##", Tr)})",
        Domain.CampaignKind.AmountOffPerUnit => $"{r.Name} (adet başı {r.Value.ToString("N2", Tr)} ₺)",
        _ => $"{r.Name} ({r.BuyQty} al {r.PayQty} öde)",
    };

    /// <summary>Kayıt için doğrulama — geçerliyse null, değilse kullanıcıya gösterilecek Türkçe
    /// mesaj.</summary>
    public static string? Validate(CampaignInput c)
    {
        if (string.IsNullOrWhiteSpace(c.Name)) return "Kampanya adı gerekli.";
        // Exactly one of product or category must be set.
        if ((c.ProductId is null) == (c.CategoryId is null))
            return "Kampanya için bir ürün veya bir kategori seçin.";
        if (c.EndsOn.Date < c.StartsOn.Date) return "Bitiş tarihi başlangıçtan önce olamaz.";
        return c.Kind switch
        {
            Domain.CampaignKind.PercentOff when c.Value <= 0 || c.Value > 100 => "Yüzde 0 ile 100 arasında olmalı.",
            Domain.CampaignKind.AmountOffPerUnit when c.Value <= 0 => "İndirim tutarı sıfırdan büyük olmalı.",
            Domain.CampaignKind.BuyXPayY when c.BuyQty < 2 || c.PayQty < 1 || c.PayQty >= c.BuyQty =>
                "X al Y öde: X en az 2, Y en az 1 ve X'ten küçük olmalı (ör. 3 al 2 öde).",
            _ => null,
        };
    }
}
