/*
 * Stores and serves sales campaigns. It reads the rules valid on a given day, lists campaigns with
 * their scope, state and sales usage, and creates, edits or switches them on and off. Each public
 * method opens its own short-lived context from the factory and disposes it, so calls share no
 * tracked state. Writes first check the ChangePrice permission, then add an audit entry that is
 * saved in the same SaveChangesAsync as the campaign change.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

public sealed class CampaignService(IDbContextFactory<PosDbContext> f) : ICampaignService {
    /// <summary>
    /// Works on a context owned by the caller and compares date-only values, so time of day never
    /// affects the result.
    /// </summary>
    internal static async Task<List<CampaignRule>> RulesAsync(PosDbContext db, DateTime todayLocal) {
        var d = todayLocal.Date;
        // The range is inclusive at both ends: a campaign ending on the given day is still
        // returned. This relies on SaveAsync storing both dates truncated to midnight.
        var rows = await db.Campaigns.AsNoTracking().Where(c => c.IsActive && c.EndsOn >= d && c.StartsOn <= d).ToListAsync();
        return rows.Select(c => new CampaignRule(c.Id, c.Name, c.Kind, c.ProductId, c.CategoryId, c.Value,
            c.BuyQty, c.PayQty, c.StartsOn, c.EndsOn)).ToList();
    }

    public async Task<List<CampaignRule>> ActiveRulesAsync() {
        await using var db = f.CreateDbContext();
        return await RulesAsync(db, DateTime.Now);
    }

    public async Task<List<CampaignRow>> ListAsync(bool includeInactive) {
        await using var db = f.CreateDbContext();
        var list = await db.Campaigns.AsNoTracking()
            .Where(c => includeInactive || c.IsActive)
            .ToListAsync();
        // Product names are loaded only for the listed campaigns, while all category names are
        // loaded.
        var products = await db.Products.AsNoTracking().Where(p => list.Select(c => c.ProductId).Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);
        var cats = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name);
        var ids = list.Select(c => (Guid?)c.Id).ToList();
        // Sale lines are grouped in memory into a use count and a discount total for each
        // campaign. Only lines pointing at a listed campaign are read, so every key is non-null.
        var usage = (await db.SaleLines.AsNoTracking().Where(l => ids.Contains(l.CampaignId))
                .Select(l => new { l.CampaignId, l.CampaignDiscount }).ToListAsync())
            .GroupBy(x => x.CampaignId).ToDictionary(g => g.Key!.Value, g => (Uses: g.Count(), Sum: g.Sum(x => x.CampaignDiscount)));
        var today = DateTime.Now.Date;
        // Rows are sorted with current campaigns first, then ones not yet started, then inactive
        // or expired ones, each group by end date.
        return list.Select(c => {
            // A product or category that cannot be found shows as "?".
            var scope = c.ProductId is { } pid ? "Ürün: " + products.GetValueOrDefault(pid, "?")
                      : "Kategori: " + cats.GetValueOrDefault(c.CategoryId ?? Guid.Empty, "?");
            // Inactive status wins over the dates. For example, an active campaign starting on the
            // 12th, viewed on the 10th, is "Başlamadı".
            var state = !c.IsActive ? "Pasif" : today < c.StartsOn.Date ? "Başlamadı" : today > c.EndsOn.Date ? "Süresi doldu" : "Geçerli";
            // A campaign that was never used gets the default tuple, giving 0 uses and a 0 total.
            var use = usage.GetValueOrDefault(c.Id);
            return new CampaignRow(c.Id, c.Name, c.Kind, scope, c.ProductId, c.CategoryId, c.Value, c.BuyQty, c.PayQty,
                c.StartsOn, c.EndsOn, c.IsActive, state, use.Uses, use.Sum);
        }).OrderBy(r => r.State == "Geçerli" ? 0 : r.State == "Başlamadı" ? 1 : 2).ThenBy(r => r.EndsOn).ToList();
    }

    public async Task<Guid> SaveAsync(Guid? id, CampaignInput input, SessionUser by) {
        if (!by.Can(Permission.ChangePrice))
            throw new PosException("Kampanya tanımlama yetkiniz yok (fiyat değiştirme yetkisi gerekir).");
        var problem = CampaignEngine.Validate(input);
        if (problem is not null) throw new PosException(problem);

        await using var db = f.CreateDbContext();
        // Referenced product and category must exist before any change is made.
        if (input.ProductId is { } pid && !await db.Products.AnyAsync(p => p.Id == pid)) throw new PosException("Ürün bulunamadı.");
        if (input.CategoryId is { } cid && !await db.Categories.AnyAsync(c => c.Id == cid)) throw new PosException("Kategori bulunamadı.");

        Campaign c;
        if (id is { } existing) {
            // An edit keeps the original creator; only new campaigns record the current user.
            c = await db.Campaigns.FirstOrDefaultAsync(x => x.Id == existing) ?? throw new PosException("Kampanya bulunamadı.");
        } else {
            c = new Campaign { CreatedByUserId = by.Id };
            db.Campaigns.Add(c);
        }
        c.Name = input.Name.Trim();
        c.Kind = input.Kind;
        c.ProductId = input.ProductId;
        c.CategoryId = input.CategoryId;
        // The fields for the other kind are zeroed, so switching the kind during an edit leaves no
        // stale values.
        c.Value = input.Kind == CampaignKind.BuyXPayY ? 0 : Money.Round(input.Value);
        c.BuyQty = input.Kind == CampaignKind.BuyXPayY ? input.BuyQty : 0;
        c.PayQty = input.Kind == CampaignKind.BuyXPayY ? input.PayQty : 0;
        c.StartsOn = input.StartsOn.Date;
        c.EndsOn = input.EndsOn.Date;
        c.IsActive = input.IsActive;

        // The rule is built only to produce the audit label.
        var rule = new CampaignRule(c.Id, c.Name, c.Kind, c.ProductId, c.CategoryId, c.Value, c.BuyQty, c.PayQty, c.StartsOn, c.EndsOn);
        db.AuditLogs.Add(new AuditLog {
            UserId = by.Id,
            Action = id is null ? "Kampanya oluşturuldu" : "Kampanya değiştirildi",
            Detail = $"{CampaignEngine.Label(rule)} · {c.StartsOn:dd.MM.yyyy}–{c.EndsOn:dd.MM.yyyy}" + (c.IsActive ? "" : " · pasif")
        });
        await db.SaveChangesAsync();
        return c.Id;
    }

    public async Task SetActiveAsync(Guid id, bool active, SessionUser by) {
        if (!by.Can(Permission.ChangePrice))
            throw new PosException("Kampanya yönetme yetkiniz yok.");
        await using var db = f.CreateDbContext();
        var c = await db.Campaigns.FirstOrDefaultAsync(x => x.Id == id) ?? throw new PosException("Kampanya bulunamadı.");
        // No validation or date check here, and the audit entry is written even if the flag
        // already had this value.
        c.IsActive = active;
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = active ? "Kampanya etkinleştirildi" : "Kampanya durduruldu", Detail = c.Name });
        await db.SaveChangesAsync();
    }
}
