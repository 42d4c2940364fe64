/*
 * Runs purchase, sale, purchase-return and sale-return documents from draft to approval, stock
 * delivery and cancellation, and lists them with their paid and open amounts. SaveDraftAsync
 * checks the account, the products and the serials, prices the lines through TradeMath and stores
 * each serial under the line until it is delivered. ApproveAsync posts one account entry and, in
 * the same database transaction, can deliver every remaining quantity and record an up-front
 * payment. DeliverAsync and ApproveAsync share DeliverCoreAsync, which moves stock and serial
 * units and then recomputes the status. CancelAsync undoes deliveries and ledger entries. Every
 * write method runs under TradeLedger.Gate and uses its own context.
 */
using Microsoft.EntityFrameworkCore;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;

namespace CalleLix.Infrastructure.Services;

/// <summary>Alış/satış belgeleri — oluştur, onayla (cari hareket), teslim et (stok), ödeme, iptal.
/// Giriş (alış) ve çıkış (satış) simetriktir; tüm yazımlar <see cref="TradeLedger.Gate"/> altında.</summary>
public sealed class TradeService : ITradeService
{
    /// <summary>
    /// Error text used when a non-draft document is edited.
    /// </summary>
    private static readonly string NotEditable = "Yalnızca taslak belge düzenlenebilir.";
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no tracked entity is
    /// shared between calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _dbFactory;
    /// <summary>
    /// Read only in DeliverCoreAsync, to get the stock policy.
    /// </summary>
    private readonly ISettingsService _settings;
    public TradeService(IDbContextFactory<PosDbContext> f, ISettingsService settings) { _dbFactory = f; _settings = settings; }

    // ===== YAZMA & AKIŞ =====

