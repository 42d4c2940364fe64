/*
 * Builds variant groups in which each color × size combination is its own Product row, and all
 * rows of a group share one VariantGroupId. CreateAsync checks the plan, refuses a second group
 * with the same base name, brand and model, then adds every combination. AddAsync rebuilds a plan
 * from an existing row and adds only the combinations that are missing. Both paths give each new
 * row a "20"-prefixed EAN-13 barcode that is not already used, write an audit entry, save, and
 * then read the group back through MatrixAsync. Matrix derives the base name and the color and
 * size axes from the rows, ordered by creation time.
 */
using System.Linq.Expressions;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using static CalleLix.Domain.TextNormalizer;


namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Varyant (renk × beden) üretimi. Her varyant kendi stok/koduyla ayrı ürün satırıdır;
/// bir gruba ait satırlar VariantGroupId ile bağlanır.
/// </summary>
public sealed class VariantService(IDbContextFactory<PosDbContext> dbFactory) : IVariantService
{
    public async Task<VariantMatrix> CreateAsync(VariantPlan plan, Guid? userId)
    {
        var name = (plan.BaseName ?? "").Trim();
        if (name.Length is < 2 or > 100) throw new PosException("Ürün adı 2–100 karakter olmalı.");
        if (plan.SalePrice < 0 || plan.PurchasePrice < 0) throw new PosException("Fiyat eksi olamaz.");
        if (plan.VatRate is < 0 or > 100) throw new PosException("KDV oranı 0–100 arasında olmalı.");
        var colors = VariantRules.Clean(plan.Colors);
        var sizes = VariantRules.Clean(plan.Sizes);
        // Rejected when both cleaned axes are just the single empty value, meaning neither a real
        // color nor a real size was given.
        if (colors is [""] && sizes is [""]) throw new PosException("En az bir renk veya beden/numara girin.");
        // Every color is paired with every size, so 15 colors × 14 sizes = 210 rows and the plan
        // is refused.
        if (colors.Length * sizes.Length > 200)
            throw new PosException($"En fazla 200 kombinasyon oluşturulabilir ({colors.Length} × {sizes.Length}).");

        await using var db = dbFactory.CreateDbContext();

        // Aynı ad, marka ve modelle ikinci bir varyant grubu oluşturulmasın
        var brand = Trim(plan.Brand);
        // Brand and model are normalized here the same way AddCombosAsync stores them (blank
        // becomes null, otherwise trimmed), so the duplicate check compares like with like.
        var model = Trim(plan.Model);
        // A group counts as existing when a grouped product with the same brand and model has a
        // name made of the base name, a space, and a suffix.
        if (await db.Products.AnyAsync(p => p.VariantGroupId != null && p.Model == model && p.Brand == brand
                                            && p.Name.StartsWith(name + " ")))
            throw new PosException("Bu adla bir varyant grubu zaten var. Var olan gruba renk/beden ekleyin.");

        var group = Guid.NewGuid();
        await AddCombosAsync(db, group, name, plan, colors, sizes);
        db.AuditLogs.Add(new AuditLog
        {
            UserId = userId, Action = "Varyantlı ürün oluşturuldu",
            Detail = $"{name}: {colors.Length} renk × {sizes.Length} beden = {colors.Length * sizes.Length} ürün"
        });
        await db.SaveChangesAsync();
        // The group was saved just above, so reading it back is expected to find rows.
        return (await MatrixAsync(group))!;
    }

    public async Task<VariantMatrix> AddAsync(Guid groupId, IReadOnlyList<string> colors, IReadOnlyList<string> sizes, Guid? userId)
    {
        await using var db = dbFactory.CreateDbContext();
        var items = await db.Products.Where(p => p.VariantGroupId == groupId).ToListAsync();
        if (items.Count == 0) throw new PosException("Varyant grubu bulunamadı.");
        var matrix = Matrix(groupId, items);
        // Mevcut eksenleri (gerçek "" dahil) koruyarak yalnız YENİ renk/beden değerlerini ekle;
        // mevcut kombinasyonlara dokunulmaz — yalnız eksik olanlar oluşturulur (stok korunur).
        var cols = VariantRules.Clean([.. matrix.Colors, .. colors]);
        var szs = VariantRules.Clean([.. matrix.Sizes, .. sizes]);
        if (cols.Length * szs.Length > 200)
            throw new PosException("En fazla 200 kombinasyon olabilir.");
        var first = items[0];
        // Price, VAT, category, brand, model and critical stock for the new rows are copied from
        // the first loaded row of the group.
        var plan = new VariantPlan(matrix.BaseName, first.CategoryId, first.SalePrice, first.PurchasePrice,
            first.VatRate, cols, szs, first.Brand, first.Model, first.CriticalStock);
        // Passing the existing rows makes AddCombosAsync skip combinations that already exist, so
        // their stock and barcodes are left unchanged.
        var added = await AddCombosAsync(db, groupId, matrix.BaseName, plan, cols, szs, items);
        if (added > 0)
            db.AuditLogs.Add(new AuditLog { UserId = userId, Action = "Varyant eklendi",
                Detail = $"{matrix.BaseName}: {added} yeni kombinasyon (mevcut stoklar değişmedi)" });
        await db.SaveChangesAsync();
        return (await MatrixAsync(groupId))!;
    }

