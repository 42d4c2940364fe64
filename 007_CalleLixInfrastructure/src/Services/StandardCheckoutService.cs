/*
 * Completes a point-of-sale checkout by building a sale and then saving it. CompleteAsync first
 * returns any sale already stored under the request's ClientRequestId. Otherwise ComposeAsync
 * checks the cart, permissions, weighing records, label totals, campaigns and payments, and builds
 * an unsaved Sale. PersistAsync then writes that sale under a process-wide semaphore and a single
 * transaction: it picks the shift, re-enforces stock, assigns the next receipt number, and adds
 * stock, cash, account, audit, serial and print records before saving. ComposeAsync and
 * PersistAsync are public and take the caller's context, so a caller can compose in another mode
 * and add its own records through the extra callback.
 */
using CalleLix.Domain;
using CalleLix.Application;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Ödeme alma + stok düşme + kasa hareketi.
/// ClientRequestId ile idempotent. Kalıcı yazım tek transaction'da yapılır.
/// </summary>
public sealed class StandardCheckoutService : IStandardCheckoutService
{
    /// <summary>
    /// A factory rather than one context: each entry point creates its own, and the save-conflict
    /// path creates a fresh one to read past the rolled-back transaction.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _db;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Optional; when null, the sale-blocking and accounts-module checks are skipped and the
    /// warranty module is treated as available.
    /// </summary>
    private readonly ILicenseGate? _license;
    // Fiş numarası (ReceiptSeq) üretimini ve kayıt adımını serileştirir.
    private static readonly SemaphoreSlim CommitGate = new(1, 1);

    public StandardCheckoutService(IDbContextFactory<PosDbContext> db, ISettingsService settings, ILicenseGate? license = null)
    { _db = db; _settings = settings; _license = license; }

    /// <summary>
    /// One context is shared by composition and persistence; this entry point always uses Standard
    /// mode with the gates enforced.
    /// </summary>
    public async Task<CheckoutResult> CompleteAsync(CheckoutRequest r)
    {
        await using var db = _db.CreateDbContext();

        // İdempotentlik kontrolü ÖNCE — "daha önce kaydedilmiş mi?" sorusu, sonradan değişen ayarlara (stoksuz satış gibi) göre yanıtlanmamalı.
        var existing = await db.Sales.AsNoTracking().FirstOrDefaultAsync(s => s.ClientRequestId == r.ClientRequestId);
        // The result is rebuilt from the stored row, so a retried request gets the same Id,
        // receipt number, total and change without any validation running again.
        if (existing is not null)
            return new CheckoutResult(existing.Id, existing.ReceiptSeq, existing.Total, existing.ChangeGiven, AlreadyProcessed: true);

        var c = await ComposeAsync(db, r, CheckoutMode.Standard, skipGates: false);
        return await PersistAsync(db, c, r, null);
    }

    /// <summary>Doğrulama + hesap + hazırlık — KALICI YAZI YOK.</summary>
    public async Task<ComposedSale> ComposeAsync(PosDbContext db, CheckoutRequest r, CheckoutMode mode, bool skipGates)
    {
        // Lisans satışa izin vermiyorsa satış tamamlanamaz (skipGates ise bu kontrol atlanır).
        if (!skipGates && _license is not null && !_license.CanCompleteSale(r.CartStartedUtc))
            throw new PosException(_license.SaleBlockedReason);

        if (r.Lines.Count == 0) throw new PosException("Sepet boş.");
        // One bad line rejects the whole cart: zero or negative quantity, negative unit price or
        // negative line discount.
        if (r.Lines.Any(l => l.Quantity <= 0 || l.UnitPrice < 0 || l.Discount < 0)) throw new PosException("Sepette geçersiz satır var.");
        if (r.CartDiscount < 0) throw new PosException("Sepet indirimi negatif olamaz.");
        // Standard mode forbids device-verified card payments, IntegratedFiscal allows only cash
        // and integrated card, and other modes pass both checks.
        if (mode == CheckoutMode.Standard && r.Payments.Any(p => p.Method == PaymentMethod.CardIntegrated))
            throw new PosException("Entegre kart ödemesi standart modda kullanılamaz.");
        if (mode == CheckoutMode.IntegratedFiscal && r.Payments.Any(p => p.Method is not (PaymentMethod.Cash or PaymentMethod.CardIntegrated)))
            throw new PosException("Yazarkasa entegrasyonu açıkken ödeme nakit veya cihazdan kart olmalıdır.");

        // creditSum is the rounded part of the payments charged to the customer's account. It
        // drives the licence, account-selection, permission and account-rule checks below.
        var creditSum = Money.Round(r.Payments.Where(p => p.Method == PaymentMethod.Account).Sum(p => p.Amount));
        if (creditSum > 0 && _license is not null && !_license.HasModule("accounts"))
            throw new PosException("Lisansınız Cari Hesap modülünü içermiyor; veresiye satış yapılamaz.");
        if (creditSum > 0 && r.AccountId is null) throw new PosException("Veresiye satış için önce cari (müşteri) seçin.");

        var cfg = await _settings.GetAsync();
        var user = await db.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == r.UserId);
        // hasDiscount reflects only manual line and cart discounts; campaign discounts computed
        // later neither require the Discount permission nor trigger the discount audit entry.
        bool hasCartDiscount = r.CartDiscount > 0;
        bool hasDiscount = hasCartDiscount || r.Lines.Any(l => l.Discount > 0);

