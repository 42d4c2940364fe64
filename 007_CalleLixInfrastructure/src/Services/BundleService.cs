/*
 * Defines which component products, and how many of each, make up a bundle product, and reports
 * those components and how many whole bundles their stock allows. SetItemsAsync first checks
 * permission, quantities and product flags. It then replaces the whole component list and switches
 * the product's bundle and stock-tracking flags in one save. ItemsAsync reads the stored lines
 * joined to their products, and AvailableAsync builds on it to compute the buildable count. Each
 * method opens its own short-lived context from the factory.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>Birleştirilmiş ürüne (set) bileşen tanımlama + sanal stoğu (min uygun bileşen adedi).</summary>
public sealed class BundleService : IBundleService
{
    private readonly IDbContextFactory<PosDbContext> _f;
    public BundleService(IDbContextFactory<PosDbContext> f) => _f = f;

    public async Task SetItemsAsync(Guid bundleProductId, IReadOnlyList<BundleLine> items, Guid? userId)
    {
        await using var db = _f.CreateDbContext();
        // Editing a bundle is gated by the ChangePrice permission, and the check runs before the
        // product is loaded.
        await Authz.RequireAsync(db, userId, Permission.ChangePrice, "Set ürün tanımlama");
        var p = await db.Products.FindAsync(bundleProductId) ?? throw new PosException("Ürün bulunamadı.");
        if (items.Any(i => i.Quantity <= 0)) throw new PosException("Bileşen miktarı sıfırdan büyük olmalı.");
        // For example, two lines for the same component with quantities 2 and 3 merge into one
        // line of 5, so the 30-component cap counts distinct products.
        var clean = items.GroupBy(i => i.ComponentProductId)      // aynı bileşeni birleştir
                         .Select(g => new BundleLine(g.Key, g.Sum(i => i.Quantity))).ToList();
        if (clean.Count > 30) throw new PosException("Bir sette en fazla 30 bileşen olabilir.");
        if (clean.Any(c => c.ComponentProductId == bundleProductId))
            throw new PosException("Set kendi içinde yer alamaz.");
        if (p.TrackSerial) throw new PosException("Seri takipli ürün set yapılamaz.");
        if (p.TrackLots) throw new PosException("Lot takipli ürün set yapılamaz (bileşenleri lot takipli olabilir).");

        // Bileşenler: mevcut, set olmayan, seri-takipsiz olmalı
        var ids = clean.Select(c => c.ComponentProductId).ToList();
        var comps = await db.Products.Where(x => ids.Contains(x.Id)).ToListAsync();
        if (comps.Count != ids.Count) throw new PosException("Bileşen ürünlerden biri bulunamadı.");
        var nested = comps.FirstOrDefault(c => c.IsBundle);
        if (nested is not null) throw new PosException($"“{nested.Name}” da bir set; set içinde set kullanılamaz.");
        var serial = comps.FirstOrDefault(c => c.TrackSerial);
        if (serial is not null) throw new PosException($"“{serial.Name}” seri takipli; sette kullanılamaz.");

        // Bu ürün, başka bir setin bileşeni olmamalı
        if (clean.Count > 0 && await db.BundleItems.AnyAsync(i => i.ComponentProductId == bundleProductId))
            throw new PosException("Bu ürün başka bir setin bileşeni; set yapılamaz.");

        // The old flag is kept so that stock tracking is switched back on only for a product that
        // was a bundle before its list was emptied.
        var before = p.IsBundle;

        // Tanım: var olanı sil, yeniden yaz
        db.BundleItems.RemoveRange(db.BundleItems.Where(i => i.BundleProductId == bundleProductId));
        // Old lines are removed and new ones added within the same SaveChanges, so passing an
        // empty list simply clears the definition.
        foreach (var c in clean)
            db.BundleItems.Add(new Domain.BundleItem { BundleProductId = bundleProductId,
                ComponentProductId = c.ComponentProductId, Quantity = c.Quantity });

        p.IsBundle = clean.Count > 0;
        if (p.IsBundle) { p.NoStockTracking = true; p.Stock = 0; }   // set için stok bileşenlerden türetilir
        else if (before) p.NoStockTracking = false;                   // kaldırınca sıradan ürüne dön
        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = p.IsBundle ? "Set ürün tanımlandı" : "Set ürün kaldırıldı",
            Detail = $"{p.Name}: {clean.Count} bileşen" });
        await db.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<BundleComponentInfo>> ItemsAsync(Guid bundleProductId)
    {
        await using var db = _f.CreateDbContext();
        var items = await db.BundleItems.AsNoTracking().Where(i => i.BundleProductId == bundleProductId).ToListAsync();
        var ids = items.Select(i => i.ComponentProductId).ToList();
        var comps = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        return items.Where(i => comps.ContainsKey(i.ComponentProductId))
            .Select(i => { var c = comps[i.ComponentProductId];
                // Lines whose component product no longer exists are dropped. StockTracked is
                // false for service products and for products without stock tracking.
                return new BundleComponentInfo(c.Id, c.Name, i.Quantity, c.Stock, !c.NoStockTracking && !c.IsService); })
            .OrderBy(x => x.Name).ToList();
    }

    public async Task<decimal?> AvailableAsync(Guid bundleProductId)
    {
        await using var db = _f.CreateDbContext();
        var isBundle = await db.Products.AsNoTracking().AnyAsync(p => p.Id == bundleProductId && p.IsBundle);
        // Returning null separates a product that is not a bundle from a bundle whose availability
        // is zero.
        if (!isBundle) return null;
        var items = await ItemsAsync(bundleProductId);
        // Each tracked component caps the bundle at floor(stock / per-bundle quantity), with
        // negative stock counted as zero. For example, stock 7 with quantity 2 allows 3, and stock
        // 10 with quantity 4 allows 2, so the result is 2.
        var caps = items.Where(i => i.StockTracked)
            .Select(i => Math.Floor(Math.Max(0, i.Stock) / i.Quantity)).ToList();
        return caps.Count == 0 ? decimal.MaxValue : caps.Min();    // stok takipli bileşen yoksa sınırsız
    }
}
