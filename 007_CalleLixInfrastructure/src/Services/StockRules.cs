/*
 * Guards sales against insufficient stock under a configurable policy, with a short-lived,
 * single-use approval from a staff member who can sell without stock. ApproveAsync checks the
 * approver's PIN or password and issues a token bound to one client request. EnforceAsync later
 * accepts that token alongside the cashier's own permissions. Issued approvals live only in a
 * process-wide in-memory dictionary, so a token works only within the same process and is lost on
 * restart.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;

namespace CalleLix.Infrastructure.Services;

public static class StockRules
{
    /// Onaylı (yetkili PIN) stokta olmayan satışlar — talep başına 2 dk tek-kullanımlık.
    private static readonly ConcurrentDictionary<Guid, Approval> Approvals = new();
    public static readonly TimeSpan ApprovalLifetime = TimeSpan.FromMinutes(2);
    private sealed record Approval(Guid ApproverId, string ApproverName, Guid RequestId, DateTime ExpiresUtc);

    /// “Stok yetersiz — yetkili onayı gerekli” akışı: PIN doğrulanır, stoksuz satışa tek-kullanımlık izin verir.
    public static async Task<Guid> ApproveAsync(PosDbContext db, Guid requestId, Guid approverId, string secret)
    {
        var a = await db.Users.FirstOrDefaultAsync(x => x.Id == approverId && x.IsActive) ?? throw new PosException("Onaylayan personel bulunamadı.");
        // Remaining lock time is rounded up to whole minutes with a minimum of 1, so 90 seconds
        // left reads as 2 minutes.
        if (a.LockedUntil is { } lu && lu > DateTime.UtcNow) throw new PosException($"Çok fazla hatalı deneme. {Math.Max(1, (int)Math.Ceiling((lu - DateTime.UtcNow).TotalMinutes))} dakika sonra tekrar deneyin.");
        var s = (secret ?? "").Trim();
        // Either the PIN or the account password is accepted; a blank or whitespace-only secret
        // fails without calling the hasher.
        var ok = s.Length > 0 && ((a.PinHash is not null && PasswordHasher.Verify(s, a.PinHash)) || PasswordHasher.Verify(s, a.PasswordHash));
        if (!ok)
        {
            a.FailedAttempts++;
            // The fifth consecutive failure locks the account for 5 minutes and resets the
            // counter, so the next lock needs five more failures.
            if (a.FailedAttempts >= 5)
            {
                a.LockedUntil = DateTime.UtcNow.AddMinutes(5);
                a.FailedAttempts = 0;
                db.AuditLogs.Add(new AuditLog { UserId = a.Id, Action = "Giriş kilitlendi", Detail = "5 hatalı stok onayı denemesi" });
            }
            // The failure count is saved before throwing, otherwise it would be lost with the
            // exception.
            await db.SaveChangesAsync();
            throw new PosException("PIN veya şifre hatalı.");
        }
        if (!Permissions.Effective(a.Role, a.PermissionsCsv).Contains(Permission.SellWithoutStock)) throw new PosException(a.DisplayName + " stok yetersizken satışı onaylama yetkisine sahip değil.");
        a.FailedAttempts = 0;
        await db.SaveChangesAsync();
        // Expired approvals are pruned only here, each time a new one is issued.
        foreach (var k in Approvals.Where(a => a.Value.ExpiresUtc < DateTime.UtcNow).Select(a => a.Key).ToList()) Approvals.TryRemove(k, out _);
        var token = Guid.NewGuid();
        Approvals[token] = new Approval(a.Id, a.DisplayName, requestId, DateTime.UtcNow + ApprovalLifetime);
        return token;
    }

    /// Stok kuralını uygular. consume=true: onaylı alışveriş yazılırken tek-kullanımlık onayı tüketir ve not düşer.
    public static async Task EnforceAsync(PosDbContext db, IEnumerable<SaleLine> lines, PosSettings cfg, IReadOnlySet<Permission>? perms, CheckoutRequest r, bool consume, bool tracking)
    {
        var policy = StockPolicies.Normalize(cfg.StockPolicy);
        if (policy == "allow") return;
        // Lines for the same product are merged: two lines of 1.5 and 2 become one need of 3.5,
        // labelled with the first line's name.
        var need = lines.GroupBy(l => l.ProductId).Select(g => (Id: g.Key, Qty: g.Sum(l => l.Quantity), First: g.First().ProductName)).ToList();
        var ids = need.Select(n => n.Id).ToList();
        var q = db.Products.Where(p => ids.Contains(p.Id));
        var prods = await (tracking ? q : q.AsNoTracking()).ToDictionaryAsync(p => p.Id);
        // Bundles are expanded into their components; components not already loaded are fetched so
        // their stock can be checked.
        if (prods.Values.Any(p => p.IsBundle))
        {
            var expanded = await BundleStock.ExpandNeedsAsync(db, need, prods);
            var cids = expanded.Keys.Where(k => !prods.ContainsKey(k)).ToList();
            if (cids.Count > 0)
                foreach (var c in await (tracking ? db.Products.Where(p => cids.Contains(p.Id)) : db.Products.AsNoTracking().Where(p => cids.Contains(p.Id))).ToListAsync())
                    prods[c.Id] = c;
            need = expanded.Select(kv => (kv.Key, kv.Value.Item1, kv.Value.Item2)).ToList();
        }
        // Unknown products, serial-tracked, untracked and bundle products are skipped. Amounts use
        // Turkish formatting, so 2.5 shows as "2,5".
        var short_ = need.Where(n => prods.TryGetValue(n.Id, out var p) && !p.TrackSerial && !p.NoStockTracking && !p.IsBundle && p.Stock < n.Qty)
                         .Select(n => $"“{n.First}” (stok {prods[n.Id].Stock.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"))}, istenen {n.Qty.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"))})").ToList();
        if (short_.Count == 0) return;
        var which = string.Join(", ", short_);
        if (policy == "block")
            throw new PosException("Stok yetersiz, satış engellendi: " + which + ". Stok girişi yapın veya yetkili Ayarlar > Satış bölümünden stok kuralını değiştirsin.");
        // A cashier holding the permission passes directly; the audit note is written only when
        // the sale is actually being recorded.
        if (perms?.Contains(Permission.SellWithoutStock) == true)
        {
            if (consume) db.AuditLogs.Add(new AuditLog { UserId = r.UserId, Action = "Stok yetersiz satış", Detail = "Satışı yapan yetkili: " + which });
            return;
        }
        // The token must match this request's client id and be unexpired. It is removed only when
        // consume is true, so a preliminary check leaves it usable for the real sale.
        if (r.StockApproval is { } token && Approvals.TryGetValue(token, out var ap) && ap.RequestId == r.ClientRequestId && ap.ExpiresUtc > DateTime.UtcNow)
        {
            if (consume)
            {
                Approvals.TryRemove(token, out _);
                db.AuditLogs.Add(new AuditLog { UserId = ap.ApproverId, Action = "Stok yetersiz satış onayı", Detail = "Onaylayan " + ap.ApproverName + ": " + which });
            }
            return;
        }
        throw new PosException($"Stok yetersiz — {"yetkili onayı gerekli"}: {which}.");
    }
}
