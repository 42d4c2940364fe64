/*
 * Runs the service desk for faulty or returned products: it opens cases at intake, changes their
 * status, ships them to a supplier in batches, records what the supplier sends back, swaps in a
 * replacement serial, and lists cases and shipments. Each method creates and disposes its own
 * PosDbContext. OpenAsync, ShipAsync, ShipmentReturnAsync and ReplaceAsync hold TradeLedger.Gate
 * and run inside a transaction, while ChangeStatusAsync does neither. The case status, the serial
 * unit's status, product stock and the shipment lines are changed together. ShipAsync takes an
 * in-stock unit out of stock and marks it AtSupplier, and ShipmentReturnAsync puts it back only if
 * a ServiceOut movement names that shipment. ChangeStatusAsync sets a unit back to Sold on
 * delivery unless it is still on an open shipment line.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>Arızalı/iade ürün kutusu — tedarikçiye garanti gönderimi ve teslim alma.</summary>
public sealed class ServiceCaseService : IServiceCaseService
{
    /// <summary>
    /// Context factory; every call creates its own short-lived context, so no tracked entities
    /// carry over from one call to the next.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> Db;
    public ServiceCaseService(IDbContextFactory<PosDbContext> f) => Db = f;

    // ─── Kayıt ─────────────────────────────────────────────────────────

    public async Task<ServiceCase> OpenAsync(ServiceIntake i, SessionUser by)
    {
        // The permission check runs before any validation or database work, so a user without
        // ServiceCases gets this error even when the input is also invalid.
        TradeLedger.Require(by, Permission.ServiceCases, "Servis kaydı yetkiniz yok.");
        if (string.IsNullOrWhiteSpace(i.Fault)) throw new PosException("Arıza açıklaması gerekli.");

        // The gate is held across the duplicate-case check, number allocation and save, and the
        // finally block releases it even when a PosException is thrown midway.
        await TradeLedger.Gate.WaitAsync();
        try
        {
            await using var db = Db.CreateDbContext();
            await using var tx = await db.Database.BeginTransactionAsync();

            // Seri varsa numarayla bul — yoksa elle kayıtlı malzeme kabul edilir.
            var key = CalleLix.Domain.SerialUnit.Key(i.SerialOrCode);
            SerialUnit? unit = null;
            // An empty key skips the serial lookup entirely, leaving unit null so the intake
            // proceeds as an unserialized item that needs a product.
            if (key.Length > 0)
            {
                // The match is on the normalized key, narrowed to the given product when one is
                // supplied; the same serial on two products with no ProductId yields two hits and
                // the error below.
                var hits = await db.SerialUnits.Where(u => u.SerialKey == key &&
                        (i.ProductId == null || u.ProductId == i.ProductId)).ToListAsync();
                if (hits.Count > 1) throw new PosException("Bu seri numarası birden çok üründe kayıtlı; ürünü seçin.");
                unit = hits.FirstOrDefault();
                // Only Closed and DeliveredToCustomer count as finished, so an AtService or
                // ReplacementApproved case still blocks a second intake for the same serial.
                if (unit != null && await db.ServiceCases.AnyAsync(c => c.SerialUnitId == unit.Id
                        && c.Status != ServiceStatus.Closed && c.Status != ServiceStatus.DeliveredToCustomer))
                    throw new PosException("Bu seri için açık bir servis kaydı zaten var.");
            }
            // Product comes from the matched unit (it must exist, FirstAsync throws otherwise),
            // else from the supplied ProductId, else stays null.
            var product = unit is not null
                ? await db.Products.FirstAsync(x => x.Id == unit.ProductId)
                : i.ProductId is Guid pid ? await db.Products.FirstOrDefaultAsync(x => x.Id == pid) : null;
            // An intake needs at least one anchor: a matched serial unit or an existing product.
            if (product == null && unit == null)
                throw new PosException("Seri numarası kayıtlı değil; ürünü seçin.");

            // Müşteri: elle verilen > seriyi satan işlemden gelen cari.
            var customerId = i.CustomerAccountId ?? unit?.CustomerAccountId;
            // Falls back to the account on the sale that sold this unit when neither the intake
            // nor the unit names a customer.
            if (customerId == null && unit?.SaleId is Guid sid)
                customerId = await db.Sales.Where(s => s.Id == sid).Select(s => s.AccountId).FirstOrDefaultAsync();
            var customerName = i.CustomerName.Trim();
            // A blank typed name is filled from the resolved customer account; if that also yields
            // nothing, the intake is rejected just below.
            if (customerName.Length == 0 && customerId is Guid cid)
                customerName = await db.Accounts.Where(a => a.Id == cid).Select(a => a.Name).FirstOrDefaultAsync() ?? "";
            if (customerName.Length == 0) throw new PosException("Ürünü teslim eden müşteriyi girin.");

            var now = DateTime.UtcNow;
            // True only when a warranty end exists and has not passed; a unit with no WarrantyEnd
            // counts as out of warranty.
            var underWarranty = unit?.WarrantyEnd is { } wend && wend >= now;
            // Three notes: no serial unit, warranty end present (inside or expired, shown as a
            // local date), or a unit with no warranty end recorded.
            var warrantyNote = unit is null
                ? "Seri kayıtlı değil — garanti doğrulanamadı"
                : unit.WarrantyEnd is { } we
                    ? underWarranty ? $"Garanti içinde (bitiş {we.ToLocalTime():dd.MM.yyyy})"
                                    : $"Garanti dışı (bitti {we.ToLocalTime():dd.MM.yyyy})"
                    : "Garanti kaydı yok";

            // The number comes from NextNoAsync with the "SRV" prefix over existing case numbers.
            // Serial keeps the unit's stored serial, or else the trimmed typed text when it
            // produced a key, and is null otherwise.
            var c = new ServiceCase
            {
                No = await TradeLedger.NextNoAsync(db, "SRV", x => x.ServiceCases.Select(s => s.No)),
                SerialUnitId = unit?.Id,
                ProductId = product?.Id,
                ProductName = product?.Name ?? "",
                Serial = unit?.Serial ?? (key.Length > 0 ? i.SerialOrCode.Trim() : null),
                CustomerAccountId = customerId,
                CustomerName = customerName,
                CustomerPhone = i.CustomerPhone?.Trim(),
                Fault = i.Fault.Trim(),
                Condition = i.Condition?.Trim(),
                Accessories = i.Accessories?.Trim(),
                WarrantyAtIntake = warrantyNote,
                UnderWarranty = underWarranty,
                SupplierAccountId = unit?.SupplierAccountId,
                OpenedByUserId = by.Id,
                ReceivedAt = now
            };
            // The opening event records the Received status with the fault, and with the
            // accessories when they were given.
            c.Events.Add(new ServiceCaseEvent
            {
                CaseId = c.Id, Status = ServiceStatus.Received, UserId = by.Id,
                Note = $"Kabul: {c.Fault}" + (c.Accessories == null ? "" : $" · aksesuar: {c.Accessories}")
            });
            db.ServiceCases.Add(c);

            // Only units already Sold move to InService; a unit in any other status keeps it, but
            // still gets the ServiceCaseOpened serial event.
            if (unit != null)
            {
                // Satılmış ürüne geldiyse ürün artık serviste; stok kartı aynı kalır.
                if (unit.Status == SerialStatus.Sold) unit.Status = SerialStatus.InService;
                db.SerialEvents.Add(new SerialEvent
                {
                    SerialUnitId = unit.Id, Type = SerialEventType.ServiceCaseOpened, UserId = by.Id,
                    Detail = $"{c.No}: {c.Fault} · {warrantyNote}"
                });
            }
            db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Servis kaydı açıldı",
                Detail = $"{c.No} {c.ProductName} {c.Serial} · {customerName}" });
            // Everything is saved in one SaveChangesAsync; if anything throws before CommitAsync,
            // the transaction is disposed without being committed.
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return c;
        }
        finally { TradeLedger.Gate.Release(); }
    }

    /// <summary>Durum değiştir. <see cref="ServiceStatus.SentToSupplier"/> kendi yoludur; burada değil.</summary>
    public async Task ChangeStatusAsync(Guid caseId, ServiceStatus status, string? note, SessionUser by)
    {
        TradeLedger.Require(by, Permission.ServiceCases, "Servis kaydı yetkiniz yok.");
        // This path neither takes the gate nor opens an explicit transaction; all changes go out
        // in the single SaveChangesAsync at the end.
        await using var db = Db.CreateDbContext();
        var c = await db.ServiceCases.FirstOrDefaultAsync(x => x.Id == caseId)
            ?? throw new PosException("Servis kaydı bulunamadı.");
        // Only Closed cases are frozen. A DeliveredToCustomer case can still be moved again.
        if (c.Status == ServiceStatus.Closed) throw new PosException("Kapanmış kayıt değiştirilemez.");
        // SentToSupplier is set only by ShipAsync, which also writes the shipment line and the stock
        // change.
        if (status == ServiceStatus.SentToSupplier) throw new PosException("Tedarikçiye gönderim, gönderim belgesiyle yapılır.");
        // Any status other than SentToSupplier is accepted from any non-closed state, including a
        // move back to Received or AtService.
        c.Status = status;
        db.ServiceCaseEvents.Add(new ServiceCaseEvent { CaseId = c.Id, Status = status, UserId = by.Id, Note = note?.Trim() });

        if (status is ServiceStatus.DeliveredToCustomer or ServiceStatus.Closed)
        {
            var uid = c.SerialUnitId;
            // A case without a serial unit leaves u null, and only the case status, event and
            // audit are written.
            var u = uid is Guid x2 ? await db.SerialUnits.FirstOrDefaultAsync(x => x.Id == x2) : null;
            // A unit still on an open shipment line stays with the supplier until ShipmentReturnAsync.
            var onShipment = u != null && u.Status == SerialStatus.AtSupplier && await db.SupplierShipmentLines
                .Where(l => l.ServiceCaseId == c.Id && l.ReturnedAt == null)
                .Join(db.SupplierShipments.Where(s => s.Status != ShipmentStatus.Cancelled),
                    l => l.ShipmentId, s => s.Id, (l, s) => l.ServiceCaseId)
                .AnyAsync();
            // The unit goes back to Sold only if it is InService or AtSupplier, is not on an open
            // shipment line, and has not been replaced. A unit that ReplaceAsync has replaced
            // keeps its status (for example Scrapped).
            if (u != null && !onShipment && u.Status is SerialStatus.InService or SerialStatus.AtSupplier && u.ReplacedBySerialUnitId == null)
            {
                u.Status = SerialStatus.Sold;
                db.SerialEvents.Add(new SerialEvent { SerialUnitId = u.Id, Type = SerialEventType.ServiceOut,
                    UserId = by.Id, Detail = $"{c.No}: müşteriye teslim edildi" });
            }
        }
        // ClosedAt is set only on Closed. DeliveredToCustomer leaves it empty.
        if (status == ServiceStatus.Closed) c.ClosedAt = DateTime.UtcNow;
        // The audit detail shows the case number, the display name of the status and, when one is
        // given, the trimmed note.
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Servis durumu",
            Detail = $"{c.No}: {TradeNames.Service(status)}{(string.IsNullOrWhiteSpace(note) ? "" : " · " + note.Trim())}" });
        await db.SaveChangesAsync();
    }

    // ─── Tedarikçiye gönderim ──────────────────────────────────────────

    /// <summary>
    /// Kutudaki kayıtlar toplu gönderilir: her satıra o anki tedarikçi, doğrudan alınmış
    /// ürünse seriden, kalan istisnasız seçili tedarikçiye yazılır.
    /// </summary>
    public async Task<SupplierShipment> ShipAsync(Guid supplierId, IReadOnlyList<Guid> caseIds,
        string? carrier, string? trackingNo, SessionUser by)
    {
        TradeLedger.Require(by, Permission.ServiceCases, "Servis kaydı yetkiniz yok.");
        // An empty selection is rejected before the gate is taken.
        if (caseIds.Count == 0) throw new PosException("Gönderilecek servis kaydı seçin.");
        await TradeLedger.Gate.WaitAsync();
        try
        {
            await using var db = Db.CreateDbContext();
            await using var tx = await db.Database.BeginTransactionAsync();
            var sup = await db.Accounts.FirstOrDefaultAsync(a => a.Id == supplierId)
                ?? throw new PosException("Tedarikçi bulunamadı.");
            var cases = await db.ServiceCases.Where(c => caseIds.Contains(c.Id)).ToListAsync();
            // Ids are compared after Distinct, so a repeated id is accepted. For [A, A, B] with
            // both cases found, 2 equals 2 and the batch goes on; one unknown id makes the counts
            // differ.
            if (cases.Count != caseIds.Distinct().Count()) throw new PosException("Servis kaydı bulunamadı.");
            // Zaten bir gönderimde olan kayıt ikinci kez gönderilemez.
            var busy = await db.SupplierShipmentLines
                .Where(l => caseIds.Contains(l.ServiceCaseId) && l.ReturnedAt == null)
                .Join(db.SupplierShipments.Where(s => s.Status != ShipmentStatus.Cancelled),
                    l => l.ShipmentId, s => s.Id, (l, s) => l.ServiceCaseId)
                .ToListAsync();
            // Lines on cancelled shipments are ignored by the join, so a case whose earlier
            // shipment was cancelled can be shipped again.
            if (busy.Count > 0) throw new PosException("Seçilen kayıtlardan biri zaten tedarikçide.");

            // The shipment number comes from NextNoAsync with the "GRS" prefix.
            var shipment = new SupplierShipment
            {
                No = await TradeLedger.NextNoAsync(db, "GRS", x => x.SupplierShipments.Select(s => s.No)),
                SupplierAccountId = sup.Id,
                Carrier = carrier?.Trim(), TrackingNo = trackingNo?.Trim(), UserId = by.Id
            };
            // Checks run inside the loop, but a throw on a later case still leaves the earlier
            // cases unsaved, because SaveChangesAsync is only reached after the loop.
            foreach (var c in cases)
            {
                if (c.Status is ServiceStatus.DeliveredToCustomer or ServiceStatus.Closed)
                    throw new PosException($"{c.No} kapanmış; gönderilemez.");
                // A case already tied to another supplier blocks the whole batch; a case with no
                // supplier yet is tied to this one on the next line.
                if (c.SupplierAccountId is Guid existing && existing != sup.Id)
                    throw new PosException($"{c.No}: ürün başka bir tedarikçiden alınmış; bu tedarikçiye gönderilemez.");
                c.SupplierAccountId ??= sup.Id;
                c.Status = ServiceStatus.SentToSupplier;
                // Each case becomes one line on the new shipment, with ReturnedAt left empty until
                // ShipmentReturnAsync fills it.
                shipment.Lines.Add(new SupplierShipmentLine { ShipmentId = shipment.Id, ServiceCaseId = c.Id });
                db.ServiceCaseEvents.Add(new ServiceCaseEvent { CaseId = c.Id, Status = ServiceStatus.SentToSupplier,
                    UserId = by.Id, Note = $"{shipment.No} ile {sup.Name}'e gönderildi"
                        + (shipment.TrackingNo == null ? "" : $" · takip {shipment.TrackingNo}") });

                // Each case's serial unit is loaded one by one; a case without a unit, or whose
                // unit is missing, only gets its case-level changes.
                if (c.SerialUnitId is Guid uid && await db.SerialUnits.FirstOrDefaultAsync(x => x.Id == uid) is SerialUnit u)
                {
                    // Elimizden çıktı: stoktan düş, kartı boşta kal.
                    if (u.Status == SerialStatus.InStock)
                    {
                        var prod = await db.Products.FirstAsync(x => x.Id == u.ProductId);
                        // Only InStock units counted in stock are deducted; Sold or InService
                        // units belong to the customer, so stock is left alone. The movement's
                        // Reason carries the shipment number that ShipmentReturnAsync later
                        // searches for.
                        prod.Stock -= 1;
                        db.StockMovements.Add(new StockMovement { ProductId = prod.Id, Quantity = -1,
                            Type = StockMovementType.ServiceOut, UserId = by.Id,
                            AccountId = sup.Id, SerialUnitId = u.Id,
                            Reason = $"Garanti gönderimi {shipment.No} ({c.No})" });
                    }
                    // Every found unit becomes AtSupplier whatever it was before, which is what
                    // ChangeStatusAsync and ShipmentReturnAsync later test for.
                    u.Status = SerialStatus.AtSupplier;
                    db.SerialEvents.Add(new SerialEvent { SerialUnitId = u.Id, Type = SerialEventType.SentToSupplier,
                        UserId = by.Id, Detail = $"{shipment.No} → {sup.Name}" + (shipment.TrackingNo == null ? "" : $" · takip {shipment.TrackingNo}") });
                }
            }
            // The shipment is added after the loop; its lines are saved through its Lines
            // collection.
            db.SupplierShipments.Add(shipment);
            db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Tedarikçiye garanti gönderimi",
                Detail = $"{shipment.No} {sup.Name}: {cases.Count} ürün" });
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return shipment;
        }
        finally { TradeLedger.Gate.Release(); }
    }

    /// <summary>
    /// Loads every account name into a map, then the 300 most recent shipments by ShippedAt. Each
    /// row has the supplier name ("?" if unknown), the line count and how many lines are returned.
    /// </summary>
    public async Task<List<ShipmentRow>> ShipmentsAsync()
    {
        await using var db = Db.CreateDbContext();
        var names = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Name);
        var list = await db.SupplierShipments.AsNoTracking().Include(s => s.Lines)
            .OrderByDescending(s => s.ShippedAt).Take(300).ToListAsync();
        return list.Select(s => new ShipmentRow(s.Id, s.No, s.ShippedAt,
            names.GetValueOrDefault(s.SupplierAccountId, "?"), s.Carrier, s.TrackingNo,
            s.Status, s.Lines.Count, s.Lines.Count(l => l.ReturnedAt != null))).ToList();
    }

    /// <summary>Tedarikçi cevabını işle: onarıldı / yenisi / değiştirildi / reddedildi.</summary>
    public async Task ShipmentReturnAsync(Guid shipmentId, Guid caseId, string result, SessionUser by)
    {
        TradeLedger.Require(by, Permission.ServiceCases, "Servis kaydı yetkiniz yok.");
        if (string.IsNullOrWhiteSpace(result)) throw new PosException("Tedarikçi cevabını / sonucu yazın.");
        await TradeLedger.Gate.WaitAsync();
        try
        {
            await using var db = Db.CreateDbContext();
            await using var tx = await db.Database.BeginTransactionAsync();
            var sh = await db.SupplierShipments.Include(s => s.Lines).FirstOrDefaultAsync(s => s.Id == shipmentId)
                ?? throw new PosException("Gönderim bulunamadı.");
            // The case must be on this shipment's own lines; a case on some other shipment gives
            // this error.
            var line = sh.Lines.FirstOrDefault(l => l.ServiceCaseId == caseId)
                ?? throw new PosException("Bu kayıt bu gönderimde değil.");
            // Each line can be returned only once; a second call for the same case is rejected.
            if (line.ReturnedAt != null) throw new PosException("Bu ürün zaten teslim alındı.");
            line.ReturnedAt = DateTime.UtcNow;
            line.Result = result.Trim();
            // The line just stamped counts in this check. With three lines and this being the
            // first return, the result is PartiallyReturned; the third return makes it Returned.
            sh.Status = sh.Lines.All(l => l.ReturnedAt != null) ? ShipmentStatus.Returned : ShipmentStatus.PartiallyReturned;

            // FirstAsync assumes the case behind a shipment line still exists.
            var c = await db.ServiceCases.FirstAsync(x => x.Id == caseId);
            // The case becomes AtService whatever the supplier's result was. The result text is
            // kept on the line and in the event.
            c.Status = ServiceStatus.AtService;
            db.ServiceCaseEvents.Add(new ServiceCaseEvent { CaseId = c.Id, Status = ServiceStatus.AtService, UserId = by.Id,
                Note = $"Tedarikçiden döndü ({sh.No}): {result.Trim()}" });

            // Döndüğü yer: tedarikçi elindeyken stoktan çıkmış olabilir — onu geri koy.
            var uid = c.SerialUnitId;
            var u = uid is Guid x2 ? await db.SerialUnits.FirstOrDefaultAsync(x => x.Id == x2) : null;
            // Only a unit still AtSupplier is touched; a unit already moved by ChangeStatusAsync
            // or a replacement keeps its status.
            if (u != null && u.Status == SerialStatus.AtSupplier)
            {
                // Matches a ServiceOut movement for this unit whose Reason contains this
                // shipment's number, as written by ShipAsync. So stock is restored only if the
                // unit left stock on this very shipment; otherwise the unit is the customer's and
                // goes back to InService.
                var fromThis = await db.StockMovements.AnyAsync(m => m.SerialUnitId == u.Id
                    && m.Type == StockMovementType.ServiceOut && m.Reason!.Contains(sh.No));
                if (fromThis)
                {
                    var prod = await db.Products.FirstAsync(x => x.Id == u.ProductId);
                    prod.Stock += 1;
                    u.Status = SerialStatus.InStock;
                    db.StockMovements.Add(new StockMovement { ProductId = prod.Id, Quantity = 1,
                        Type = StockMovementType.ServiceBack, UserId = by.Id, AccountId = sh.SupplierAccountId,
                        SerialUnitId = u.Id, Reason = $"Garantiden dönüş {sh.No} ({c.No})" });
                }
                else u.Status = SerialStatus.InService;
                db.SerialEvents.Add(new SerialEvent { SerialUnitId = u.Id, Type = SerialEventType.BackFromSupplier,
                    UserId = by.Id, Detail = $"{sh.No}: {result.Trim()}" });
            }
            // Replies build up across returns, joined by " · ", with an empty previous value
            // skipped. A first reply gives "SRV…: result"; the next adds " · SRV…: result".
            sh.SupplierResponse = string.Join(" · ", new[] { sh.SupplierResponse, $"{c.No}: {result.Trim()}" }
                .Where(x => !string.IsNullOrEmpty(x)));
            await db.SaveChangesAsync();
            await tx.CommitAsync();
        }
        finally { TradeLedger.Gate.Release(); }
    }

    /// <summary>Garanti değişimi: müşterinin serisi yerine stoktaki aynı ürünün başka bir serisi verilir.</summary>
    public async Task<string> ReplaceAsync(Guid caseId, Guid newUnitId, string? note, SessionUser by)
    {
        TradeLedger.Require(by, Permission.ServiceCases, "Servis kaydı yetkiniz yok.");
        await TradeLedger.Gate.WaitAsync();
        try
        {
            await using var db = Db.CreateDbContext();
            await using var tx = await db.Database.BeginTransactionAsync();

            var c = await db.ServiceCases.FirstOrDefaultAsync(x => x.Id == caseId)
                ?? throw new PosException("Servis kaydı bulunamadı.");
            // Replacement works only on a case linked to a serial unit; an unserialized case is
            // rejected here.
            if (c.SerialUnitId is not Guid oldId) throw new PosException("Seri kaydı olmayan üründe değişim seriyle yapılamaz.");
            var old = await db.SerialUnits.FirstAsync(x => x.Id == oldId);
            var nu = await db.SerialUnits.FirstOrDefaultAsync(x => x.Id == newUnitId)
                ?? throw new PosException("Yeni seri bulunamadı.");
            // The new unit must be a different, in-stock serial of the same product; each check
            // fails with its own message.
            if (nu.Id == old.Id) throw new PosException("Yeni seri eskisiyle aynı olamaz.");
            if (nu.ProductId != old.ProductId) throw new PosException("Değişim aynı ürünün başka bir serisiyle yapılır.");
            if (nu.Status != SerialStatus.InStock) throw new PosException($"{nu.Serial} stokta değil.");

            var product = await db.Products.FirstAsync(x => x.Id == nu.ProductId);
            var now = DateTime.UtcNow;
            // Aynı ürünten verilen değişim kendi garantisini baştan alır; eskisi varsa uzun olanı devam eder.
            var newEnd = product.WarrantyMonths > 0 ? now.AddMonths(product.WarrantyMonths) : (DateTime?)null;
            // When both ends are null, DefaultIfEmpty gives default(DateTime), which is turned
            // back into null below. For example, an old end three months away and a 24-month
            // product give now plus 24 months.
            var end = new[] { old.WarrantyEnd, newEnd }.Where(x => x.HasValue).Select(x => x!.Value).DefaultIfEmpty().Max();

            nu.Status = SerialStatus.Sold;
            // The new unit takes over the old unit's customer, or else the case's customer, plus
            // its sale links, so warranty lookups still find the original sale.
            nu.CustomerAccountId = old.CustomerAccountId ?? c.CustomerAccountId;   // garanti cari bağlı kalsın
            nu.SaleId = old.SaleId; nu.SaleLineId = old.SaleLineId; nu.SaleDocumentId = old.SaleDocumentId;
            nu.SoldAt = now; nu.SoldByUserId = by.Id;
            nu.WarrantyStart = now; nu.WarrantyEnd = end == default ? null : end;
            // The two units point at each other; ChangeStatusAsync checks ReplacedBySerialUnitId
            // so that the old unit is not set back to Sold.
            nu.ReplacesSerialUnitId = old.Id;
            old.ReplacedBySerialUnitId = nu.Id;
            // Only Sold or InService old units are scrapped; an old unit AtSupplier or in another
            // status keeps it.
            if (old.Status is SerialStatus.Sold or SerialStatus.InService) old.Status = SerialStatus.Scrapped;

            db.SerialEvents.Add(new SerialEvent { SerialUnitId = old.Id, Type = SerialEventType.ExchangedIn, UserId = by.Id,
                Detail = $"{c.No}: yerine {nu.Serial} verildi · {note?.Trim()}" });
            db.SerialEvents.Add(new SerialEvent { SerialUnitId = nu.Id, Type = SerialEventType.ExchangedOut, UserId = by.Id,
                WarrantyStart = nu.WarrantyStart, WarrantyEnd = nu.WarrantyEnd,
                Detail = $"{c.No}: {old.Serial} yerine müşteriye verildi · {note?.Trim()}" });
            // The new unit leaves stock as a StockOut movement charged to the customer; the old
            // unit is not added back to stock.
            product.Stock -= 1;
            db.StockMovements.Add(new StockMovement { ProductId = product.Id, Quantity = -1,
                Type = StockMovementType.StockOut, UserId = by.Id,
                AccountId = nu.CustomerAccountId, SerialUnitId = nu.Id,
                Reason = $"Garanti değişimi {c.No}: {old.Serial} → {nu.Serial}" });

            // The case records which serial replaced the customer's unit.
            c.ReplacementSerialUnitId = nu.Id;
            // ReplacementApproved is neither Closed nor DeliveredToCustomer, so the case still counts as open in
            // OpenAsync and ListAsync.
            c.Status = ServiceStatus.ReplacementApproved;
            db.ServiceCaseEvents.Add(new ServiceCaseEvent { CaseId = c.Id, Status = ServiceStatus.ReplacementApproved, UserId = by.Id,
                Note = $"Değişim: {old.Serial} → {nu.Serial}. {note?.Trim()}" });
            db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Garanti değişimi",
                Detail = $"{c.No}: {old.Serial} → {nu.Serial}" });
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            // The returned message names both serials and shows the warranty end as a local
            // dd.MM.yyyy date, or "yok" when there is none.
            return $"Değişim tamamlandı: {old.Serial} geri alındı, {nu.Serial} müşteriye verildi. Garanti bitişi: {(nu.WarrantyEnd is { } wend ? wend.ToLocalTime().ToString("dd.MM.yyyy") : "yok")}.";
        }
        finally { TradeLedger.Gate.Release(); }
    }

    public async Task<List<ServiceCaseRow>> ListAsync(bool onlyOpen, string? text = null)
    {
        await using var db = Db.CreateDbContext();
        // Reads are untracked because the cases are only mapped to rows.
        var q = db.ServiceCases.AsNoTracking().AsQueryable();
        // Open means neither Closed nor DeliveredToCustomer, the same rule OpenAsync uses.
        if (onlyOpen) q = q.Where(c => c.Status != ServiceStatus.Closed && c.Status != ServiceStatus.DeliveredToCustomer);
        // The text is matched as a substring of the number, product name or customer name, or
        // exactly against the upper-cased stored serial compared with its Key form.
        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = text.Trim(); var key = CalleLix.Domain.SerialUnit.Key(t);
            q = q.Where(c => c.No.Contains(t) || c.ProductName.Contains(t) || c.CustomerName.Contains(t)
                || (c.Serial != null && c.Serial.ToUpper() == key));
        }
        // At most 500 cases, newest intake first, are loaded before account names and open lines
        // are joined in memory.
        var cases = await q.OrderByDescending(c => c.ReceivedAt).Take(500).ToListAsync();
        var names = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Name);
        // Collects every unreturned shipment line with its shipment number; the row's last field
        // is the first such number for the case, or null.
        var open = await db.SupplierShipmentLines.AsNoTracking().Where(l => l.ReturnedAt == null)
            .Join(db.SupplierShipments, l => l.ShipmentId, s => s.Id, (l, s) => new { l.ServiceCaseId, s.No })
            .ToListAsync();
        // The supplier name is looked up only when the case has a supplier; an unknown id gives
        // null.
        return cases.Select(c => new ServiceCaseRow(c.Id, c.No, c.ReceivedAt, c.ProductName, c.Serial, c.CustomerName,
            c.Status, c.UnderWarranty, c.SupplierAccountId == null ? null : names.GetValueOrDefault(c.SupplierAccountId.Value),
            open.FirstOrDefault(o => o.ServiceCaseId == c.Id)?.No)).ToList();
    }

    /// <summary>
    /// Returns the case untracked, with its events sorted by At, or null if the id is unknown.
    /// </summary>
    public async Task<ServiceCase?> GetAsync(Guid id)
    {
        await using var db = Db.CreateDbContext();
        return await db.ServiceCases.AsNoTracking().Include(c => c.Events.OrderBy(e => e.At))
            .FirstOrDefaultAsync(c => c.Id == id);
    }
}
