using System.Globalization;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>Lot stok yardımcı fonksiyonları (lot‑takipli ürün).</summary>
public static class LotStock
{
    /// <summary>Satışta tüketir: önce non‑expired az, bitenleri atla.</summary>
    public static async Task ConsumeAsync(PosDbContext db, Product p, decimal qty,
                                          Guid saleId, DateTime today)
    {
        // Expiry is checked in memory after loading, not in the query; the remaining lots are then
        // ordered by expiry date, then by received time.
        var lots = LotRules.Fefo((await db.StockLots
            .Where(l => l.ProductId == p.Id && l.Remaining > 0)
            .ToListAsync()).Where(l => !LotRules.IsExpired(l.ExpiryDate, today)),
            l => l.ExpiryDate, l => l.ReceivedAt);

        var need = qty;
        foreach (var l in lots)
        {
            if (need <= 0m) break;
            // Never take more than the lot holds. Example: lots of 3 and 5 with qty 6 take 3, then
            // 3, leaving 2.
            var take = Math.Min(l.Remaining, need);
            l.Remaining -= take; // negatif‑off yok tasarımı
            need -= take;
            // One row per lot touched; RestoreAsync reads these rows to know what to give back.
            db.LotConsumptions.Add(new LotConsumption
            {
                SaleId = saleId, ProductId = p.Id, LotId = l.Id, Quantity = take
            });
        }
        // Kalan ihtiyaç lot dışı stoktan gider (p.Stock zaten düşürüldü).
    }

    /// <summary>İptal/iade: tüketilenleri lotlara geri al.
    /// Not: caller stoğu geri veriyor (TryReturnStockAsync) — burada SADECE
    /// lot bakiyesi iade edilir ki stok çift sayılmasın.</summary>
    public static async Task RestoreAsync(PosDbContext db, Guid saleId, Guid productId, decimal qty)
    {
        var cons = await db.LotConsumptions
            .Where(c => c.SaleId == saleId && c.ProductId == productId && c.Quantity > c.Restored)
            .ToListAsync();

        var left = qty;
        // Restored records partial returns, so repeated returns never give back more than
        // Quantity. Example: 5 consumed and 2 restored leaves at most 3.
        foreach (var c in cons.OrderByDescending(c => c.Quantity - c.Restored))
        {
            if (left <= 0m) break;
            var back = Math.Min(c.Quantity - c.Restored, left);
            var lot = await db.StockLots.FindAsync(c.LotId);
            // If the lot is not found, its share stays in left and is not restored.
            if (lot != null) { lot.Remaining += back; c.Restored += back; left -= back; }
        }
    }

    /// <summary>Parti/paket satırlarını yaymış ve parti içi kırılım toplanmış ihtiyaçların,
    /// süre‑aşılı lot bakiyesi ÇIKARILDIKTAN sonra o bileşenin kendi stokunu aşmadığını doğrular.
    /// Süre‑aşılı lot stok olarak önerilmez; kalan satılabilirin üstünde talep aşılırsa
    /// (ör. kavanoza zaten kilitli 1 adet + süresi geçmiş 50 adedi satmaya çalışmak) satış
    /// durdurulur — yoksa «satılabilir/stokta yok» önerisiz kalırdı. Operatör önce lot modalından
    /// süresi geçmiş bakiyesini fire düşürür.</summary>
    public static async Task EnsureSellableAsync(PosDbContext db, IEnumerable<SaleLine> lines, DateTime today)
    {
        // Lines for the same product are summed so that split lines cannot each pass on their own.
        var needed = lines.GroupBy(l => l.ProductId)
            .Select(g => (ProductId: g.Key, Qty: g.Sum(l => l.Quantity), Name: g.First().ProductName)).ToList();
        // Yayılmış/kırılmış ihtiyaçlar ({dana 3, yumurta 12}) üzerinde doğrula — yoksa
        // ürün satırının yaratılmış olması bileşen lot kontrolünü atlatırdı.
        var ids = needed.Select(n => n.ProductId).ToList();
        var prodsAll = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
        var expanded = await BundleStock.ExpandNeedsAsync(db, needed, prodsAll);
        var prods = expanded.Keys.ToList();
        var tracked = await db.Products.AsNoTracking().Where(p => prods.Contains(p.Id) && p.TrackLots).Select(p => p.Id).ToListAsync();
        foreach (var id in tracked)
        {
            var lots = await db.StockLots.AsNoTracking().Where(l => l.ProductId == id && l.Remaining > 0).ToListAsync();
            if (lots.Count == 0) continue; // LOT TAKİPLİ AMA HİÇ LOT yok: engelleme → melez/lot dışı satış yolu kalsın (geri-uyum), stok kendi düşer
            var expired = lots.Where(l => LotRules.IsExpired(l.ExpiryDate, today)).Sum(l => l.Remaining);
            // With no expired balance, the whole stock counts as sellable.
            if (expired <= 0m) continue;
            // Example: stock 51 with 50 expired gives 1 sellable, so a need of 2 is refused.
            var sellable = await db.Products.AsNoTracking().Where(p => p.Id == id).Select(p => p.Stock).FirstAsync() - expired;
            if (expanded[id].Item1 > sellable)
                throw new PosException($"“{expanded[id].Item2}” için süresi geçmiş lot var; satılabilir (son kullanma tarihi geçmemiş) stok {sellable.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"))}. Süresi geçmiş lotu fire olarak düşün.");
        }
    }
}
