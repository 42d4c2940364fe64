/*
 * Loads the sales from the caller's query, then runs that query twice more as the join source for
 * sale lines and for payments, and attaches each child row to its sale in memory.
 */
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Reporting;

/// <summary>Filtrelenmiş satışları satırları ve ödemeleriyle birlikte yükler.
/// SQLite IN() parametre üst sınırına takılmamak için ayrı sorgularla çeker.</summary>
public static class SaleLoader
{
    public static async Task<List<Sale>> LoadAsync(PosDbContext db, IQueryable<Sale> filtered)
    {
        var sales = await filtered.ToListAsync();
        // With no sales, both join queries are skipped and the empty list is returned.
        if (sales.Count == 0) return sales;
        var lines = await db.SaleLines.AsNoTracking()
            .Join(filtered, l => l.SaleId, s => s.Id, (l, s) => l).ToListAsync();
        var pays = await db.Payments.AsNoTracking()
            .Join(filtered, p => p.SaleId, s => s.Id, (p, s) => p).ToListAsync();
        // Children are matched by sale id; a line or payment whose sale is not in the list is
        // dropped.
        var byId = sales.ToDictionary(s => s.Id);
        foreach (var l in lines)
            if (byId.TryGetValue(l.SaleId, out var s)) s.Lines.Add(l);
        foreach (var p in pays)
            if (byId.TryGetValue(p.SaleId, out var s)) s.Payments.Add(p);
        return sales;
    }
}