        // İstemci güven sınırı değil: yetki ve cari kuralı sunucuda da doğrulanır (hile koruması).
        var perms = user is null ? null : Permissions.Effective(user.Role, user.PermissionsCsv);
        // With skipGates a missing or inactive user is allowed, but perms stays null, which still
        // blocks credit sales and manual discounts below.
        if (!skipGates)
        {
            if (user is null || !user.IsActive) throw new PosException("Kullanıcı bulunamadı veya pasif. Yeniden giriş yapın.");
            if (!perms!.Contains(Permission.Sell)) throw new PosException("Satış yapma yetkiniz yok.");
        }
        if (creditSum > 0 && (perms is null || !perms.Contains(Permission.AccountSale)))
            throw new PosException("Cariye (veresiye) satış yetkiniz yok.");

        // Account rules run whenever an account is chosen, even when nothing is charged to it
        // (creditSum 0).
        if (r.AccountId is { } crAccountId)
            await AccountRules.RequireForSaleAsync(db, crAccountId, creditSum);
        if (hasDiscount && (perms is null || !perms.Contains(Permission.Discount)))
            throw new PosException("İndirim yapma yetkiniz yok. Yetkili kullanıcı onayı gerekli.");

        // İstemci güven sınırı değil: sunucu müşteri fiyatını kendi doğrular (hile koruması).
        var customerPriced = r.AccountId is { } pAccId
            ? await CustomerPriceRules.LoadAsync(db, pAccId, r.Lines.Select(l => l.ProductId), DateTime.Today)
            : new Dictionary<Guid, ResolvedPrice>();
        // Allows half a cent below the customer price. For example, with a customer price of
        // 10.00, a unit price of 9.996 passes, while 9.99 needs the Discount permission.
        foreach (var l in r.Lines)
            if (customerPriced.TryGetValue(l.ProductId, out var pr) && l.UnitPrice + 0.005m < pr.Price && !(perms is not null && perms.Contains(Permission.Discount)))
                throw new PosException($"“{l.Name}” için müşteriye tanımlı fiyat {pr.Price:N2} ₺; bunun altında satış için indirim yetkisi gerekir.");

        // Tartım kaydı olan kalemlerde kayıt kendi içinde tutarlı olmalı — sahte etiketle tutar/miktar taşıma denemesi geçemesin.
        foreach (var l in r.Lines.Where(l => l.Weighing is not null))
        {
            // Once a weighing record exists it must come from a device, and its weight must lie in
            // (0, 1000] kg.
            var w = l.Weighing!;
            if (w.Source == WeighSource.Manual || w.Kg <= 0 || w.Kg > 1000m)
                throw new PosException($"“{l.Name}” tartım kaydı geçersiz (ağırlık sıfır, eksi veya olağan dışı).");
            // Quantity must equal the kilograms or the rounded grams. For example, 1.235 kg
            // accepts a quantity of 1.235 or 1235. Other sources skip this match.
            if (w.Source is WeighSource.ScaleLabel or WeighSource.LiveScale
                && l.Quantity != w.Kg && l.Quantity != Math.Round(w.Kg * 1000m))   // miktar = kg veya gram
                throw new PosException($"“{l.Name}” satır miktarı tartılan ağırlıkla uyuşmuyor.");
        }