    public async Task<VariantMatrix?> MatrixAsync(Guid groupId)
    {
        await using var db = dbFactory.CreateDbContext();
        var items = await db.Products.AsNoTracking().Where(p => p.VariantGroupId == groupId).ToListAsync();
        return items.Count == 0 ? null : Matrix(groupId, items);
    }

    private static VariantMatrix Matrix(Guid groupId, List<Product> items)
    {
        // BaseName, ilk oluşturulan ürünün adından kendi beden/renk eki atılarak alınır.
        var first = items.OrderBy(p => p.CreatedAt).First();
        // Taking the earliest-created row keeps the base name stable when rows are added later.
        var baseName = BaseOf(first);
        var ordered = items.OrderBy(p => p.CreatedAt).ThenBy(p => p.Name).ToList();
        // Null color or size is shown as "", and Distinct keeps the values in first-appearance
        // order of the ordered rows.
        var colors = ordered.Select(p => p.Color ?? "").Distinct().ToArray();
        var sizes = ordered.Select(p => p.Size ?? "").Distinct().ToArray();
        return new VariantMatrix(groupId, baseName, colors, sizes,
            [.. ordered.Select(p => new VariantCell(p.Id, p.Name, p.Color ?? "", p.Size ?? "",
                p.Barcode, p.Stock, p.SalePrice, p.IsActive))]);
    }

    /// <summary>Ürün adı "ANA AD [renk] [beden]"; önce beden, sonra renk at.</summary>
    private static string BaseOf(Product p)
    {
        var name = p.Name;
        // Strips the size first and then the color, each only if it ends the name after a space:
        // "Shirt Red M" with Size "M" and Color "Red" becomes "Shirt Red", then "Shirt".
        foreach (var tok in new[] { p.Size, p.Color })
            if (!string.IsNullOrEmpty(tok) && name.EndsWith(" " + tok)) name = name[..^(tok.Length + 1)];
        return name;
    }

    /// <summary>
    /// Eksik kombinasyonları ekle (mevcut olanlar atlanır).
    /// </summary>
    private static async Task<int> AddCombosAsync(PosDbContext db, Guid group, string baseName,
        VariantPlan plan, string[] colors, string[] sizes, List<Product>? existing = null)
    {
        // Existing combinations are keyed with null mapped to "", matching the cleaned axis
        // values.
        var have = (existing ?? []).Select(p => (p.Color ?? "", p.Size ?? "")).ToHashSet();
        var next = await NextBarcodeSeedAsync(db);
        var added = 0;
        // Each new row gets t0 plus its index in ticks, so rows created in one call have distinct,
        // increasing CreatedAt values and Matrix lists them in creation order.
        var t0 = DateTime.UtcNow;                 // aynı zaman damgasıyla sıra kaybolmasın
        foreach (var c in colors)
            foreach (var s in sizes)
            {
                if (have.Contains((c, s))) continue;
                var name = VariantRules.Name(baseName, c, s);
                if (name.Length > 200) throw new PosException("Ürün adı çok uzun.");
                string code;
                // The seed can already be taken, so candidates are tried in turn; rows added but
                // not yet saved are checked in Local because the database query cannot see them.
                do { code = Ean(next++); }       // üretilen kod DB'de YOKSA (deaktif dahil) al
                while (await db.Products.AnyAsync(p => p.Barcode == code)
                       || db.Products.Local.Any(p => p.Barcode == code));
                db.Products.Add(new Product
                {
                    Name = name, SearchKey = Normalize(name), Barcode = code,
                    CategoryId = plan.CategoryId, SalePrice = plan.SalePrice,
                    PurchasePrice = plan.PurchasePrice, VatRate = plan.VatRate,
                    CriticalStock = plan.CriticalStock, Brand = Trim(plan.Brand), Model = Trim(plan.Model),
                    Color = c is "" ? null : c, Size = s is "" ? null : s,
                    VariantGroupId = group, Stock = 0, CreatedAt = t0.AddTicks(added)
                });
                added++;
            }
        return added;
    }

    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>"20" önekli EAN-13: 10 haneli sıra + kontrol hanesi.</summary>
    private static string Ean(long seq)
    {
        // The sequence is zero-padded to 10 digits, so seq 5 gives "200000000005" and then the
        // check digit makes it 13 characters.
        var d = "20" + seq.ToString("D10");
        return d + Barcodes.CheckDigit(d);
    }

    private static async Task<long> NextBarcodeSeedAsync(PosDbContext db)
    {
        var codes = await db.Products.AsNoTracking()
            .Where(p => p.Barcode != null && p.Barcode.StartsWith("20") && p.Barcode!.Length == 13)
            .Select(p => p.Barcode!).ToListAsync();
        // Reads the 10 digits after "20" from each 13-character code and returns the highest plus
        // one, so "2000000000421" gives 42 and the seed is 43; with no such codes the seed is 1,
        // and a code whose digits don't parse counts as 0.
        return codes.Select(c => long.TryParse(c.Substring(2, 10), out var n) ? n : 0L)
            .DefaultIfEmpty(0).Max() + 1;
    }
}
