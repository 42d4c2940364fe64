/*
 * Manages label templates and resolves the product data a print job needs. Every method opens its
 * own context from the factory and disposes it when it returns, so no tracked state is shared
 * between calls. Template writes keep two rules: names are unique among non-archived templates,
 * and saving or archiving makes sure a non-archived default exists where one can. Each change is
 * saved together with its audit entry in a single SaveChangesAsync call. ProductsForPrintAsync
 * pairs each requested product with its lowest campaign price and, for lot-tracked products, one
 * unexpired lot.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>Etiket şablonları (kayıtlı tasarımlar) ve yazdırmaya gönderilecek ürünlerin çözülmesi.</summary>
public sealed class LabelService : ILabelService
{
    /// <summary>
    /// Holds a factory, not a context, so each call gets a fresh short-lived context.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _dbFactory;
    public LabelService(IDbContextFactory<PosDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<List<LabelTemplate>> TemplatesAsync(bool includeArchived = false)
    {
        await using var db = _dbFactory.CreateDbContext();
        // Archived templates are left out unless asked for; the default comes first, then the rest
        // by name.
        return await db.LabelTemplates.AsNoTracking().Where(t => includeArchived || !t.IsArchived)
            .OrderByDescending(t => t.IsDefault).ThenBy(t => t.Name).ToListAsync();
    }

    public async Task<LabelTemplate?> GetAsync(Guid id)
    {
        await using var db = _dbFactory.CreateDbContext();
        return await db.LabelTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);
    }

    /// <summary>
    /// Null or whitespace-only names throw; longer names are cut to 60 characters, so a
    /// 75-character name keeps its first 60.
    /// </summary>
    private static string CleanName(string? n)
    {
        var s = (n ?? "").Trim();
        if (s.Length == 0) throw new PosException("Şablon adı boş olamaz.");
        return s.Length <= 60 ? s : s[..60];
    }

    public async Task<LabelTemplate> SaveAsync(LabelTemplate t, LabelDesign d, Guid? userId)
    {
        var name = CleanName(t.Name);
        // Size limits are checked before any database work, so a bad design never opens a context.
        if (d.WidthMm < 10 || d.HeightMm < 8 || d.WidthMm > 220 || d.HeightMm > 400)
            throw new PosException("Etiket ölçüsü 10×8 mm ile 220×400 mm arasında olmalı.");
        if (d.Elements.Count > 200) throw new PosException("Bir etikette en fazla 200 öğe olabilir.");
        await using var db = _dbFactory.CreateDbContext();
        // The name is checked after trimming and truncation, and archived templates are ignored,
        // so an archived template's name can be reused.
        if (await db.LabelTemplates.AnyAsync(x => x.Id != t.Id && !x.IsArchived && x.Name == name))
            throw new PosException($"“{name}” adında bir şablon zaten var.");
        var row = await db.LabelTemplates.FirstOrDefaultAsync(x => x.Id == t.Id);
        bool isNew = row is null;
        // An empty Id gets a new Guid, but a non-empty Id that has no row is inserted under that
        // same Id.
        if (row is null) { row = new LabelTemplate { Id = t.Id == Guid.Empty ? Guid.NewGuid() : t.Id }; db.LabelTemplates.Add(row); }
        row.Name = name;
        row.WidthMm = Math.Round(d.WidthMm, 2); row.HeightMm = Math.Round(d.HeightMm, 2);
        row.GapMm = Math.Round(d.GapMm, 2);
        row.ElementsJson = d.ElementsJson();
        row.UpdatedAt = DateTime.UtcNow;
        // Saving a template always restores it if it was archived.
        row.IsArchived = false;
        // The row becomes default only when no other non-archived template is default, so the
        // first saved template becomes default; an existing flag is never cleared here.
        if (!await db.LabelTemplates.AnyAsync(x => x.IsDefault && x.Id != row.Id && !x.IsArchived)) row.IsDefault = true;
        // The audit entry is added before SaveChangesAsync so it commits together with the
        // template change.
        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = isNew ? "Etiket şablonu eklendi" : "Etiket şablonu güncellendi", Detail = $"{name} ({row.WidthMm:0.##}×{row.HeightMm:0.##} mm, {d.Elements.Count} öğe)" });
        await db.SaveChangesAsync();
        return row;
    }

    public async Task<LabelTemplate> DuplicateAsync(Guid id, string newName, Guid? userId)
    {
        var src = await GetAsync(id) ?? throw new PosException("Şablon bulunamadı.");
        // The copy gets a new Id, so SaveAsync takes its insert path and applies the same name and
        // size checks; a duplicate name throws.
        return await SaveAsync(new LabelTemplate { Id = Guid.NewGuid(), Name = newName }, LabelDesign.From(src), userId);
    }

    public async Task RenameAsync(Guid id, string name, Guid? userId)
    {
        var n = CleanName(name);
        await using var db = _dbFactory.CreateDbContext();
        var row = await db.LabelTemplates.FirstOrDefaultAsync(x => x.Id == id) ?? throw new PosException("Şablon bulunamadı.");
        if (await db.LabelTemplates.AnyAsync(x => x.Id != id && !x.IsArchived && x.Name == n)) throw new PosException($"“{n}” adında bir şablon zaten var.");
        // The detail is built before the assignment so that it records the old name.
        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = "Etiket şablonu yeniden adlandırıldı", Detail = row.Name + " → " + n });
        row.Name = n;
        row.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }

    public async Task ArchiveAsync(Guid id, Guid? userId)
    {
        await using var db = _dbFactory.CreateDbContext();
        var row = await db.LabelTemplates.FirstOrDefaultAsync(x => x.Id == id) ?? throw new PosException("Şablon bulunamadı.");
        row.IsArchived = true;
        if (row.IsDefault)
        {
            row.IsDefault = false;
            // Archiving the default hands the flag to the first remaining non-archived template by
            // name; if none is left, there is no default.
            var next = await db.LabelTemplates.Where(x => x.Id != id && !x.IsArchived).OrderBy(x => x.Name).FirstOrDefaultAsync();
            if (next is not null) next.IsDefault = true;
        }
        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = "Etiket şablonu kaldırıldı", Detail = row.Name });
        await db.SaveChangesAsync();
    }

    public async Task SetDefaultAsync(Guid id, Guid? userId)
    {
        await using var db = _dbFactory.CreateDbContext();
        // Only the current defaults and the target row are loaded, and the flag ends up true only
        // on the target. If no row has this id, the loop still clears every current default.
        foreach (var x in await db.LabelTemplates.Where(x => x.IsDefault || x.Id == id).ToListAsync()) x.IsDefault = x.Id == id;
        await db.SaveChangesAsync();
    }

    /// <summary>Yazdırmaya gönderilen ürünler — kampanya indirimli fiyat ve FEFO'ya göre süresi geçmemiş ilk parti.</summary>
    public async Task<List<LabelProductRow>> ProductsForPrintAsync(List<Guid> ids)
    {
        // Duplicate ids are removed, and the results keep the order of each id's first appearance.
        var list = ids.Distinct().ToList();
        await using var db = _dbFactory.CreateDbContext();
        var products = await db.Products.AsNoTracking().Include(p => p.Category).Where(p => list.Contains(p.Id)).ToListAsync();
        var rules = await CampaignService.RulesAsync(db, DateTime.Now);
        var tracked = products.Where(p => p.TrackLots).Select(p => p.Id).ToList();
        // Lots are loaded only for lot-tracked products and only while stock remains; when no
        // product is tracked, the query is skipped.
        var lots = tracked.Count == 0 ? new List<StockLot>() : await db.StockLots.AsNoTracking()
            .Where(l => tracked.Contains(l.ProductId) && l.Remaining > 0).ToListAsync();
        var today = DateTime.Today;
        // Lots that have expired as of today are dropped first, then the first lot in
        // LotRules.Fefo order on expiry and received dates is taken.
        StockLot? Pick(Guid pid) => LotRules.Fefo(lots.Where(l => l.ProductId == pid && !LotRules.IsExpired(l.ExpiryDate, today)), l => l.ExpiryDate, l => l.ReceivedAt).FirstOrDefault();
        // Ids that match no product are silently dropped.
        return list.Select(id => products.FirstOrDefault(p => p.Id == id)).Where(p => p is not null).Select(p =>
        {
            var lot = p!.TrackLots ? Pick(p.Id) : null;
            return new LabelProductRow(p, Discount(p, rules), lot?.LotNo, lot?.ExpiryDate);
        }).ToList();
    }

    /// <summary>Ürüne uyan kampanyalardan en düşük fiyat; fiyatı düşürmeyen kural sayılmaz.</summary>
    internal static decimal? Discount(Product p, List<CampaignRule> rules)
    {
        decimal? best = null;
        // A rule matches by product, or by category only when the rule names no product.
        foreach (var r in rules.Where(r => r.ProductId == p.Id || (r.ProductId is null && r.CategoryId is not null && r.CategoryId == p.CategoryId)))
        {
            // For example, 15% off a 49.90 price gives 42.415, which rounds away from zero to
            // 42.42; an amount of 60 off the same price stops at 0.
            var price = r.Kind switch
            {
                CampaignKind.PercentOff => Math.Round(p.SalePrice * (1 - r.Value / 100m), 2, MidpointRounding.AwayFromZero),
                CampaignKind.AmountOffPerUnit => Math.Max(0m, p.SalePrice - r.Value),
                _ => p.SalePrice
            };
            // Only prices strictly below the sale price count, so the method returns null when no
            // rule lowers the price.
            if (price < p.SalePrice && (best is null || price < best)) best = price;
        }
        return best;
    }

    /// <summary>Yazdırma denemesini denetim kaydına yazar.</summary>
    public async Task LogPrintAsync(Guid? userId, string template, string printer, int products, int labels, bool sent, string message)
    {
        await using var db = _dbFactory.CreateDbContext();
        // Successful and failed attempts are both logged, with the template, printer, counts and
        // message joined into one detail line.
        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = sent ? "Etiket yazdırma gönderildi" : "Etiket yazdırma başarısız", Detail = $"{template} · {printer} · {products} ürün, {labels} etiket · {message}" });
        await db.SaveChangesAsync();
    }
}