        // Etiket tutarı ile miktar×fiyat arasında en fazla kuruş düzeyinde tolerans.
        var gross = r.Lines.Select(l =>
        {
            // lt is the rounded quantity × price, and it is used when the line has no label total.
            var lt = Money.Round(l.Quantity * l.UnitPrice);
            if (l.LabelTotal is not decimal lab) return lt;
            // The allowed gap is Money.Round(unit price × 0.0005) plus one cent. For example, at a
            // unit price of 20 that is about 0.01 + 0.01, so the label may differ from lt by about
            // 0.02.
            if (lab <= 0 || Math.Abs(lab - lt) > Money.Round(l.UnitPrice * 0.0005m) + 0.01m)
                throw new PosException($"“{l.Name}” etiket tutarı ürün fiyatıyla uyuşmuyor.");
            return Money.Round(lab);   // etiket kuruşu korunur
        }).ToArray();
        // camp is index-aligned with r.Lines and gross; a null entry means no campaign applies to
        // that line.
        var camp = await CampaignsForAsync(db, r, gross, customerPriced.Keys);
        // The manual discount may not exceed what remains after the campaign discount, so no
        // lineAfterCampaign value goes negative.
        for (int ci = 0; ci < gross.Length; ci++)
            if (r.Lines[ci].Discount > gross[ci] - (camp[ci]?.Discount ?? 0m))
                throw new PosException($"“{r.Lines[ci].Name}” için indirim satır tutarını aşamaz{(camp[ci] is null ? "." : " (kampanya indirimi sonrası kalan tutar).")}");
        var lineAfterCampaign = gross.Select((g, i) => g - (camp[i]?.Discount ?? 0m) - r.Lines[i].Discount).ToArray();
        // shares is indexed like the lines, and each line total is its post-campaign amount minus
        // its share of the rounded cart discount.
        var shares = DiscountMath.Allocate(lineAfterCampaign, Money.Round(r.CartDiscount));
        var lineTotals = lineAfterCampaign.Select((a, i) => Money.Round(a - shares[i])).ToArray();
        decimal total = Money.Round(lineTotals.Sum());
        // Catches cart-discount shares that push the summed line totals below zero.
        if (total < 0) throw new PosException("İndirimler toplamı negatif yapamaz.");
        // Line totals are VAT-inclusive, so VAT is extracted per line with each line's own rate
        // and summed.
        decimal vatSum = lineTotals.Select((t, i) => Money.VatIncluded(t, r.Lines[i].VatRate)).Sum();

        // A zero-total sale may have no payments at all; once the total is positive, every payment
        // must be positive.
        if (total > 0 && (r.Payments.Count == 0 || r.Payments.Any(p => p.Amount <= 0))) throw new PosException("Ödeme gerekli.");
        // Payment amounts must match the total exactly after rounding; extra cash belongs in
        // Tendered, not in Amount.
        if (Money.Round(r.Payments.Sum(p => p.Amount)) != total) throw new PosException("Ödemeler toplamı satış tutarına eşit olmalı.");

        decimal change = 0; var payments = new List<Payment>();
        foreach (var cp in r.Payments)
        {
            // For cash, Tendered 0 means exact cash. Non-cash payments tender exactly their
            // amount, so change only comes from cash. For example, an amount of 47.50 with 50
            // tendered gives 2.50 change.
            var tendered = cp.Method == PaymentMethod.Cash ? (cp.Tendered == 0 ? cp.Amount : cp.Tendered) : cp.Amount;
            if (tendered < cp.Amount) throw new PosException("Yetersiz ödeme.");
            change += tendered - cp.Amount;
            payments.Add(new Payment
            {
                Method = cp.Method,
                Amount = cp.Amount,
                Tendered = tendered,
                VerifiedByDevice = mode == CheckoutMode.IntegratedFiscal && cp.Method == PaymentMethod.CardIntegrated,
                Reference = cp.Reference
            });
        }

