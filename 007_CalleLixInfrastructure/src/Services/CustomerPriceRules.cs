using CalleLix.Application;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Bir cari için ürünlerin özel fiyatlarını toplu olarak çözümler.
/// </summary>
public static class CustomerPriceRules
{
    /// <summary>Cari+ürün başına çözümlenmiş fiyat (en az 1 kuralı olanlar). Tarih penceresine
    /// göre filtrelenir; aynı ürüne birden fazla kural varsa en yenisi (ValidFrom) kazanır.</summary>
    public static async Task<Dictionary<Guid, ResolvedPrice>> LoadAsync(
        PosDbContext db, Guid accountId, IEnumerable<Guid> productIds, DateTime today)
    {
        var ids = productIds.Distinct().ToList();
        var t = today.Date;
        var rules = await db.CustomerPrices.AsNoTracking()
            .Where(x => x.AccountId == accountId && x.IsActive && ids.Contains(x.ProductId))
            .ToListAsync();
        // With no rules, the result is empty and the product query is skipped.
        if (rules.Count == 0) return [];

        var prices = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.SalePrice);

        var result = new Dictionary<Guid, ResolvedPrice>();
        foreach (var g in rules.GroupBy(x => x.ProductId))
        {
            // Same selection as the single-product lookup: an inclusive window, with the latest
            // ValidFrom winning and undated rules losing ties.
            var rule = g.Where(x => (x.ValidFrom == null || x.ValidFrom <= t)
                                 && (x.ValidTo == null || x.ValidTo >= t))
                        .OrderByDescending(x => x.ValidFrom).FirstOrDefault();
            // Products with no matching rule, or missing from the product table, are left out of
            // the result.
            if (rule is null || !prices.TryGetValue(g.Key, out var list)) continue;
            result[g.Key] = CustomerPricing.Resolve(list, rule.UnitPrice, rule.DiscountPercent);
        }
        return result;
    }
}