    public async Task<TradeDocument> SaveDraftAsync(Guid? id, TradeDocInput input, SessionUser by)
    {
        // The permission check runs before the gate is awaited, so a caller without the right
        // fails without waiting on the lock.
        TradeLedger.Require(by, Permission.TradeDocs, "Alış/satış belgesi yetkiniz yok.");
        // A document must have at least 1 and at most 5000 lines.
        if (input.Lines.Count == 0) throw new PosException("Belgede en az bir ürün satırı olmalı.");
        if (input.Lines.Count > 5000) throw new PosException("Bir belgede en çok 5.000 satır olabilir.");
        // The gate is released in the finally block even when validation throws. The number lookup
        // and the ClientRequestId lookup below need the gate so that no other gated write can slip
        // in between them.
        await TradeLedger.Gate.WaitAsync();
        try
        {
            await using var db = _dbFactory.CreateDbContext();
            // This lookup applies only to new documents. If a request with the same
            // ClientRequestId was already stored, the stored document and its lines are returned
            // and the new input is ignored.
            if (!id.HasValue && input.ClientRequestId is { } rq)
            {
                var existing = await db.TradeDocuments.Include(d => d.Lines)
                    .FirstOrDefaultAsync(d => d.ClientRequestId == rq);
                if (existing is not null) return existing;
            }
            // The account is read without tracking. Only its id, type, name and active flag are
            // used.
            var acc = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == input.AccountId)
                      ?? throw new PosException("Cari bulunamadı.");
            if (!acc.IsActive) throw new PosException("Pasif cariye belge düzenlenemez.");
            // Purchase-side kinds need an account that can supply. Every other kind needs an
            // account that can buy.
            if (TradeNames.IsPurchaseSide(input.Kind) && !TradeLedger.CanSupply(acc.Type))
                throw new PosException($"“{acc.Name}” tedarikçi olarak tanımlı değil. Cari kartında türü “Tedarikçi” veya “Müşteri ve tedarikçi” yapın.");
            if (!TradeNames.IsPurchaseSide(input.Kind) && !TradeLedger.CanBuy(acc.Type))
                throw new PosException($"“{acc.Name}” müşteri olarak tanımlı değil. Cari kartında türü “Müşteri” veya “Müşteri ve tedarikçi” yapın.");
            // A return must point to an original of the matching kind (PurchaseReturn to Purchase,
            // SaleReturn to Sale) with the same account and a status other than Draft or
            // Cancelled. Return quantities are checked later, at approval, in CheckReturnAsync.
            if (input.Kind is TradeDocKind.PurchaseReturn or TradeDocKind.SaleReturn)
            {
                if (input.OriginalDocumentId is not { } oid)
                    throw new PosException("İade belgesi için asıl belgeyi seçin.");
                var orig = await db.TradeDocuments.AsNoTracking().FirstOrDefaultAsync(d => d.Id == oid)
                           ?? throw new PosException("Asıl belge bulunamadı.");
                var expected = input.Kind == TradeDocKind.PurchaseReturn ? TradeDocKind.Purchase : TradeDocKind.Sale;
                if (orig.Kind != expected || orig.AccountId != acc.Id || orig.Status is TradeDocStatus.Draft or TradeDocStatus.Cancelled)
                    throw new PosException("İade yalnızca aynı carinin onaylı asıl belgesine yapılabilir.");
            }
            // One query loads all distinct products, so a product used on several lines is fetched
            // once.
            var pids = input.Lines.Select(l => l.ProductId).Distinct().ToList();
            var prods = await db.Products.AsNoTracking().Where(p => pids.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
            for (var i = 0; i < input.Lines.Count; i++)
            {
                var l = input.Lines[i];
                if (!prods.TryGetValue(l.ProductId, out var prod))
                    throw new PosException($"{i + 1}. satır: ürün bulunamadı.");
                // Serials are trimmed and blank entries dropped before they are counted.
                var serials = (l.Serials ?? []).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (!prod.TrackSerial && serials.Count > 0)
                    throw new PosException($"{i + 1}. satır: “{prod.Name}” seri takipli değil; seri numarası girilemez.");
                // A serial-tracked product needs a whole quantity, so 2.5 is rejected.
                if (prod.TrackSerial && l.Quantity != decimal.Truncate(l.Quantity))
                    throw new PosException($"{i + 1}. satır: seri takipli üründe miktar tam sayı olmalı.");
                // Fewer serials than the quantity is allowed here, because the missing ones are
                // required at delivery. With quantity 3, two serials pass and four fail.
                if (serials.Count > l.Quantity)
                    throw new PosException($"{i + 1}. satır: seri sayısı miktardan fazla.");
            }
            // Seri, aynı belgede iki kez geçemez.
            var dupSer = input.Lines.SelectMany(l => (l.Serials ?? [])
                    .Select(s => (l.ProductId, Key: SerialUnit.Key(s))).Where(x => x.Key.Length > 0))
                .GroupBy(x => x).FirstOrDefault(g => g.Count() > 1);
            // Pairs are grouped by product id and SerialUnit.Key, so the same serial on two
            // different products is not a duplicate. The message shows the key, not the text as
            // typed.
            if (dupSer is not null) throw new PosException("Seri numarası belgede iki kez geçiyor: " + dupSer.Key.Key);
            // The totals are computed from the line tuples in input order. The t.Lines entries are
            // later read by the same index, so both lists must keep that order.
            var t = TradeMath.Compute(
                input.Lines.Select(l => (l.Quantity, l.UnitPrice, l.VatRate, l.DiscountRate, l.DiscountAmount)).ToList(),
                input.PricesIncludeVat, input.DocDiscount);

            TradeDocument doc;
            if (id.HasValue)
            {
                // An edit is allowed only on a draft and cannot change the document kind.
                doc = await db.TradeDocuments.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id.Value)
                      ?? throw new PosException("Belge bulunamadı.");
                if (doc.Status != TradeDocStatus.Draft) throw new PosException(NotEditable);
                if (doc.Kind != input.Kind) throw new PosException("Belge türü değiştirilemez.");
                // The old lines are deleted and replaced in full, so line numbers start again at 1
                // on every save.
                db.TradeLines.RemoveRange(doc.Lines);
                doc.Lines.Clear();
            }
            else
            {
                // The number comes from the kind's prefix and only the existing numbers of that
                // same kind, so each kind has its own sequence.
                doc = new TradeDocument
                {
                    Kind = input.Kind,
                    CreatedByUserId = by.Id,
                    ClientRequestId = input.ClientRequestId,
                    No = await TradeLedger.NextNoAsync(db, TradeNames.Prefix(input.Kind),
                        x => x.TradeDocuments.Where(d => d.Kind == input.Kind).Select(d => d.No))
                };
                db.TradeDocuments.Add(doc);
            }
            doc.AccountId = acc.Id;
            // The dates are stored in UTC. ToUniversalTime treats an Unspecified DateTime as local
            // time.
            doc.DocDate = input.DocDate.ToUniversalTime();
            doc.DueDate = input.DueDate?.ToUniversalTime();
            doc.ExternalNo = Clean(input.ExternalNo);
            doc.Warehouse = Clean(input.Warehouse);
            doc.Description = Clean(input.Description);
            doc.PricesIncludeVat = input.PricesIncludeVat;
            // The document discount is stored rounded. All totals come from the computed result t,
            // not from the input.
            doc.DocDiscount = Money.Round(input.DocDiscount);
            doc.OriginalDocumentId = input.OriginalDocumentId;
            doc.Subtotal = t.Subtotal; doc.DiscountTotal = t.DiscountTotal;
            doc.VatTotal = t.VatTotal; doc.Total = t.Total;
            for (var i = 0; i < input.Lines.Count; i++)
            {
                var l = input.Lines[i];
                // This lookup cannot miss, because the check loop above already threw for any
                // unknown product.
                var prod = prods[l.ProductId];
                var c = t.Lines[i];
                // Product name, barcode and unit are copied onto the line at save time.
                // DiscountAmount stores the computed line discount, not the input amount. Pending
                // serials are joined with '\n', the separator DeliverCoreAsync splits on.
                var row = new TradeLine
                {
                    DocumentId = doc.Id,
                    LineNo = i + 1,
                    ProductId = prod.Id,
                    ProductName = prod.Name,
                    Barcode = prod.Barcode,
                    Unit = prod.Unit,
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice,
                    DiscountRate = l.DiscountRate,
                    DiscountAmount = c.LineDiscount,
                    VatRate = l.VatRate,
                    NetAmount = c.Net,
                    VatAmount = c.Vat,
                    LineTotal = c.Total,
                    OriginalLineId = l.OriginalLineId,
                    PendingSerials = l.Serials is { Count: > 0 }
                        ? string.Join("\n", l.Serials.Select(x => x.Trim()).Where(x => x.Length > 0)) : null
                };
                // The row is added to the document's collection and to the DbSet, so the returned
                // document already holds its new lines.
                doc.Lines.Add(row); db.TradeLines.Add(row);
            }
            // This single SaveChangesAsync call writes the document and its lines.
            await db.SaveChangesAsync();
            return doc;
        }
        finally { TradeLedger.Gate.Release(); }
    }

    /// <summary>
    /// Blank text becomes null and other text is trimmed, so "  " gives null and " A1 " gives "A1".
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Belge onayı: Aynı transaction içinde opsiyonel olarak: stok teslimatı + peşin ödeme/tahsilat.
    /// <paramref name="deliverAll"/>=true ise kalan miktarların tamamı tek seferde teslim edilir.
    /// <paramref name="payment"/> doluysa tutarı belgeye eşleştirilerek peşin ödeme/tahsilat kaydedilir.</summary>
    public async Task<TradeDocument> ApproveAsync(Guid id, bool deliverAll, TradePaymentInput? payment, SessionUser by)
    {
        TradeLedger.Require(by, Permission.TradeDocs, "Alış/satış belgesi yetkiniz yok.");
        // The finance permission is needed only when a payment is passed in.
        if (payment is not null) TradeLedger.Require(by, Permission.Finance, "Ödeme/tahsilat yetkiniz yok.");
        await TradeLedger.Gate.WaitAsync();
        try
        {
            await using var db = _dbFactory.CreateDbContext();
            // The account entry, the deliveries and the payment commit together. An exception
            // before CommitAsync leaves the transaction uncommitted, and disposing it discards the
            // work.
            await using var tx = await db.Database.BeginTransactionAsync();
            var d = await db.TradeDocuments.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id)
                    ?? throw new PosException("Belge bulunamadı.");
            // Only a draft can be approved.
            if (d.Status != TradeDocStatus.Draft) throw new PosException("Belge zaten onaylanmış veya iptal edilmiş.");
            // FirstAsync expects the account to exist and throws if it does not.
            var acc = await db.Accounts.FirstAsync(a => a.Id == d.AccountId);
            // Return quantities are checked against the current state of the database, at approval
            // time.
            if (d.Kind is TradeDocKind.PurchaseReturn or TradeDocKind.SaleReturn)
                await CheckReturnAsync(db, d);

            // Only sales run this account rule, with the document total.
            if (d.Kind == TradeDocKind.Sale) await AccountRules.RequireForSaleAsync(db, acc.Id, d.Total);
            // Sale and PurchaseReturn debit the account; Purchase and SaleReturn credit it. For
            // example, a sale of 1,180 gives Debit 1180 and Credit 0. The default arm covers
            // SaleReturn.
            var (deb, cre, type) = d.Kind switch
            {
                TradeDocKind.Purchase => (0m, d.Total, AccountTxType.Purchase),
                TradeDocKind.Sale => (d.Total, 0m, AccountTxType.SaleDocument),
                TradeDocKind.PurchaseReturn => (d.Total, 0m, AccountTxType.PurchaseReturn),
                _ => (0m, d.Total, AccountTxType.SaleDocumentReturn)
            };
            // The entry is dated with the document date, not the current time. Its DocumentId lets
            // CancelAsync find it for reversal.
            db.AccountTransactions.Add(new AccountTransaction
            {
                AccountId = acc.Id, Type = type, Debit = deb, Credit = cre,
                CreatedAt = d.DocDate, UserId = by.Id, DocumentId = d.Id, DueDate = d.DueDate,
                Description = $"{d.No}{(d.ExternalNo is null ? "" : " · belge " + d.ExternalNo)} · {d.Lines.Count} kalem"
            });
            // The status is set to Approved first. DeliverCoreAsync may then change it to
            // PartiallyDelivered or Completed.
            d.Status = TradeDocStatus.Approved;
            d.ApprovedAt = DateTime.UtcNow; d.ApprovedByUserId = by.Id;
            db.AuditLogs.Add(new AuditLog
            {
                UserId = by.Id, Action = $"{TradeNames.Kind(d.Kind)} belgesi onaylandı",
                Detail = $"{d.No} {acc.Code} {acc.Name}: {d.Total:N2} TL"
            });
            // For every line with quantity left, the remaining amount is delivered. Serials are
            // passed as null, so DeliverCoreAsync uses the serials stored with the draft.
            if (deliverAll)
                await DeliverCoreAsync(db, d, d.Lines.Where(l => l.Quantity > l.DeliveredQuantity)
                    .Select(l => new DeliveryInput(l.Id, l.Quantity - l.DeliveredQuantity, null)).ToList(), by);
            // A payment is recorded only when its amount is above zero. The rounded amount may not
            // exceed the total, and the whole amount is allocated to this document.
            if (payment is { Amount: > 0 })
            {
                if (Money.Round(payment.Amount) > d.Total)
                    throw new PosException("Peşin ödeme belge toplamını aşamaz.");
                // Sale and PurchaseReturn bring money in, so they record a collection. The other
                // kinds record a payment.
                var fkind = d.Kind is TradeDocKind.Sale or TradeDocKind.PurchaseReturn
                    ? FinanceKind.Collection : FinanceKind.Payment;
                await TradeLedger.RecordCoreAsync(db, new FinanceInput(fkind, acc.Id, payment.Channel,
                        payment.Amount, d.DocDate, d.No + " peşin",
                        [new AllocationInput(d.Id, payment.Amount)], payment.BankAccountId,
                        Guid.NewGuid()), by);
            }
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return d;
        }
        finally { TradeLedger.Gate.Release(); }
    }

    /// <summary>İade belgesinin asıl belgeyle karşılaştırması: her satır asıl belgedeki bir satıra bağlı olmalı,
    /// iade miktarı önceki iadeler düşüldükten sonra teslim edilen miktarı aşmamalı.</summary>
    private static async Task CheckReturnAsync(PosDbContext db, TradeDocument d)
    {
        // FirstAsync relies on OriginalDocumentId being set, which SaveDraftAsync requires for
        // every return.
        var orig = await db.TradeDocuments.AsNoTracking().Include(x => x.Lines)
                   .FirstAsync(x => x.Id == d.OriginalDocumentId);
        // For each original line, this sums the quantities already returned by other returns of
        // the same original whose status is neither Draft nor Cancelled. The document being
        // approved is left out.
        var done = await db.TradeLines.AsNoTracking()
            .Where(l => l.OriginalLineId != null && db.TradeDocuments.Any(x => x.Id == l.DocumentId
                 && x.OriginalDocumentId == orig.Id && x.Id != d.Id
                 && x.Status != TradeDocStatus.Cancelled && x.Status != TradeDocStatus.Draft))
            .GroupBy(l => l.OriginalLineId!.Value).Select(g => new { Id = g.Key, Q = g.Sum(x => x.Quantity) })
            .ToDictionaryAsync(x => x.Id, x => x.Q);
        // Each return line must link to an original line with the same product.
        foreach (var l in d.Lines)
        {
            var ol = orig.Lines.FirstOrDefault(x => x.Id == l.OriginalLineId && x.ProductId == l.ProductId)
                     ?? throw new PosException($"{l.LineNo}. satır: asıl belgede karşılığı yok (iade satırı asıl satıra bağlanmalı).");
            // The returnable amount is the original delivered quantity minus earlier returns. For
            // example, 10 delivered and 4 returned leaves 6, so a line of 7 fails.
            decimal left = ol.DeliveredQuantity - done.GetValueOrDefault(ol.Id);
            if (l.Quantity > left)
                throw new PosException($"{l.LineNo}. satır: iade miktarı ({l.Quantity:0.###}) iade edilebilir miktarı ({left:0.###}) aşıyor.");
            // Each line's quantity is added to the running total, so several lines against one
            // original line share the limit. With 6 left, lines of 4 and then 3 fail on the
            // second, which sees only 2 left.
            done[ol.Id] = done.GetValueOrDefault(ol.Id) + l.Quantity;
        }
    }

    // ===== STOK TESLİMATI =====

    public async Task<TradeDocument> DeliverAsync(Guid id, IReadOnlyList<DeliveryInput> deliveries, SessionUser by)
    {
        TradeLedger.Require(by, Permission.TradeDocs, "Alış/satış belgesi yetkiniz yok.");
        await TradeLedger.Gate.WaitAsync();
        try
        {
            await using var db = _dbFactory.CreateDbContext();
            await using var tx = await db.Database.BeginTransactionAsync();
            var d = await db.TradeDocuments.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id)
                    ?? throw new PosException("Belge bulunamadı.");
            // Delivery is accepted only on an Approved or PartiallyDelivered document.
            if (d.Status is not (TradeDocStatus.Approved or TradeDocStatus.PartiallyDelivered))
                throw new PosException("Teslimat yalnızca onaylı ve tamamlanmamış belgeye yapılabilir.");
            // The core changes tracked entities only. Saving and committing happen here, in this
            // order.
            await DeliverCoreAsync(db, d, deliveries, by);
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return d;
        }
        finally { TradeLedger.Gate.Release(); }
    }

    /// <summary>
    /// The caller owns the context, the transaction and the gate. This method does not save; it
    /// updates stock, serials and delivered quantities, then sets the document status.
    /// </summary>
    private async Task DeliverCoreAsync(PosDbContext db, TradeDocument d, IReadOnlyList<DeliveryInput> deliveries, SessionUser by)
    {
        // The stock policy is read once per call and applies to every delivery in it.
        var policy = StockPolicies.Normalize((await _settings.GetAsync()).StockPolicy);
        foreach (var del in deliveries)
        {
            // An unknown line id throws even when its quantity is zero, because the lookup runs
            // before the zero check. Zero or negative quantities are then skipped.
            var line = d.Lines.FirstOrDefault(l => l.Id == del.LineId)
                       ?? throw new PosException("Teslim edilecek satır bulunamadı.");
            if (del.Quantity <= 0) continue;
            // The quantity may not exceed what is left: Quantity minus DeliveredQuantity.
            if (del.Quantity > line.Quantity - line.DeliveredQuantity)
                throw new PosException($"{line.LineNo}. satır ({line.ProductName}): teslim miktarı kalan miktarı aşıyor.");
            var p = await db.Products.FirstAsync(x => x.Id == line.ProductId);
            // These are the serials stored on the line when the draft was saved.
            var pending = (line.PendingSerials ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // Explicit serials take priority. Otherwise the first N pending serials are used,
            // where N is the quantity capped at the pending count. For quantity 2 and pending [A,
            // B, C], that gives A and B.
            var serials = (del.Serials is { Count: > 0 }
                ? del.Serials.Select(s => s.Trim()).Where(s => s.Length > 0).ToList()
                : pending.Take((int)Math.Min(del.Quantity, pending.Count))).ToList();
            // The unit cost is the net amount per unit, rounded to 4 decimals. Net 100 and
            // quantity 3 give 33.3333; a quantity of 0 gives 0.
            var unitCost = line.Quantity == 0 ? 0m : Math.Round(line.NetAmount / line.Quantity, 4, MidpointRounding.AwayFromZero);
            var inbound = TradeNames.StockIn(d.Kind);
            // Serial-tracked products skip the stock-policy check below; each unit's status
            // controls what can move.
            if (p.TrackSerial)
            {
                if (del.Quantity != decimal.Truncate(del.Quantity))
                    throw new PosException($"{line.LineNo}. satır: seri takipli üründe miktar tam sayı olmalı.");
                // The serial count must equal the delivered quantity exactly. The draft allowed
                // fewer, but delivery does not.
                if (serials.Count != (int)del.Quantity)
                    throw new PosException($"{line.LineNo}. satır (“{p.Name}”): {del.Quantity:0} adet için {del.Quantity:0} seri numarası girilmeli ({serials.Count} girildi).");
                // One query loads the existing units for this product by normalized key. A missing
                // key means the serial is new for this product.
                var keys = serials.Select(SerialUnit.Key).ToList();
                var existing = await db.SerialUnits.Where(u => u.ProductId == p.Id && keys.Contains(u.SerialKey))
                                       .ToDictionaryAsync(u => u.SerialKey);
                for (var i = 0; i < serials.Count; i++)
                {
                    existing.TryGetValue(keys[i], out var u);
                    switch (d.Kind)
                    {
                        case TradeDocKind.Purchase: // alış → stok girişi, tedarikçi + maliyet
                            // A purchase accepts a new serial or a unit in Returned status. Any
                            // other existing status means the serial is already registered.
                            if (u is not null && u.Status != SerialStatus.Returned)
                                throw new PosException($"{serials[i]} seri numarası “{p.Name}” için zaten kayıtlı (durum: {SerialRules.StatusText(u.Status)}).");
                            if (u is null)
                            {
                                u = new SerialUnit { ProductId = p.Id, Serial = serials[i], SerialKey = keys[i], StockInUserId = by.Id };
                                db.SerialUnits.Add(u);
                            }
                            // The unit is stocked again. Its supplier, document, line, cost and
                            // date are overwritten, and its sale and warranty fields are cleared.
                            u.Status = SerialStatus.InStock;
                            u.SupplierAccountId = d.AccountId; u.PurchaseDocumentId = d.Id; u.PurchaseLineId = line.Id;
                            u.PurchasePrice = unitCost; u.PurchasedAt = d.DocDate; u.PurchaseSourceNote = null;
                            u.SaleId = null; u.SaleLineId = null; u.SaleDocumentId = null; u.CustomerAccountId = null;
                            u.SoldAt = null; u.WarrantyStart = null; u.WarrantyEnd = null;
                            db.SerialEvents.Add(new SerialEvent { SerialUnitId = u.Id, Type = SerialEventType.StockIn, UserId = by.Id,
                                Detail = $"Alış {d.No}{(d.ExternalNo == null ? "" : " (belge " + d.ExternalNo + ")")} · birim maliyet {unitCost:N2} TL" });
                            break;
                        case TradeDocKind.Sale: // satış → stok çıkışı, garanti başlangıcı
                            // A sale needs the unit to be InStock.
                            if (u is null || u.Status != SerialStatus.InStock)
                                throw new PosException(serials[i] + " seri numarası stokta değil" + (u is null ? "" : " (durum: " + SerialRules.StatusText(u.Status) + ")") + ".");
                            u.Status = SerialStatus.Sold;
                            u.SaleDocumentId = d.Id; u.CustomerAccountId = d.AccountId; u.SoldAt = d.DocDate; u.SoldByUserId = by.Id;
                            u.SaleId = null; u.SaleLineId = null;
                            // Warranty dates are set only when the product tracks warranty with a
                            // positive month count; otherwise they stay as they were.
                            if (p.TrackWarranty && p.WarrantyMonths > 0)
                            {
                                u.WarrantyStart = d.DocDate;
                                u.WarrantyEnd = d.DocDate.AddMonths(p.WarrantyMonths);
                            }
                            db.SerialEvents.Add(new SerialEvent { SerialUnitId = u.Id, Type = SerialEventType.Sold, UserId = by.Id,
                                WarrantyStart = u.WarrantyStart, WarrantyEnd = u.WarrantyEnd,
                                Detail = $"Satış {d.No} · {line.UnitPrice:N2} TL" });
                            break;
                        case TradeDocKind.PurchaseReturn: // alış iadesi → stoktan çıkar, iade durumu
                            // A purchase return needs the unit to be in stock and bought from this
                            // document's account.
                            if (u is null || u.Status != SerialStatus.InStock)
                                throw new PosException(serials[i] + " seri numarası stokta değil; tedarikçiye iade edilemez.");
                            if (u.SupplierAccountId != d.AccountId)
                                throw new PosException(serials[i] + " bu tedarikçiden alınmamış; başka bir carinin alışına iade edilemez.");
                            u.Status = SerialStatus.Returned;
                            db.SerialEvents.Add(new SerialEvent { SerialUnitId = u.Id, Type = SerialEventType.PurchaseReturned, UserId = by.Id,
                                Detail = "Alış iadesi " + d.No });
                            break;
                        default: // satış iadesi → tekrar stok girişi (durum: yeniden stokta)
                            // A sale return needs the unit to be Sold to this document's account.
                            // It goes back InStock, and its sale fields are left unchanged.
                            if (u is null || u.Status != SerialStatus.Sold
                                || u.CustomerAccountId != d.AccountId)
                                throw new PosException(serials[i] + " bu müşteriye satılmış görünmüyor; iade alınamaz.");
                            u.Status = SerialStatus.InStock;
                            db.SerialEvents.Add(new SerialEvent { SerialUnitId = u.Id, Type = SerialEventType.Refunded, UserId = by.Id,
                                Detail = "Satış iadesi " + d.No });
                            break;
                    }
                }
                // The delivered serials are removed from pending by key. The rest stay for the
                // next delivery, and an empty list is stored as null.
                pending = pending.Where(s => !keys.Contains(SerialUnit.Key(s))).ToList();
                line.PendingSerials = pending.Count == 0 ? null : string.Join("\n", pending);
                if (line.PendingSerials?.Length == 0) line.PendingSerials = null;
            }
            else if (!inbound && !p.NoStockTracking && p.Stock < del.Quantity && policy != "allow")
            {
                // Outbound, stock-tracked, non-serial deliveries that exceed stock pass only under
                // the "allow" policy, or under "approve" for a user with the StockChange
                // permission. Any other policy value throws.
                if (policy != "approve" || !by.Can(Permission.StockChange))
                    throw new PosException($"Stok yetersiz: “{p.Name}” (stok {p.Stock:0.###}, istenen {del.Quantity:0.###}). Stok kuralı: {(policy == "block" ? "engelle" : "yetkili onayı")}.");
            }
            // Inbound kinds add stock and outbound kinds subtract it.
            var change = inbound ? del.Quantity : -del.Quantity;
            // For products without stock tracking, the stock value is not changed and no movement
            // is written, but the delivered quantity still grows.
            if (!p.NoStockTracking) p.Stock += change;
            // alış maliyeti — son alış maliyeti olarak ürüne yansır (stoklu/stoksuz ayrımı yok)
            if (d.Kind == TradeDocKind.Purchase && unitCost > 0) p.PurchasePrice = unitCost;
            // Purchase-side movements record the line unit cost. Sale-side movements record the
            // product's current purchase price.
            if (!p.NoStockTracking) db.StockMovements.Add(new StockMovement
            {
                ProductId = p.Id, Quantity = change,
                Type = d.Kind switch
                {
                    TradeDocKind.Purchase => StockMovementType.PurchaseIn,
                    TradeDocKind.Sale => StockMovementType.Sale,
                    TradeDocKind.PurchaseReturn => StockMovementType.PurchaseReturnOut,
                    _ => StockMovementType.Return
                },
                UserId = by.Id, DocumentId = d.Id, AccountId = d.AccountId,
                UnitCost = d.Kind is TradeDocKind.Purchase or TradeDocKind.PurchaseReturn ? unitCost : p.PurchasePrice,
                Reason = TradeNames.Kind(d.Kind) + " " + d.No
            });
            // Delivered quantities add up over several calls; the check above keeps the total at
            // or below the line quantity.
            line.DeliveredQuantity += del.Quantity;
        }
        // If every line is fully delivered, the status is Completed. If any line has some
        // delivery, it is PartiallyDelivered. Otherwise it stays Approved.
        d.Status = d.Lines.All(l => l.DeliveredQuantity >= l.Quantity) ? TradeDocStatus.Completed
            : d.Lines.Any(l => l.DeliveredQuantity > 0) ? TradeDocStatus.PartiallyDelivered : TradeDocStatus.Approved;
    }

    // ===== İPTAL =====

    public async Task CancelAsync(Guid id, string reason, SessionUser by)
    {
        TradeLedger.Require(by, Permission.TradeDocs, "Alış/satış belgesi yetkiniz yok.");
        // A reason is required; it is stored trimmed in the stock, ledger, serial and audit
        // records.
        if (string.IsNullOrWhiteSpace(reason)) throw new PosException("İptal nedeni gerekli.");
        await TradeLedger.Gate.WaitAsync();
        try
        {
            await using var db = _dbFactory.CreateDbContext();
            await using var tx = await db.Database.BeginTransactionAsync();
            var d = await db.TradeDocuments.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id)
                    ?? throw new PosException("Belge bulunamadı.");
            // A cancelled document cannot be cancelled again.
            if (d.Status == TradeDocStatus.Cancelled) throw new PosException("Belge zaten iptal.");
            // A draft posted nothing, so only the status changes. Approved and later documents
            // have their stock and ledger effects reversed.
            if (d.Status != TradeDocStatus.Draft)
            {
                // Any allocated payment blocks cancellation until that payment is reversed.
                if ((await TradeLedger.PaidAsync(db, [d.Id])).GetValueOrDefault(d.Id) > 0)
                    throw new PosException("Bu belgeye ödeme/tahsilat eşleştirilmiş. Önce ödemeyi ters kaydedin.");
                // A linked return whose status is neither Draft nor Cancelled blocks cancellation
                // of its original.
                if (await db.TradeDocuments.AnyAsync(x => x.OriginalDocumentId == d.Id
                        && x.Status != TradeDocStatus.Cancelled && x.Status != TradeDocStatus.Draft))
                    throw new PosException("Bu belgeye bağlı iade belgesi var; önce iadeyi iptal edin.");
                // teslimat geri alınır
                foreach (var l in d.Lines.Where(l => l.DeliveredQuantity > 0))
                {
                    var p = await db.Products.FirstAsync(x => x.Id == l.ProductId);
                    // The amount put back has the opposite sign of the delivery. A delivered
                    // purchase of 5 gives -5, and a delivered sale of 5 gives +5.
                    var back = TradeNames.StockIn(d.Kind) ? -l.DeliveredQuantity : l.DeliveredQuantity;
                    if (!p.NoStockTracking)
                    {
                        if (p.TrackSerial)
                        {
                            // seri geri alınır: alış → iade durumu; satış → tekrar stokta; iade belgesi iptal edilemez
                            var units = d.Kind switch
                            {
                                TradeDocKind.Purchase =>
                                    await db.SerialUnits.Where(u => u.PurchaseLineId == l.Id).ToListAsync(),
                                TradeDocKind.Sale =>
                                    await db.SerialUnits.Where(u => u.SaleDocumentId == d.Id && u.ProductId == l.ProductId).ToListAsync(),
                                _ => new List<SerialUnit>()
                            };
                            // For return kinds the unit list is empty and this throws, so a return
                            // with serial-tracked deliveries cannot be cancelled. Serials are
                            // handled only for stock-tracked products.
                            if (d.Kind is TradeDocKind.PurchaseReturn or TradeDocKind.SaleReturn)
                                throw new PosException("Seri numaralı iade belgesi iptal edilemez; ters yönde yeni belge düzenleyin.");
                            foreach (var u in units)
                            {
                                // A purchase can be cancelled only while every unit from that line
                                // is still InStock. Each unit then becomes Returned.
                                if (d.Kind == TradeDocKind.Purchase && u.Status != SerialStatus.InStock)
                                    throw new PosException(u.Serial + " satılmış/serviste; alış belgesi iptal edilemez.");
                                u.Status = d.Kind == TradeDocKind.Purchase ? SerialStatus.Returned : SerialStatus.InStock;
                                // A cancelled sale puts the units back InStock and clears their
                                // sale and warranty fields.
                                if (d.Kind == TradeDocKind.Sale)
                                {
                                    u.SaleDocumentId = null; u.CustomerAccountId = null; u.SoldAt = null;
                                    u.WarrantyStart = null; u.WarrantyEnd = null;
                                }
                                db.SerialEvents.Add(new SerialEvent
                                {
                                    SerialUnitId = u.Id, Type = d.Kind == TradeDocKind.Purchase
                                        ? SerialEventType.PurchaseReturned : SerialEventType.SaleCancelled,
                                    UserId = by.Id, Detail = d.No + " iptal edildi: " + reason.Trim()
                                });
                            }
                        }
                        // Stock is restored and a DocumentCancelled movement is logged only for
                        // stock-tracked products.
                        p.Stock += back;
                        db.StockMovements.Add(new StockMovement
                        {
                            ProductId = p.Id, Quantity = back, Type = StockMovementType.DocumentCancelled,
                            UserId = by.Id, DocumentId = d.Id, AccountId = d.AccountId,
                            Reason = d.No + " iptali: " + reason.Trim()
                        });
                    }
                }
                // ters kayıt
                var txs = await db.AccountTransactions.Where(t => t.DocumentId == d.Id && t.ReversalOfId == null
                    && t.Type != AccountTxType.Reversal).ToListAsync();
                // Each original entry for the document gets a reversal with debit and credit
                // swapped, linked through ReversalOfId. For example, Debit 1180 becomes Credit
                // 1180. Existing reversals are not selected, so they are not reversed again.
                foreach (var t in txs) db.AccountTransactions.Add(new AccountTransaction
                {
                    AccountId = t.AccountId, Type = AccountTxType.Reversal,
                    Debit = t.Credit, Credit = t.Debit, ReversalOfId = t.Id,
                    UserId = by.Id, DocumentId = d.Id, Description = d.No + " iptali: " + reason.Trim()
                });
            }
            // Drafts and posted documents both end with status Cancelled and a stored reason.
            d.Status = TradeDocStatus.Cancelled;
            d.CancelledAt = DateTime.UtcNow; d.CancelledByUserId = by.Id; d.CancelReason = reason.Trim();
            db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = TradeNames.Kind(d.Kind) + " belgesi iptal", Detail = d.No + ": " + reason.Trim() });
            await db.SaveChangesAsync();
            // Commit runs after SaveChanges. Until then, the stock, serial and ledger changes are
            // not committed.
            await tx.CommitAsync();
        }
        finally { TradeLedger.Gate.Release(); }
    }

    // ===== SORGULAMA =====

    /// <summary>Detay ekranı için — kalemleriyle.</summary>
    public async Task<TradeDocument?> GetAsync(Guid id)
    {
        await using var db = _dbFactory.CreateDbContext();
        // This is a read without tracking, outside the gate. Lines are ordered by LineNo; the
        // result is null for an unknown id.
        return await db.TradeDocuments.AsNoTracking().Include(d => d.Lines.OrderBy(l => l.LineNo))
            .FirstOrDefaultAsync(d => d.Id == id);
    }

    public async Task<(List<TradeDocRow> Items, int Total)> ListAsync(TradeDocFilter flt)
    {
        await using var db = _dbFactory.CreateDbContext();
        var q = db.TradeDocuments.AsNoTracking().AsQueryable();
        // Each filter applies only when it is set. ToUtc is an exclusive upper bound on the
        // document date.
        if (flt.Kind is { } kk) q = q.Where(d => d.Kind == kk);
        if (flt.AccountId is { } a) q = q.Where(d => d.AccountId == a);
        if (flt.FromUtc is { } fr) q = q.Where(d => d.DocDate >= fr);
        if (flt.ToUtc is { } to) q = q.Where(d => d.DocDate < to);
        if (flt.Status is { } st) q = q.Where(d => d.Status == st);
        if (!string.IsNullOrWhiteSpace(flt.Text))
        {
            // Document numbers, external numbers and product names are matched on the trimmed
            // text. Accounts are matched on the normalized key. Barcodes must match exactly.
            var t = flt.Text.Trim(); var key = TextNormalizer.Normalize(t);
            var accIds = db.Accounts.Where(x => x.SearchKey.Contains(key)).Select(x => x.Id);
            q = q.Where(d => d.No.Contains(t) || (d.ExternalNo != null && d.ExternalNo.Contains(t))
                || accIds.Contains(d.AccountId)
                || db.TradeLines.Any(l => l.DocumentId == d.Id && (l.ProductName.Contains(t) || l.Barcode == t)));
        }
        // The order is newest document date first, then number descending. Only summary fields and
        // the line count are fetched.
        var baseList = await q.OrderByDescending(d => d.DocDate).ThenByDescending(d => d.No)
            .Select(d => new { d.Id, d.Kind, d.No, d.DocDate, d.DueDate, d.AccountId, d.Status, d.Total, d.ExternalNo,
                Lines = d.Lines.Count }).ToListAsync();
        // Paid amounts are looked up for every matching document at once.
        var paid = await TradeLedger.PaidAsync(db, baseList.Select(d => d.Id).ToList());
        // The names of all accounts are loaded, and "?" is used when an account id has no name.
        var names = await db.Accounts.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name);
        var now = DateTime.UtcNow;
        var rows = baseList.Select(d =>
        {
            var p = paid.GetValueOrDefault(d.Id);
            // Only documents whose status is neither Draft nor Cancelled have an open balance. A
            // total of 500 with 200 paid leaves 300 open; a draft has 0.
            var live = d.Status is not (TradeDocStatus.Draft or TradeDocStatus.Cancelled);
            var open = live ? d.Total - p : 0m;
            // A row is overdue when it is live, still has an open amount, and its due date is
            // earlier than now.
            return new TradeDocRow(d.Id, d.Kind, d.No, d.DocDate, d.DueDate, d.AccountId,
                names.GetValueOrDefault(d.AccountId, "?"), d.Status, d.Total, p, open, d.Lines, d.ExternalNo,
                live && open > 0 && d.DueDate.HasValue && d.DueDate < now);
        }).Where(r => !flt.OnlyOpen || r.Open > 0).ToList();
        // The OnlyOpen filter runs in memory before paging, so Total counts the rows after that
        // filter and before Skip/Take.
        return (rows.Skip(flt.Skip).Take(flt.Take).ToList(), rows.Count);
    }
}