        // Subtotal is the gross sum, and DiscountTotal is gross minus total, so it covers manual,
        // campaign and cart discounts together.
        var sale = new Sale
        {
            ClientRequestId = r.ClientRequestId,
            UserId = r.UserId,
            AccountId = r.AccountId,
            CartCreatedByUserId = (r.CartCreatedByUserId is { } crBy && crBy != r.UserId) ? crBy : null,   // satışı tamamlayan başkasıysa (bekleyen sepeti devralan vardiya) denetim için ilk sahibi iz olarak saklanır
            HeldCartId = r.HeldCartId,
            Subtotal = gross.Sum(),
            DiscountTotal = gross.Sum() - total,   // satır indirimleri + kampanya + sepet indirimi
            VatTotal = vatSum,
            Total = total,
            ChangeGiven = change,
            CartDiscount = Money.Round(r.CartDiscount),
            DiscountReason = r.CartDiscountReason?.Trim(),
            Mode = mode,
            Payments = payments,
            Lines = r.Lines.Select((l, i) => new SaleLine
            {
                ProductId = l.ProductId,
                ProductName = l.Name,          // satır içi snapshot: ürün adı sonradan değişse/silinse fiş bozulmaz.
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                VatRate = l.VatRate,
                LineDiscount = l.Discount + (camp[i]?.Discount ?? 0m),
                Discount = l.Discount + (camp[i]?.Discount ?? 0m) + shares[i],      // manuel + kampanya + sepet paylaşımı
                Total = lineTotals[i],                      // KDV dahil
                CampaignId = camp[i]?.CampaignId,
                CampaignDiscount = camp[i]?.Discount ?? 0m,
                DiscountReason = camp[i] is { } ch ? $"Kampanya: {ch.Label}{(string.IsNullOrWhiteSpace(l.DiscountReason) ? "" : " · " + l.DiscountReason.Trim())}" : l.DiscountReason?.Trim(),
                WeighSource = l.Weighing?.Source ?? WeighSource.Manual,
                WeighedKg = l.Weighing?.Kg,
                WeighedAt = l.Weighing?.AtUtc,
                WeighRef = l.Weighing?.Ref is { Length: > 0 } ref80 ? ref80[..Math.Min(ref80.Length, 80)] : null
            }).ToList()
        };

        // Bekleyen sepet daha önce satışa dönüştürülmüşse ikinci kez tamamlanamaz.
        if (r.HeldCartId is { } held)
        {
            // This only sees committed sales. A concurrent conversion of the same held cart
            // surfaces later as a save conflict, handled after SaveChangesAsync.
            var already = await db.Sales.AsNoTracking().AnyAsync(s => s.HeldCartId == held);
            if (already) throw new PosException("Bu bekleyen sepet zaten satışa dönüştürülmüş; ikinci kez tamamlanamaz.");
        }

        // The tracked serial items are carried in ComposedSale so persistence can attach them to
        // the sale.
        var tracked = await SerialRules.ValidateAsync(db, r);

        // Stok kuralları sunucu tarafında da uygulanır.
        if (!skipGates) await StockRules.EnforceAsync(db, sale.Lines, cfg, perms, r, consume: false, tracking: false);

