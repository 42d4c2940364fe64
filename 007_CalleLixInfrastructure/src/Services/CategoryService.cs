/*
 * Manages product categories: listing them with counts of active products, creating or renaming
 * them with a unique-name check, switching them on or off, and moving one a step in the display
 * order. Every change requires the StockChange permission, opens its own context and saves once.
 * Renames, additions and active changes each add an audit entry. A move renumbers every category.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

// Ürün kategorileri: listeleme, ekleme/yeniden adlandırma, etkin/pasif yapma ve sıralama.
public sealed class CategoryService : ICategoryService
{
    readonly IDbContextFactory<PosDbContext> _db;
    const string Denied = "Kategori düzenleme yetkiniz yok.";
    public CategoryService(IDbContextFactory<PosDbContext> db) { _db = db; }

    public async Task<List<CategoryRow>> ListAsync()
    {
        await using var db = _db.CreateDbContext();
        // Only active products with a category are counted; a category with none gets 0 from
        // GetValueOrDefault.
        var counts = await db.Products.AsNoTracking()
            .Where(p => p.CategoryId != null && p.IsActive)
            .GroupBy(p => p.CategoryId!.Value).Select(g => new { g.Key, N = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.N);
        var list = await db.Categories.AsNoTracking().OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();
        return list.Select(c => new CategoryRow(c.Id, c.Name, c.SortOrder, c.IsActive,
            counts.GetValueOrDefault(c.Id))).ToList();
    }

    public async Task<Guid> SaveAsync(Guid? id, string name, SessionUser by)
    {
        if (!by.Can(Permission.StockChange)) throw new PosException(Denied);
        // A null name becomes empty and fails the required check; the 40-character limit applies
        // to the trimmed name.
        var clean = (name ?? "").Trim();
        if (clean.Length == 0) throw new PosException("Kategori adı gerekli.");
        if (clean.Length > 40) throw new PosException("Kategori adı en çok 40 karakter olabilir.");

        await using var db = _db.CreateDbContext();
        // All categories are loaded and tracked, so the duplicate check, the rename lookup and the
        // next SortOrder share one list. The comparison ignores case by current culture and skips
        // the category being renamed; when id is null, every category is compared.
        var all = await db.Categories.ToListAsync();
        if (all.Any(c => c.Id != id && string.Equals(c.Name, clean, StringComparison.CurrentCultureIgnoreCase)))
            throw new PosException("Bu adla başka bir kategori var.");

        Category cat;
        if (id is { } cid)
        {
            cat = all.FirstOrDefault(x => x.Id == cid) ?? throw new PosException("Kategori bulunamadı.");
            // An unchanged name returns early, with no audit entry and no save.
            if (cat.Name == clean) return cat.Id;
            db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Kategori adı değişti", Detail = cat.Name + " → " + clean });
            cat.Name = clean;
        }
        else
        {
            // A new category goes last, e.g. orders 0, 1, 5 give 6; an empty table gives 0.
            cat = new Category { Name = clean, SortOrder = all.Count == 0 ? 0 : all.Max(x => x.SortOrder) + 1 };
            db.Categories.Add(cat);
            db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Kategori eklendi", Detail = clean });
        }
        await db.SaveChangesAsync();
        return cat.Id;
    }

    public async Task SetActiveAsync(Guid id, bool active, SessionUser by)
    {
        if (!by.Can(Permission.StockChange)) throw new PosException(Denied);
        await using var db = _db.CreateDbContext();
        var c = await db.Categories.FindAsync(id) ?? throw new PosException("Kategori bulunamadı.");
        // Already being in the requested state is a no-op, so no duplicate audit entry is written.
        if (c.IsActive == active) return;
        c.IsActive = active;
        db.AuditLogs.Add(new AuditLog { UserId = by.Id,
            Action = active ? "Kategori etkinleştirildi" : "Kategori pasife alındı", Detail = c.Name });
        await db.SaveChangesAsync();
    }

    public async Task MoveAsync(Guid id, int delta, SessionUser by)
    {
        if (!by.Can(Permission.StockChange)) throw new PosException(Denied);
        await using var db = _db.CreateDbContext();
        var all = await db.Categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();
        var i = all.FindIndex(c => c.Id == id);
        if (i < 0) throw new PosException("Kategori bulunamadı.");
        // Only the sign of delta matters, so a category moves one place at most, and clamping
        // stops it at either end. For example, index 0 with delta -3 gives j 0 and returns.
        var j = Math.Clamp(i + Math.Sign(delta), 0, all.Count - 1);
        if (i == j) return;
        (all[i], all[j]) = (all[j], all[i]);
        // After the swap, every category is renumbered 0 to n-1, which also removes gaps and equal
        // SortOrder values.
        for (var k = 0; k < all.Count; k++) all[k].SortOrder = k;
        await db.SaveChangesAsync();
    }
}
