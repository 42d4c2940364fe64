using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Set (BİLEŞİK) ürünlerinin stok hareketi — perakende satış, iptal ve dönüş gibi her yerde
/// ortak kullanılır. Set stoktan DÜŞMEZ; yerine sette tanımlı her bileşen kendi adedi × set adedi
/// kadar düşer. Bileşen parti/SKT takibi yapıyorsa partisinden de düşülür. İptal/dönüş
/// (sign = +1) aynı bileşenleri geri getirir. Çağıran kendi transaction'ının içindedir.
/// </summary>
public static class BundleStock
{
    public static async Task ApplyAsync(PosDbContext db, Product bundle, decimal qty, int sign,
        StockMovementType type, Guid saleId, Guid? userId, string reason, DateTime today)
    {
        var items = await db.BundleItems.Where(i => i.BundleProductId == bundle.Id).ToListAsync();
        // An empty set throws, so a set never sells without moving some stock.
        if (items.Count == 0)
            throw new PosException($"“{bundle.Name}” set ürününün bileşeni tanımlı değil.");
        foreach (var it in items)
        {
            var comp = await db.Products.FindAsync(it.ComponentProductId)
                       ?? throw new PosException($"“{bundle.Name}” setinin bileşeni bulunamadı.");
            // Computed per component: a set quantity of 3 with a component quantity of 2 moves 6.
            var need = qty * it.Quantity;
            // Untracked and service components get neither a movement row nor lot handling.
            if (comp.NoStockTracking || comp.IsService) continue;
            comp.Stock += sign * need;
            db.StockMovements.Add(new StockMovement
            {
                ProductId = comp.Id, Quantity = sign * need, Type = type, SaleId = saleId,
                UserId = userId, Reason = reason + " (set: " + bundle.Name + ")"
            });
            if (comp.TrackLots)
            {
                // A negative sign consumes lots by expiry rules for this sale; a positive sign
                // restores the lots recorded against the same saleId, so returns must pass the
                // original sale's id.
                if (sign < 0) await LotStock.ConsumeAsync(db, comp, need, saleId, today);
                else await LotStock.RestoreAsync(db, saleId, comp.Id, need);
            }
        }
    }

    /// <summary>
    /// Satırdaki ürünler arasından setleri bileşenleriyle değiştirerek "fiziksel stok ihtiyacı"
    /// sözlüğü üretir: ürün Id → toplam miktar + etiket. Parti-SKT kontrolleri bileşen
    /// partilerinden düşüldüğü için setlerin de kendi partileriyle değil bileşenlerinin
    /// partileriyle denetlenmesi gerekir. Set olmayan ürünlerin tutarları çağıranın topladığı
    /// hâlle aynı kalır.
    /// </summary>
    public static async Task<Dictionary<Guid, (decimal Need, string Label)>> ExpandNeedsAsync(
        PosDbContext db,
        IEnumerable<(Guid Id, decimal Qty, string Label)> need,
        IReadOnlyDictionary<Guid, Product> prods)
    {
        var res = new Dictionary<Guid, (decimal Need, string Label)>();
        // A component shared by several lines or sets sums into one entry and keeps the first
        // label.
        void Add(Guid id, decimal q, string n) =>
            res[id] = res.TryGetValue(id, out var a) ? (a.Need + q, a.Label) : (q, n);
        var bundleIds = prods.Values.Where(p => p.IsBundle).Select(p => p.Id).ToList();
        // Skips the query when no line is a set.
        var bundleItems = bundleIds.Count == 0 ? new List<BundleItem>()
            : await db.BundleItems.AsNoTracking().Where(i => bundleIds.Contains(i.BundleProductId)).ToListAsync();
        var compIds = bundleItems.Select(i => i.ComponentProductId).Distinct().ToList();
        var comps = compIds.Count == 0 ? new Dictionary<Guid, Product>()
            : await db.Products.AsNoTracking().Where(p => compIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        foreach (var (id, q, n) in need)
        {
            // Ids missing from prods are treated as plain products.
            if (prods.TryGetValue(id, out var p) && p.IsBundle)
            {
                foreach (var i in bundleItems.Where(i => i.BundleProductId == p.Id))
                    Add(i.ComponentProductId, q * i.Quantity,
                        comps.TryGetValue(i.ComponentProductId, out var c)
                            ? c.Name + " (set: " + p.Name + ")" : "set bileşeni");
            }
            else Add(id, q, n);
        }
        return res;
    }
}