        // Nothing has been added to the context yet; the stock check above ran with consume:
        // false, so it only validated.
        return new ComposedSale(sale, user, cfg, hasDiscount) { Tracked = tracked };
    }

    /// <summary>
    /// Returns one slot per cart line; a null slot means no campaign applies.
    /// </summary>
    private static async Task<CampaignHit?[]> CampaignsForAsync(PosDbContext db, CheckoutRequest r, decimal[] gross, IEnumerable<Guid> customerPriced)
    {
        // Campaign rules use local DateTime.Now, while customer prices above use DateTime.Today.
        var rules = await CampaignService.RulesAsync(db, DateTime.Now);
        var hit = new CampaignHit?[r.Lines.Count];
        if (rules.Count == 0) return hit;
        // Lines with a customer-specific price, or whose product is not found, get no campaign.
        var priced = customerPriced.ToHashSet();          // müşteriye özel fiyatlı ürünler kampanyaya girmez
        var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).Select(p => new { p.Id, p.CategoryId, p.Unit }).ToDictionaryAsync(p => p.Id);
        for (int i = 0; i < hit.Length; i++)
        {
            var l = r.Lines[i];
            // The last CampaignLine argument is true for products whose unit is not Piece.
            if (products.TryGetValue(l.ProductId, out var p) && !priced.Contains(l.ProductId))
                hit[i] = CampaignEngine.Best(new CampaignLine(l.ProductId, p.CategoryId, l.Quantity, l.UnitPrice, gross[i], p.Unit != UnitType.Piece), rules, DateTime.Now);
        }
        return hit;
    }

    /// <summary>
    /// Opens its own context and delegates approval entirely to StockRules.ApproveAsync.
    /// </summary>
    public async Task<Guid> ApproveStockAsync(Guid clientRequestId, Guid approverId, string secret)
    {
        await using var db = _db.CreateDbContext();
        return await StockRules.ApproveAsync(db, clientRequestId, approverId, secret);
    }

    /// <summary>Kalıcı yazım — TEK transaction, çağıranın db'siyle; kayıtlar sırayla yapılır.</summary>
    public async Task<CheckoutResult> PersistAsync(PosDbContext db, ComposedSale c, CheckoutRequest r, Action<Sale>? extra)
    {
        // The semaphore is static, so it serializes persistence across all instances in this
        // process; the max+1 receipt number depends on that.
        await CommitGate.WaitAsync();
        try { return await PersistCoreAsync(db, c, r, extra); }
        finally { CommitGate.Release(); }
    }

    private async Task<CheckoutResult> PersistCoreAsync(PosDbContext db, ComposedSale c, CheckoutRequest r, Action<Sale>? extra)
    {
        var sale = c.Sale;
        var cfg = c.Settings;
        // The transaction runs on the caller's context and is disposed in finally, so an exception
        // before CommitAsync leaves nothing committed.
        var tx = await db.Database.BeginTransactionAsync();
        try
        {
            Guid shiftId;
            // An open shift is required only in Standard mode with RequireOpenShift set; otherwise
            // a shift is found or opened.
            if (cfg.RequireOpenShift && sale.Mode == CheckoutMode.Standard)
            {
                var open = await ShiftHelper.FindOpenAsync(db, r.UserId);
                if (open is null) throw new PosException("Kasa açık değil. Satıştan önce Kasa ekranından kasayı açın.");
                shiftId = open.Value;
            }
            else
            {
                // Açık kasa zorunlu değilse ya da satış standart modda değilse kasa gerekiyorsa açılır.
                shiftId = await ShiftHelper.GetOrOpenAsync(db, r.UserId);
            }

            if (sale.Mode == CheckoutMode.Standard)
            {
                // Lot sellability and stock rules are checked again inside the gate with consume:
                // true, so they use current stock rather than the values seen at composition time.
                await LotStock.EnsureSellableAsync(db, sale.Lines, DateTime.Today);
                await StockRules.EnforceAsync(db, sale.Lines, cfg, c.User is null ? null : Permissions.Effective(c.User.Role, c.User.PermissionsCsv), r, consume: true, tracking: true);
            }

            // The next receipt number is the current maximum plus one; an empty Sales table gives
            // 1.
            var seq = (await db.Sales.MaxAsync(s => (long?)s.ReceiptSeq) ?? 0) + 1;
            sale.ReceiptSeq = seq;
            sale.ShiftId = shiftId;
            db.Sales.Add(sale);

            // Paketli (bileşik) ürünlerde stok düşümü içerik kalemlerine uygulanır.
            foreach (var g in sale.Lines.GroupBy(l => l.ProductId))
            {
                // Lines are grouped by product so each product gets one movement. For example,
                // lines of 2 and 3 units produce a single movement of −5.
                var p = await db.Products.FindAsync(g.Key) ?? throw new PosException("Sepetteki ürün bulunamadı.");
                var qty = g.Sum(l => l.Quantity);
                // Alış maliyeti satırın üzerine yazılır — maliyet sonradan değişse de kâr/zarar raporları geçmişi korur.
                foreach (var line in g)
                    line.UnitCost = p.PurchasePrice > 0m ? p.PurchasePrice : null;
                if (p.IsBundle)
                {
                    // A bundle's stock change goes to its components with direction −1; the
                    // bundle's own Stock is not changed.
                    await BundleStock.ApplyAsync(db, p, qty, -1, StockMovementType.Sale, sale.Id, r.UserId, $"Satış #{seq:D6}", DateTime.Today);
                    continue;
                }
                // Products without stock tracking still get their cost recorded, but no movement.
                if (p.NoStockTracking) continue;
                p.Stock -= qty;
                db.StockMovements.Add(new StockMovement { ProductId = p.Id, Quantity = -qty, Type = StockMovementType.Sale, SaleId = sale.Id, UserId = r.UserId, Reason = $"Satış #{seq:D6}" });
                if (p.TrackLots) await LotStock.ConsumeAsync(db, p, qty, sale.Id, DateTime.Today);
            }

            // --- Kasa hareketi: nakit ödeme tutarı kadar.
            decimal cashIn = sale.Payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);
            // The drawer records the cash payment Amount, not the tendered cash, so change given
            // back is not booked as income.
            if (cashIn > 0)
                db.CashMovements.Add(new CashMovement
                {
                    ShiftId = shiftId, SaleId = sale.Id, Type = CashMovementType.SaleCash, Amount = cashIn, UserId = r.UserId, Description = $"Satış #{seq:D6}"
                });

            // --- Cari hesap: veresiye payı cari bakiyesine borç olarak işlenir.
            string? accountName = null;
            if (sale.AccountId is { } accId)
            {
                var debt = sale.Payments.Where(p => p.Method == PaymentMethod.Account).Sum(p => p.Amount);
                // The account is checked again inside the transaction; its name goes on the
                // receipt even when nothing is charged to it.
                var acc = await AccountRules.RequireForSaleAsync(db, accId, debt);
                accountName = acc.Name;
                if (debt > 0)
                {
                    db.AccountTransactions.Add(new AccountTransaction
                    {
                        AccountId = accId, Type = AccountTxType.Sale, Debit = debt, SaleId = sale.Id, ShiftId = shiftId, UserId = r.UserId,
                        Description = $"Satış #{seq:D6}"
                    });
                    db.AuditLogs.Add(new AuditLog { UserId = r.UserId, Action = "Veresiye satış", Detail = $"#{seq:D6}: {acc.Code} {acc.Name}, {debt:N2} TL" });
                }
            }

            // --- Denetim: indirim uygulaması
            if (c.HasDiscount)
                db.AuditLogs.Add(new AuditLog { UserId = r.UserId, Action = "İndirim", Detail = $"#{seq:D6}: {sale.DiscountTotal:N2} TL" + (string.IsNullOrWhiteSpace(sale.DiscountReason) ? "" : $" ({sale.DiscountReason})") });

            // --- Seri numaraları + garanti.
            if (c.Tracked.Count > 0)
                await SerialRules.AttachToSaleAsync(db, sale, r, c.Tracked, _license is null || _license.HasModule("warranty"));

            // --- Yazdırma işi: otomatik yazdırma açıksa ve standart moddaysa fiş kuyruğa girer (transaction içinde).
            if (cfg.AutoPrint && sale.Mode == CheckoutMode.Standard)
                db.PrintJobs.Add(new PrintJob { SaleId = sale.Id, Kind = PrintJobKind.InfoReceipt, Content = ReceiptFormatter.Format(sale, c.User?.DisplayName ?? "", cfg, reprint: false, accountName: accountName) });

            // The extra callback runs after every record is added but before saving, so its
            // changes commit or roll back together with the sale.
            extra?.Invoke(sale); // çağıranın ek kayıtları aynı transaction'da
            try { await db.SaveChangesAsync(); }
            catch (DbUpdateException)
            {
                // Benzersiz indeks devreye girdi: aynı istek az önce başka bir işlemle kaydedilmiş olabilir — transaction geri alınır,
                // kayıt varsa tekrar olarak döndürülür.
                await tx.RollbackAsync();
                // A fresh context is used because the original still tracks the entities whose
                // save failed.
                await using var fresh = _db.CreateDbContext();
                var existing = await fresh.Sales.AsNoTracking().FirstOrDefaultAsync(s => s.ClientRequestId == r.ClientRequestId);
                if (existing is not null)
                    return new CheckoutResult(existing.Id, existing.ReceiptSeq, existing.Total, existing.ChangeGiven, AlreadyProcessed: true);
                // No stored sale has this request id, so a save failure on a held-cart sale is
                // reported as that cart being converted concurrently.
                if (sale.HeldCartId is { } raceHeld)
                    throw new PosException("Bu bekleyen sepet az önce başka bir işlemle satışa dönüştürüldü; ikinci kez tamamlanamaz.");
                // Any other save failure propagates unchanged after the rollback.
                throw;
            }
            await tx.CommitAsync();

            // AlreadyProcessed is false only on this path, where this call committed the sale
            // itself.
            return new CheckoutResult(sale.Id, seq, sale.Total, sale.ChangeGiven, false);
        }
        finally { await tx.DisposeAsync(); }
    }
}
