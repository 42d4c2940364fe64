/*
 * Stores a cashier's in-progress cart as a JSON snapshot in the HeldCarts table, then lists,
 * restores or discards it, with each call opening its own short-lived context from the factory.
 * Holding computes the rounded total and line count up front, so listing never has to deserialize
 * lines. Resume and delete both check ownership first, then move Status away from Held with one
 * conditional UPDATE, so only one caller can claim a given cart. Resume then rechecks every line
 * against current products and serial units, and reports problems as warnings instead of failing.
 */
using System.Text.Json;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Bekleyen (ara) sepetler. Sepet veritabanında JSON olarak tutulur; bekletilirken stok düşmez.
/// </summary>
public sealed class HeldCartService : IHeldCartService
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no tracked state is
    /// kept between calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _dbFactory;
    public HeldCartService(IDbContextFactory<PosDbContext> f) => _dbFactory = f;

    /// <summary>
    /// The same default options are used to write and to read LinesJson, so the snapshot
    /// round-trips with identical settings.
    /// </summary>
    private static readonly JsonSerializerOptions J = new();

    public async Task<Guid> HoldAsync(string label, Guid userId, IReadOnlyList<HeldLine> lines,
                                      decimal cartDiscount = 0m, string? cartDiscountReason = null)
    {
        if (lines.Count == 0)
            throw new PosException("Boş sepet bekletilemez.");

        await using var db = _dbFactory.CreateDbContext();
        // Each line's net is its rounded gross minus its discount, and the cart discount comes off
        // the sum: (2×10−1) + (1×5−0) − 3 = 21.
        var total = Money.Round(lines.Sum(l => Money.Round(l.Quantity * l.UnitPrice) - l.Discount) - cartDiscount);
        var cart = new HeldCart
        {
            Label = string.IsNullOrWhiteSpace(label) ? $"Sepet {DateTime.Now:HH:mm}" : label.Trim(),
            UserId = userId,
            Total = total,
            LineCount = lines.Count,
            LinesJson = JsonSerializer.Serialize(lines, J),
            CartDiscount = cartDiscount,
            CartDiscountReason = cartDiscountReason
        };
        db.HeldCarts.Add(cart);
        await db.SaveChangesAsync();
        return cart.Id;
    }

    /// <summary>Tüm bekleyen sepetler (personel + adet + toplam).</summary>
    public async Task<List<HeldCartRow>> ListAsync()
    {
        await using var db = _dbFactory.CreateDbContext();
        // All user names are loaded into memory. A cart whose user is no longer found is shown
        // with "?".
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        // Only carts still in the Held state are listed, oldest first.
        var carts = await db.HeldCarts.AsNoTracking().Where(h => h.Status == HeldCartStatus.Held).OrderBy(h => h.CreatedAt).ToListAsync();
        return carts.Select(h => new HeldCartRow(h.Id, h.Label, h.CreatedAt, h.Total, h.LineCount,
            users.GetValueOrDefault(h.UserId, "?"), h.UserId)).ToList();
    }

    /// <summary>
    /// Bekleyen sepeti geri alır. Başka personelin sepeti için yetki gerekir ve devir denetim
    /// kaydına düşer. Geri alınmış sepet tekrar geri alınamaz (durum atomik geçirilir). Satıştan
    /// kalkan ürünler ve stokta olmayan seri numaraları çıkarılır; fiyat değişimi ve stok
    /// yetersizliği bildirilir.
    /// </summary>
    public async Task<ResumeResult> ResumeAsync(Guid id, Guid userId)
    {
        await using var db = _dbFactory.CreateDbContext();

        // Sepet başka bir personele aitse devralmak için yetki gerekir
        var owner = await db.HeldCarts.AsNoTracking().Where(h => h.Id == id).Select(h => (Guid?)h.UserId).FirstOrDefaultAsync();
        // If the cart does not exist, owner is null and the permission check is skipped. The
        // update below then touches no row and throws.
        if (owner is { } o && o != userId)
            await Guard.RequireAsync(db, userId, Permission.TakeOverCart, "Bu sepet başka bir personele ait. Devralmak için yetki gerekir.");

        var now = DateTime.UtcNow;
        // The Status filter makes this update atomic. When two resumes, or a resume and a delete,
        // race, only one of them sees affected == 1.
        var affected = await db.HeldCarts.Where(h => h.Id == id && h.Status == HeldCartStatus.Held)
            .ExecuteUpdateAsync(s => s
                .SetProperty(h => h.Status, HeldCartStatus.Resumed)
                .SetProperty(h => h.ResumedAt, now)
                .SetProperty(h => h.ResumedByUserId, userId));
        if (affected != 1) throw new PosException("Bu sepet zaten geri alınmış veya silinmiş.");

        // The cart is read again after the claim to get its stored lines and discount.
        var cart = await db.HeldCarts.AsNoTracking().FirstAsync(x => x.Id == id);
        var lines = JsonSerializer.Deserialize<List<HeldLine>>(cart.LinesJson, J) ?? new();
        var ids = lines.Select(l => l.ProductId).ToList();
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

        var warnings = new List<string>();
        var live = new List<HeldLine>();
        foreach (var l in lines)
        {
            // Products that are missing or inactive are dropped from the cart with a warning.
            if (!products.TryGetValue(l.ProductId, out var p) || !p.IsActive)
            { warnings.Add($"“{l.Name}” artık satışta değil; sepetten çıkarıldı."); continue; }
            var cur = l;
            if (p.SalePrice != l.UnitPrice)
            {
                warnings.Add($"“{p.Name}” fiyatı {l.UnitPrice:N2} → {p.SalePrice:N2} TL olarak güncellendi.");
                // The line discount is capped at the new gross. With quantity 2, discount 15 and a
                // new price of 5, the discount becomes 10.
                cur = l with { UnitPrice = p.SalePrice, Discount = Math.Min(l.Discount, Money.Round(l.Quantity * p.SalePrice)) };
            }
            if (p.TrackSerial)
            {
                // bekletilen seri numaraları: stokta kalmayanlar atlanır
                var held = cur.SerialIds ?? [];
                // This runs one query per serial-tracked line and keeps only units still in stock.
                var still = await db.SerialUnits.AsNoTracking().Where(u => held.Contains(u.Id) && u.Status == SerialStatus.InStock).ToListAsync();
                var ok = held.Where(id2 => still.Any(u => u.Id == id2)).ToList();
                if (ok.Count != held.Count)
                    warnings.Add($"“{p.Name}”: {held.Count - ok.Count} seri numarası artık stokta değil; sepetten çıkarıldı.");
                // A serial-tracked line with no surviving serials is dropped entirely.
                if (ok.Count == 0) continue;
                // Quantity is reset to the number of remaining serials, and the discount is capped
                // again at the reduced gross.
                cur = cur with
                {
                    SerialIds = ok,
                    Serials = ok.Select(id => still.First(u => u.Id == id).Serial).ToList(),
                    Quantity = ok.Count,
                    Discount = Math.Min(cur.Discount, Money.Round(ok.Count * cur.UnitPrice))
                };
            }
            else if (p.Stock < l.Quantity)
                warnings.Add($"“{p.Name}” için stok yetersiz görünüyor (mevcut {p.Stock:0.###}).");
            // Name and VAT rate are refreshed from the current product.
            live.Add(cur with { Name = p.Name, VatRate = p.VatRate });
        }

        // sepet indirimini, geri kalan ürünlerden fazla olamayacak şekilde sınırla
        var cartDiscount = Math.Min(cart.CartDiscount, Math.Max(0m, live.Sum(l => Money.Round(l.Quantity * l.UnitPrice) - l.Discount)));
        if (cartDiscount != cart.CartDiscount) warnings.Add("Sepet indirimi yeni toplama göre sınırlandı.");

        // This may be null if the creating user is not found.
        var placerName = await db.Users.AsNoTracking().Where(u => u.Id == cart.UserId).Select(u => u.DisplayName).FirstOrDefaultAsync();
        if (cart.UserId != userId)
        {
            // A takeover is audited with the total as it was when held, not the revalidated total.
            db.AuditLogs.Add(new AuditLog
            {
                UserId = userId,
                Action = "Bekleyen sepet devralındı",
                Detail = $"{cart.Label} · {cart.Total:N2} TL · sepeti oluşturan: {placerName}"
            });
            await db.SaveChangesAsync();
        }

        // The original creator's id and name are returned alongside the resuming user's lines.
        return new ResumeResult(live, cartDiscount, cart.CartDiscountReason, warnings, cart.Id, cart.UserId, placerName);
    }

    public async Task DeleteAsync(Guid id, Guid userId)
    {
        await using var db = _dbFactory.CreateDbContext();

        // Başkasının sepetini silmek (salt-okunur okuma ile; silmede ayrıca atomik koruma var)
        var owner = await db.HeldCarts.AsNoTracking().Where(h => h.Id == id).Select(h => (Guid?)h.UserId).FirstOrDefaultAsync();
        // The same ownership rule as resume applies before deleting.
        if (owner is { } ow && ow != userId)
            await Guard.RequireAsync(db, userId, Permission.TakeOverCart, "Bu sepet başka bir personele ait. Silmek için yetki gerekir.");

        // Yalnızca hâlâ "bekliyor" ise sil; geri alınmış / zaten silinmiş sepet etkilemez (atomik)
        var affected = await db.HeldCarts.Where(h => h.Id == id && h.Status == HeldCartStatus.Held)
            .ExecuteUpdateAsync(s => s.SetProperty(h => h.Status, HeldCartStatus.Deleted));
        // An audit entry is written only when this call actually changed the status. Otherwise the
        // method returns without any error.
        if (affected == 1)
        {
            db.AuditLogs.Add(new AuditLog { UserId = userId, Action = "Bekleyen sepet silindi", Detail = id.ToString() });
            await db.SaveChangesAsync();
        }
    }
}
