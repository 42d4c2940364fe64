/*
 * Manages per-account special price rules, opening a fresh DbContext from the factory for each
 * call. SetAsync validates the entry, checks the ChangePrice permission, updates or creates the
 * active rule for the account and product, and records an audit entry. RemoveAsync deactivates
 * rules instead of deleting them. ListAsync and PriceAsync read only active rules and turn each
 * into an effective price through CustomerPricing.Resolve. PriceAsync falls back to the product's
 * list price when no rule covers the date.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Cari bazında özel fiyat kurallarını tanımlar, listeler, kaldırır ve bir ürün için geçerli fiyatı çözümler.
/// </summary>
public sealed class CustomerPriceService(IDbContextFactory<PosDbContext> factory) : ICustomerPriceService
{
    public async Task SetAsync(CustomerPriceEntry e, Guid? userId)
    {
        // Exactly one of the two must be set: both null or both filled make the comparison true
        // and throw.
        if ((e.UnitPrice is null) == (e.DiscountPercent is null))
            throw new PosException("Ya sabit birim fiyat ya da yüzde indirim girin (ikisi birden olmaz).");
        // A null UnitPrice does not match the pattern, so discount-only entries pass this check.
        if (e.UnitPrice is < 0) throw new PosException("Fiyat eksi olamaz.");
        if (e.DiscountPercent is < 0 or > 100) throw new PosException("İndirim yüzdesi 0–100 arasında olmalı.");
        // The range check runs only when both bounds are given; an open end is allowed.
        if (e.ValidFrom is { } a && e.ValidTo is { } b && b < a)
            throw new PosException("Bitiş tarihi başlangıçtan önce olamaz.");

        await using var db = factory.CreateDbContext();
        await Authz.RequireAsync(db, userId, Permission.ChangePrice, "Müşteri fiyatı tanımlama");
        if (!await db.Accounts.AnyAsync(x => x.Id == e.AccountId)) throw new PosException("Cari bulunamadı.");
        var p = await db.Products.FindAsync(e.ProductId) ?? throw new PosException("Ürün bulunamadı.");

        // An existing active rule for the pair is overwritten instead of a second one being added.
        var row = await db.CustomerPrices.FirstOrDefaultAsync(x =>
            x.AccountId == e.AccountId && x.ProductId == e.ProductId && x.IsActive);
        if (row is null)
        {
            row = new CustomerPrice { AccountId = e.AccountId, ProductId = e.ProductId };
            db.CustomerPrices.Add(row);
        }
        row.UnitPrice = e.UnitPrice;
        row.DiscountPercent = e.DiscountPercent;
        // Dates are cut to whole days, so the window checks against today's date include both end
        // days.
        row.ValidFrom = e.ValidFrom?.Date;
        row.ValidTo = e.ValidTo?.Date;
        row.Note = e.Note;
        row.IsActive = true;

        // The audit detail shows a fixed price with two decimals, such as 12.50 TL, or a discount
        // such as %7.5 indirim.
        db.AuditLogs.Add(new AuditLog
        {
            UserId = userId, Action = "Müşteri fiyatı",
            Detail = $"{p.Name}: {(e.UnitPrice is { } v ? $"{v:0.00} TL" : $"%{e.DiscountPercent:0.##} indirim")}"
        });
        await db.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<CustomerPriceRow>> ListAsync(Guid accountId)
    {
        await using var db = factory.CreateDbContext();
        var rows = await db.CustomerPrices.AsNoTracking()
            .Where(x => x.AccountId == accountId && x.IsActive).ToListAsync();
        var ids = rows.Select(r => r.ProductId).ToList();
        var prods = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id);
        // Rules whose product no longer exists are left out of the list.
        return rows.Where(r => prods.ContainsKey(r.ProductId))
            .Select(r => { var p = prods[r.ProductId];
                // The shown price ignores the rule's date window, so an expired or future rule
                // still shows its price here.
                return new CustomerPriceRow(p.Id, p.Name, p.SalePrice, r.UnitPrice, r.DiscountPercent,
                    CustomerPricing.Resolve(p.SalePrice, r.UnitPrice, r.DiscountPercent).Price, r.ValidFrom, r.ValidTo); })
            .OrderBy(x => x.ProductName).ToList();
    }

    public async Task<bool> RemoveAsync(Guid accountId, Guid productId, Guid? userId)
    {
        await using var db = factory.CreateDbContext();
        await Authz.RequireAsync(db, userId, Permission.ChangePrice, "Müşteri fiyatı kaldırma");
        var rows = await db.CustomerPrices.Where(x => x.AccountId == accountId && x.ProductId == productId && x.IsActive).ToListAsync();
        // Rules are kept but marked inactive, which hides them from every active-only query.
        foreach (var r in rows) r.IsActive = false;
        // When no active rule exists, nothing is logged or saved, and the method returns false.
        if (rows.Count > 0)
        {
            db.AuditLogs.Add(new AuditLog { UserId = userId, Action = "Müşteri fiyatı kaldırıldı", Detail = $"{productId}" });
            await db.SaveChangesAsync();
        }
        return rows.Count > 0;
    }

    public async Task<ResolvedPrice> PriceAsync(Guid accountId, Guid productId, DateTime? today = null)
    {
        await using var db = factory.CreateDbContext();
        var t = (today ?? DateTime.Today).Date;
        // An unknown product yields the default list price of 0.
        var list = await db.Products.AsNoTracking().Where(p => p.Id == productId)
            .Select(p => p.SalePrice).FirstOrDefaultAsync();
        // The date window is applied in memory. Among matching rules, the latest ValidFrom wins,
        // and a rule with no start date sorts last.
        var rule = (await db.CustomerPrices.AsNoTracking()
                .Where(x => x.AccountId == accountId && x.ProductId == productId && x.IsActive).ToListAsync())
            .Where(x => (x.ValidFrom == null || x.ValidFrom <= t)
                     && (x.ValidTo == null || x.ValidTo >= t))
            .OrderByDescending(x => x.ValidFrom).FirstOrDefault();
        // Without a matching rule, the list price is returned and marked as coming from the list.
        return rule is null ? new ResolvedPrice(list, "liste")
            : CustomerPricing.Resolve(list, rule.UnitPrice, rule.DiscountPercent);
    }
}
