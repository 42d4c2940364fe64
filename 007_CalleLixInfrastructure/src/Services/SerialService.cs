/*
 * Tracks individual serial-numbered units of a product from stock entry through sale selection,
 * service, delivery-date correction, scrapping and exchange, and provides lookups and a warranty
 * report. Each public method opens its own short-lived context from the factory. Methods that
 * change stock counts or several rows together wrap the work in a transaction. Every state change
 * on a unit also adds a SerialEvent row, and BuildAsync reads these back newest-first, with user
 * names, to show the unit's history. Within this class a unit moves between InService and Sold,
 * from Sold or InService to Returned when exchanged, from InStock to Sold as the replacement, and
 * from InStock or Returned to Scrapped.
 */
using Microsoft.EntityFrameworkCore;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;

namespace CalleLix.Infrastructure.Services;

/// <summary>Seri numarası + garanti: toplu stok girişi, satışta seri seçimi, yaşam döngüsü, servis, hurda ve takip ekranı.</summary>
public sealed class SerialService : ISerialService
{
    /// <summary>
    /// Factory rather than a shared context, so every call gets a fresh change tracker and nothing
    /// tracked carries over between calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _db;
    /// <summary>
    /// Optional gate; when it is null, RequireModule never throws and WarrantyModuleOn is true.
    /// </summary>
    private readonly ILicenseGate? _license;

    public SerialService(IDbContextFactory<PosDbContext> f, ILicenseGate? license = null) { _db = f; _license = license; }

    /// <summary>
    /// Only StockInAsync calls this, so lookups, service, delivery-date, scrap and exchange
    /// operations run even without the "serial" module.
    /// </summary>
    private void RequireModule()
    {
        if (_license is not null && !_license.HasModule("serial"))
            throw new PosException("Lisansınız Seri Numarası Takibi modülünü içermiyor.");
    }

    /// <summary>
    /// Consulted only when warranty dates are recomputed (SetDeliveryDateAsync and ExchangeAsync);
    /// with no gate, warranty counts as enabled.
    /// </summary>
    private bool WarrantyModuleOn => _license is null || _license.HasModule("warranty");

    // ─────────────────────────────────────────────── GİRİŞ

    public async Task<int> StockInAsync(Guid productId, IReadOnlyList<string> serials, string? note, SessionUser by)
    {
        RequireModule();
        if (!by.Can(Permission.StockChange)) throw new PosException("Stok değiştirme yetkiniz yok.");
        // Nulls become empty strings and blanks are dropped, so input [" A1 ", "", null] yields
        // ["A1"]; the 64-character limit below applies to the trimmed text.
        var clean = serials.Select(s => (s ?? "").Trim()).Where(s => s.Length > 0).ToList();
        if (clean.Count == 0) throw new PosException("En az bir seri numarası girin.");
        if (clean.Any(s => s.Length > 64)) throw new PosException("Seri numarası en fazla 64 karakter olabilir.");
        // Duplicates are judged by the normalized SerialUnit.Key, not the raw text, so two entries
        // that normalize to the same key are rejected; the message quotes the first raw entry of
        // that group.
        var dup = clean.GroupBy(SerialUnit.Key).FirstOrDefault(g => g.Count() > 1);
        if (dup is not null) throw new PosException($"{dup.First()} seri numarası listede birden fazla kez var.");

        // The transaction spans the existence check and the inserts; if saving throws, Commit is
        // never reached and disposing the transaction discards the batch.
        await using var db = _db.CreateDbContext();
        await using var tx = await db.Database.BeginTransactionAsync();
        var p = await db.Products.FindAsync(productId) ?? throw new PosException("Ürün bulunamadı.");
        if (!p.TrackSerial) throw new PosException($"“{p.Name}” için seri takibi açık değil. Önce ürün kartından açın.");

        // Ön kontrol: girilenlerden sistemde zaten olan var mı (geri uyarı için aynı mesaj)
        var keys = clean.Select(SerialUnit.Key).ToList();
        // The check is limited to this product, so the same serial may exist under another
        // product; ResolveScanAsync reports that case as ambiguous when more than one of them is
        // in stock.
        var existing = await db.SerialUnits.AsNoTracking()
            .Where(u => u.ProductId == productId && keys.Contains(u.SerialKey)).Select(u => u.Serial).ToListAsync();
        // Up to five clashing serials are listed, with "…" when there are more, and the whole
        // batch is refused instead of saving the rest.
        if (existing.Count > 0)
            throw new PosException($"Bu seri numaraları “{p.Name}” için zaten kayıtlı: {string.Join(", ", existing.Take(5))}"
                                   + (existing.Count > 5 ? "…" : "") + ". Hiçbiri kaydedilmedi.");

        foreach (var s in clean)
        {
            var u = new SerialUnit { ProductId = productId, Serial = s, SerialKey = SerialUnit.Key(s), StockInUserId = by.Id };
            db.SerialUnits.Add(u);
            // One StockIn event per unit; a non-blank note is stored as "Stok girişi: note", a
            // form that EventText later shortens.
            db.SerialEvents.Add(new SerialEvent { SerialUnitId = u.Id, Type = SerialEventType.StockIn, UserId = by.Id,
                Detail = string.IsNullOrWhiteSpace(note) ? "Stok girişi" : "Stok girişi: " + note!.Trim() });
        }
        // The product total and a single movement both reflect the batch size; for example, three
        // serials add 3 to Stock and one movement with Quantity 3.
        p.Stock += clean.Count;
        db.StockMovements.Add(new StockMovement { ProductId = productId, Quantity = clean.Count, Type = StockMovementType.StockIn,
            UserId = by.Id, Reason = $"Seri numaralı giriş ({clean.Count} adet)" + (string.IsNullOrWhiteSpace(note) ? "" : ": " + note!.Trim()) });
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Seri stok girişi", Detail = $"{p.Name}: {clean.Count} adet ({string.Join(", ", clean.Take(5))}{(clean.Count > 5 ? "…" : "")})" });
        // All units, events, the stock change, the movement and the audit row are written in one
        // save, so a conflict leaves none of them stored.
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException)   // tekil indeks — paralel işlemle çakışma
        { throw new PosException("Seri numaralarından biri az önce başka bir işlemle kaydedildi. Listeyi kontrol edip yeniden deneyin."); }
        await tx.CommitAsync();
        // Returns the number of units created, which equals the number of cleaned serials.
        return clean.Count;
    }

    // ─────────────────────────────────────────────── SATIŞ SEÇİMİ

    public async Task<List<SerialPick>> AvailableAsync(Guid productId)
    {
        await using var db = _db.CreateDbContext();
        // Only InStock units of this product are returned, oldest first and then by serial, so the
        // first pick is the earliest-received unit.
        var units = await db.SerialUnits.AsNoTracking()
            .Where(u => u.ProductId == productId && u.Status == SerialStatus.InStock)
            .OrderBy(u => u.CreatedAt).ThenBy(u => u.Serial).ToListAsync();
        return units.Select(u => new SerialPick(u.Id, u.Serial, Time.Local(u.CreatedAt))).ToList();
    }

    /// <summary>Tarayıcı/“seri:” kodundan çözümleme (tek seferlik, takip modülü olmasada çalışır).</summary>
    public async Task<(Product Product, SerialPick Pick, string? Message)> ResolveScanAsync(string code)
    {
        // Keys shorter than three characters are not treated as serials; an all-null tuple means
        // "not a serial", while a tuple carrying only a message means "a serial was found but
        // cannot be sold".
        var key = SerialUnit.Key(code);
        if (key.Length < 3) return (null!, null!, null!);
        await using var db = _db.CreateDbContext();
        // Exact key match across all products, including units that are sold or scrapped, so the
        // messages below can explain why a known serial is unusable.
        var hits = await db.SerialUnits.AsNoTracking().Where(u => u.SerialKey == key).ToListAsync();
        if (hits.Count == 0) return (null!, null!, null!);
        var inStock = hits.Where(u => u.Status == SerialStatus.InStock).ToList();
        // An in-stock key that exists under several products cannot be resolved automatically, so
        // the user must pick the product by hand.
        if (inStock.Count > 1)
            return (null!, null!, $"{code.Trim()} seri numarası birden fazla üründe stokta kayıtlı. Ürünü listeden seçip seriyi işaretleyin.");
        // When no match is in stock, the message reports the status of the first match only.
        if (inStock.Count == 0)
            return (null!, null!, $"{hits[0].Serial} seri numaralı ürün stokta değil ({SerialRules.StatusText(hits[0].Status)}). Geçmişi için Seri ekranından sorgulayın.");
        var u = inStock[0];
        var p = await db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == u.ProductId);
        // An in-stock unit whose product is missing or inactive is refused rather than offered for
        // sale.
        if (p is null || !p.IsActive) return (null!, null!, $"{u.Serial} seri numarasının ürünü pasif veya bulunamadı.");
        return (p, new SerialPick(u.Id, u.Serial, Time.Local(u.CreatedAt)), null);
    }

    // ─────────────────────────────────────────────── DETAY / SORGULAMA

    /// <summary>Tam seri numarası ile dener; bulamazsa parçalı (içerir) arama yapar.</summary>
    public async Task<List<SerialInfo>> FindAsync(string text)
    {
        // An input that normalizes to an empty key returns an empty list without querying.
        var key = SerialUnit.Key(text);
        if (key.Length == 0) return new();
        await using var db = _db.CreateDbContext();
        var list = await db.SerialUnits.AsNoTracking().Where(u => u.SerialKey == key).ToListAsync();
        // The substring fallback runs only when there is no exact match and the key has at least
        // two characters; it returns at most 50 units ordered by key, for example every key
        // containing "AB".
        if (list.Count == 0 && key.Length >= 2)
            list = await db.SerialUnits.AsNoTracking().Where(u => u.SerialKey.Contains(key))
                .OrderBy(u => u.SerialKey).Take(50).ToListAsync();
        var res = new List<SerialInfo>();
        // Units are built one after another because a single DbContext cannot run overlapping
        // queries.
        foreach (var u in list) res.Add(await BuildAsync(db, u));
        return res;
    }

    public async Task<SerialInfo?> GetAsync(Guid id)
    {
        await using var db = _db.CreateDbContext();
        var u = await db.SerialUnits.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        // Returns null for an unknown id instead of throwing.
        return u is null ? null : await BuildAsync(db, u);
    }

    /// <summary>
    /// Any type not listed, such as Scrapped, falls to the scrap label. &amp;&amp; binds tighter
    /// than ||, so the detail is omitted only when it is blank or is the plain stock-in default;
    /// otherwise the "Stok girişi: " prefix is removed, and "Stok girişi: Depo A" renders as "Stok
    /// girişi — Depo A".
    /// </summary>
    private static string EventText(SerialEvent e)
        => (e.Type switch { SerialEventType.StockIn => "Stok girişi", SerialEventType.Sold => "Satış", SerialEventType.Refunded => "İade",
                            SerialEventType.SaleCancelled => "Satış iptali", SerialEventType.ServiceIn => "Servise alındı",
                            SerialEventType.ServiceOut => "Servisten döndü", SerialEventType.ServiceNote => "Servis notu",
                            SerialEventType.DeliveryDate => "Teslim tarihi",
                            SerialEventType.ExchangedIn => "Değişim (geri alındı)",
                            SerialEventType.ExchangedOut => "Değişim (müşteriye verildi)",
                            _ => "Hurdaya ayrıldı" })
           + (string.IsNullOrWhiteSpace(e.Detail) || e.Type == SerialEventType.StockIn && e.Detail == "Stok girişi" ? "" : " — " + e.Detail!.Replace("Stok girişi: ", ""));

    private static async Task<SerialInfo> BuildAsync(PosDbContext db, SerialUnit u)
    {
        // Uses "?" as the name when the product row no longer exists.
        var p = await db.Products.AsNoTracking().Where(x => x.Id == u.ProductId).Select(x => x.Name).FirstOrDefaultAsync() ?? "?";
        // Loads the whole user table into a dictionary once per unit so that stock-in, sale and
        // event user ids can be turned into display names.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.DisplayName);
        var evRows = await db.SerialEvents.AsNoTracking().Where(e => e.SerialUnitId == u.Id).OrderByDescending(e => e.CreatedAt).ToListAsync();
        long? seq = null; string? receipt = null;
        // The value stored as receipt is the sale's linked account Name, filled only when the sale
        // has an AccountId.
        if (u.SaleId is { } sid)
        {
            var agg = await db.Sales.AsNoTracking().Where(x => x.Id == sid).Select(x => new { x.ReceiptSeq, x.AccountId }).FirstOrDefaultAsync();
            seq = agg?.ReceiptSeq;
            if (agg?.AccountId is { } aid)
                receipt = await db.Accounts.AsNoTracking().Where(a => a.Id == aid).Select(a => a.Name).FirstOrDefaultAsync();
        }
        // Warranty state and day count come from WarrantyMath, evaluated against the current UTC
        // time at the moment of the call.
        var (state, days) = WarrantyMath.State(u.Status, u.WarrantyStart, u.WarrantyEnd, DateTime.UtcNow);
        // Unknown or absent user ids become null names; all timestamps are converted to local time
        // for display.
        return new SerialInfo(u.Id, u.ProductId, p, u.Serial, u.Status, Time.Local(u.CreatedAt),
            u.StockInUserId is { } a2 ? users.GetValueOrDefault(a2) : null,
            u.SaleId, seq, LocalOrNull(u.SoldAt), u.SoldByUserId is { } a3 ? users.GetValueOrDefault(a3) : null, receipt,
            u.DeliveredAt is { } dat ? Time.Local(dat) : null,
            u.WarrantyStart is { } ws ? Time.Local(ws) : null,
            u.WarrantyEnd is { } we ? Time.Local(we) : null, state, days,
            evRows.Select(e => new SerialEventRow(Time.Local(e.CreatedAt), e.Type, EventText(e),
                e.UserId is { } x && users.TryGetValue(x, out var nm) ? nm : null)).ToList());
    }

    /// <summary>Tüm seri listesi (ürün/durum filtresi) — raporlar ekranı için.</summary>
    public async Task<List<SerialListRow>> ListAsync(Guid? productId, SerialStatus? status, int take = 500)
    {
        await using var db = _db.CreateDbContext();
        IQueryable<SerialUnit> q = db.SerialUnits.AsNoTracking();
        if (productId is { } pid) q = q.Where(u => u.ProductId == pid);
        if (status is { } st) q = q.Where(u => u.Status == st);
        // Both filters are optional; results are newest first and capped at take, 500 by default.
        var units = await q.OrderByDescending(u => u.CreatedAt).Take(take).ToListAsync();
        // Names are loaded for every serial-tracked product plus every product referenced by the
        // loaded units, so units of products whose tracking was later switched off still get a
        // name; any other id shows "?".
        var names = await db.Products.AsNoTracking()
            .Where(p => p.TrackSerial || units.Select(u => u.ProductId).Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);
        return units.Select(u => new SerialListRow(u.Id, names.GetValueOrDefault(u.ProductId, "?"), u.Serial, u.Status,
            Time.Local(u.CreatedAt), u.SoldAt is { } sa ? Time.Local(sa) : null,
            u.WarrantyEnd is { } we ? Time.Local(we) : null)).ToList();
    }

    // ─────────────────────────────────────────────── YAŞAM DÖNGÜSÜ DIŞI İŞLEMLER

    private static void RequireManage(SessionUser by)
    {
        // Service, delivery-date, scrap and exchange operations all require SerialManage, which is
        // checked separately from StockChange.
        if (!by.Can(Permission.SerialManage)) throw new PosException("Seri/garanti kaydını düzenleme yetkiniz yok.");
    }

    /// <summary>
    /// A note is required for every action; any action other than send or return only adds a
    /// ServiceNote event and leaves the status unchanged.
    /// </summary>
    public async Task ServiceAsync(Guid id, ServiceAction action, string note, SessionUser by)
    {
        RequireManage(by);
        if (string.IsNullOrWhiteSpace(note)) throw new PosException("Servis açıklaması gerekli.");
        await using var db = _db.CreateDbContext();
        var u = await db.SerialUnits.FirstOrDefaultAsync(x => x.Id == id) ?? throw new PosException("Seri kaydı bulunamadı.");
        var t = SerialEventType.ServiceNote;
        if (action == ServiceAction.SendToService)
        {
            // Only a Sold unit can enter service, which rules out in-stock, returned or scrapped
            // units.
            if (u.Status != SerialStatus.Sold) throw new PosException($"Yalnızca satılmış ürün servise alınabilir (durum: {SerialRules.StatusText(u.Status)}).");
            u.Status = SerialStatus.InService; t = SerialEventType.ServiceIn;
        }
        else if (action == ServiceAction.ReturnFromService)
        {
            // Returning from service restores Sold, so a unit moves back and forth only between
            // these two states.
            if (u.Status != SerialStatus.InService) throw new PosException("Ürün serviste görünmüyor.");
            u.Status = SerialStatus.Sold; t = SerialEventType.ServiceOut;
        }
        // The status change and the event are saved together in one call, with no explicit
        // transaction.
        db.SerialEvents.Add(new SerialEvent { SerialUnitId = u.Id, Type = t, UserId = by.Id, SaleId = u.SaleId, Detail = note.Trim() });
        await db.SaveChangesAsync();
    }

    /// <summary>Satışta (bilgi kondu) hesaplanan teslim tarihini düzeltir / sonradan girer.
    /// Garanti bu tarihten yeniden hesaplanır (aynı kural), başlangıç/bitiş de güncellenir.</summary>
    public async Task SetDeliveryDateAsync(Guid id, DateTime deliveredLocalDate, SessionUser by)
    {
        RequireManage(by);
        await using var db = _db.CreateDbContext();
        var u = await db.SerialUnits.FirstOrDefaultAsync(x => x.Id == id) ?? throw new PosException("Seri kaydı bulunamadı.");
        // Both Sold and InService units qualify, and a recorded SoldAt is required because the
        // range check below is based on it.
        if (u.Status is not (SerialStatus.Sold or SerialStatus.InService) || u.SoldAt is not { } sold)
            throw new PosException("Teslim tarihi yalnızca satılmış ürün için girilebilir.");

        // Yerel gün → UTC'de öğlen (TR saatinde her zaman aynı günde kalır; tarihi tutan tek kural).
        var delivered = DateTime.SpecifyKind(deliveredLocalDate.Date.AddHours(12), DateTimeKind.Local).ToUniversalTime();
        // One day of slack before the sale: with a sale on the 10th (UTC), a delivery date of the
        // 9th passes and the 8th is rejected.
        if (delivered.Date < sold.Date.AddDays(-1)) throw new PosException("Teslim tarihi satış tarihinden önce olamaz.");
        // One day of slack into the future, compared against the UTC noon value.
        if (delivered > DateTime.UtcNow.AddDays(1)) throw new PosException("Teslim tarihi gelecekte olamaz.");

        var p = await db.Products.AsNoTracking().FirstAsync(x => x.Id == u.ProductId);
        // The previous end is kept before it is overwritten, so the event detail can show the old
        // and new end dates.
        var prevEnd = u.WarrantyEnd;
        u.DeliveredAt = delivered;
        // When warranty is not tracked for the product or the module is off, DeliveredAt still
        // changes but the existing warranty dates are left as they were.
        var period = (p.TrackWarranty && WarrantyModuleOn) ? WarrantyMath.Period(delivered, p.WarrantyMonths) : null;
        if (period is not null) { u.WarrantyStart = period.Value.Start; u.WarrantyEnd = period.Value.End; }

        // The event stores the resulting warranty dates; the detail reads "dd.MM.yyyy · garanti
        // bitişi old → new", with "—" for a missing old end and no suffix when nothing was
        // recomputed.
        db.SerialEvents.Add(new SerialEvent { SerialUnitId = u.Id, Type = SerialEventType.DeliveryDate, UserId = by.Id,
            SaleId = u.SaleId, WarrantyStart = u.WarrantyStart, WarrantyEnd = u.WarrantyEnd,
            Detail = deliveredLocalDate.ToString("dd.MM.yyyy")
                   + (period is { } pr ? $" · garanti bitişi {LocalOrNull(prevEnd)?.ToString("dd.MM.yyyy") ?? "—"} → {Time.Local(pr.End):dd.MM.yyyy}" : "") });
        await db.SaveChangesAsync();
    }

    public async Task ScrapAsync(Guid id, string reason, SessionUser by)
    {
        RequireManage(by);
        if (string.IsNullOrWhiteSpace(reason)) throw new PosException("Hurda nedeni gerekli.");
        await using var db = _db.CreateDbContext();
        // A transaction is used because scrapping an in-stock unit changes the product stock, adds
        // a movement and updates the unit.
        await using var tx = await db.Database.BeginTransactionAsync();
        var u = await db.SerialUnits.FirstOrDefaultAsync(x => x.Id == id) ?? throw new PosException("Seri kaydı bulunamadı.");
        // Sold or in-service units cannot be scrapped directly.
        if (u.Status is not (SerialStatus.InStock or SerialStatus.Returned))
            throw new PosException($"Yalnızca stoktaki veya iade edilmiş ürün hurdaya ayrılabilir (durum: {SerialRules.StatusText(u.Status)}).");
        // Only in-stock units reduce Stock, by one, with a Damage movement; a Returned unit is not
        // added back to Stock by ExchangeAsync, so scrapping it changes only its status.
        if (u.Status == SerialStatus.InStock)
        {
            var p = await db.Products.FindAsync(u.ProductId);
            // If the product row is missing, the stock adjustment is skipped and the unit is still
            // scrapped.
            if (p is not null)
            {
                p.Stock -= 1;
                db.StockMovements.Add(new StockMovement { ProductId = p.Id, Quantity = -1, Type = StockMovementType.Damage,
                    UserId = by.Id, Reason = $"Hurda (seri {u.Serial}): {reason.Trim()}" });
            }
        }
        u.Status = SerialStatus.Scrapped;
        db.SerialEvents.Add(new SerialEvent { SerialUnitId = u.Id, Type = SerialEventType.Scrapped, UserId = by.Id, Detail = reason.Trim() });
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    // ─────────────────────────────────────────────── SERİ DEĞİŞİMİ

    /// <summary>Garantide arızalanan satılmış ürünü, aynı üründen stoktaki <paramref name="newUnitId"/> serisiyle
    /// atomik olarak değiştirir: eski seri Returned, yeni seri Sold, satış işlemi (fiş) aynı
    /// kalır. <paramref name="restartWarranty"/> işaretliyse değişimin yapıldığı gün üzerinden yeni garanti verilir;
    /// işaretli değilse yeni üründe eski seriden kalan garantinin süresi (varsa) aynen devam eder; eski ürünün
    /// garantisi yoksa (hurda/«garantisiz» ürün) da yeni üründe garanti uygulanmaz. Eski ürün satışta ödendiği
    /// için bu işlemde fiyat farkı/iade para iadesi doğmaz. Yeni serinin satılan ürünle aynı olduğu kontrol edilir.</summary>
    public async Task<string> ExchangeAsync(Guid soldUnitId, Guid newUnitId, string reason, bool restartWarranty, SessionUser by)
    {
        RequireManage(by);
        if (string.IsNullOrWhiteSpace(reason)) throw new PosException("Değişim nedeni gerekli (ör. arızalı ürün).");
        // Choosing the sold unit itself as its replacement is rejected before any database work.
        if (soldUnitId == newUnitId) throw new PosException("Yeni ürün için farklı bir seri seçin.");

        await using var db = _db.CreateDbContext();
        // ExecuteUpdateAsync writes immediately inside this transaction, so if SaveChanges fails
        // later, the claim on the new unit is rolled back along with everything else.
        await using var tx = await db.Database.BeginTransactionAsync();

        var old = await db.SerialUnits.FirstOrDefaultAsync(x => x.Id == soldUnitId) ?? throw new PosException("Seri kaydı bulunamadı.");
        // A unit in service can also be exchanged, but only when it is linked to a sale.
        if (old.Status is not (SerialStatus.Sold or SerialStatus.InService) || old.SaleId is null)
            throw new PosException($"Yalnızca satılmış ürün değiştirilebilir (durum: {SerialRules.StatusText(old.Status)}).");

        var p = await db.Products.FindAsync(old.ProductId) ?? throw new PosException("Ürün bulunamadı.");

        // One timestamp is used for the new unit's SoldAt and, when warranty restarts, for its
        // warranty start.
        var now = DateTime.UtcNow;
        // "Yeniden başlat" işaretliyse ve ürünün garantisi takip ediliyorsa garanti değişim anından yeniden hesaplanır;
        // aksi hâlde eski serinin garanti başlangıç/bitişi yeni seriye aynen aktarılır.
        var period = (restartWarranty && p.TrackWarranty && WarrantyModuleOn)
            ? WarrantyMath.Period(now, p.WarrantyMonths)
            : null;
        var ws = period?.Start ?? old.WarrantyStart;              // hesaplanabildiyse yeni, yoksa eski
        var we = period?.End ?? old.WarrantyEnd;

        // Atomik el değiştirme: yeni serinin hâlâ bu üründe stokta olduğu kontrolü (paralel satış yarışına karşı)
        // koşullu güncellemede yapılır; yeni seri hesaplanan garantiyle Sold olur.
        if (await db.SerialUnits
                .Where(u => u.Id == newUnitId && u.ProductId == old.ProductId && u.Status == SerialStatus.InStock)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(u => u.Status, SerialStatus.Sold)
                    .SetProperty(u => u.SaleId, old.SaleId)
                    .SetProperty(u => u.SaleLineId, old.SaleLineId)
                    .SetProperty(u => u.SoldAt, now)
                    .SetProperty(u => u.SoldByUserId, by.Id)
                    .SetProperty(u => u.DeliveredAt, (DateTime?)null)
                    .SetProperty(u => u.WarrantyStart, (DateTime?)ws)
                    .SetProperty(u => u.WarrantyEnd, (DateTime?)we)) != 1)
            throw new PosException("Seçilen yeni seri bu üründe stokta değil (az önce satılmış olabilir). Başka bir seri seçin.");

        // The row is read back without tracking because the bulk update bypassed the change
        // tracker; this gives the new unit's serial text for the messages.
        var fresh = await db.SerialUnits.AsNoTracking().FirstAsync(u => u.Id == newUnitId);

        // The sale's receipt sequence is shown as six digits in every text below, for example 42
        // becomes "000042".
        var seq = await db.Sales.AsNoTracking().Where(s => s.Id == old.SaleId!.Value).Select(s => s.ReceiptSeq).FirstAsync();

        // The old unit stays linked to the sale but becomes Returned and does not go back to
        // stock.
        old.Status = SerialStatus.Returned;
        // Stock drops by one for the replacement leaving the shelf, and the drop is recorded as a
        // Damage movement naming both serials.
        p.Stock -= 1;
        db.StockMovements.Add(new StockMovement { ProductId = p.Id, Quantity = -1, Type = StockMovementType.Damage,
            UserId = by.Id, Reason = $"Değişim (satış #{seq:D6}): {old.Serial} → {fresh.Serial}" });
        // The sale line keeps serials as a ", "-joined string; only an exact match of the old
        // serial is replaced, so "A1, B2" with B2 exchanged for C3 becomes "A1, C3".
        if (old.SaleLineId is { } lineId && await db.SaleLines.FindAsync(lineId) is { } line && line.Serials is { } ses)
            line.Serials = string.Join(", ", ses.Split(", ").Select(n => n == old.Serial ? fresh.Serial : n));

        var r = reason.Trim();
        // The old unit's event keeps its original warranty dates, while the new unit's event
        // records the copied or restarted dates.
        db.SerialEvents.Add(new SerialEvent { SerialUnitId = old.Id, Type = SerialEventType.ExchangedIn, UserId = by.Id,
            SaleId = old.SaleId, WarrantyStart = old.WarrantyStart, WarrantyEnd = old.WarrantyEnd,
            Detail = $"Satış #{seq:D6}: yerine {fresh.Serial} verildi · {r}" });
        db.SerialEvents.Add(new SerialEvent { SerialUnitId = fresh.Id, Type = SerialEventType.ExchangedOut, UserId = by.Id,
            SaleId = old.SaleId, WarrantyStart = ws, WarrantyEnd = we,
            Detail = $"Satış #{seq:D6}: {old.Serial} yerine verildi · {(period is null ? "eski garanti devam ediyor" : "garanti yeniden başladı")} · {WarrantyBit(we)} · {r}" });
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Seri değişimi", Detail = $"{p.Name}: {old.Serial} → {fresh.Serial} (satış #{seq:D6}) · {r}" });
        // The old unit's status, stock, movement, sale line, both events and the audit row are
        // saved together, and then the transaction is committed along with the earlier conditional
        // update.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        // Returns the serial handed to the customer so the caller can show it.
        return fresh.Serial;
    }

    // ─────────────────────────────────────────────── GARANTİ RAPORU

    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Includes only Sold or InService units that have a warranty end, ordered so the soonest
    /// expiry comes first.
    /// </summary>
    public async Task<ReportTable> WarrantyReportAsync(bool onlyActive)
    {
        await using var db = _db.CreateDbContext();
        var units = await db.SerialUnits.AsNoTracking()
            .Where(u => u.WarrantyEnd != null && (u.Status == SerialStatus.Sold || u.Status == SerialStatus.InService))
            .OrderBy(u => u.WarrantyEnd).ToListAsync();
        var now = DateTime.UtcNow;
        // The active-only filter runs in memory against a single "now", the same value used later
        // for the status column.
        if (onlyActive) units = units.Where(u => u.WarrantyEnd > now).ToList();
        var names = await db.Products.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name);
        // Sale ids may contain nulls; those units get an empty receipt-number column below.
        var saleIds = units.Select(u => u.SaleId).ToList();
        var seqs = await db.Sales.AsNoTracking().Where(s => saleIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.ReceiptSeq);
        // Dates use the fixed tr-TR culture in dd.MM.yyyy form, and the last column compares the
        // warranty end with now.
        var rows = units.Select(u => new[]
        {
            names.GetValueOrDefault(u.ProductId, "?"), u.Serial,
            Time.Local(u.SoldAt!.Value).ToString("dd.MM.yyyy", Tr),
            u.SaleId is { } sid ? seqs.GetValueOrDefault(sid).ToString("D6") : "",
            Time.Local(u.WarrantyStart!.Value).ToString("dd.MM.yyyy", Tr),
            Time.Local(u.WarrantyEnd!.Value).ToString("dd.MM.yyyy", Tr),
            (u.WarrantyEnd > now ? "Devam ediyor" : "Süresi doldu")
        }).ToList();
        // The title depends on the filter, and the footer gives the row count, for example "12
        // kayıt".
        return new ReportTable(onlyActive ? "Garantisi devam eden ürünler" : "Garanti kayıtları",
            new[] { "Ürün", "Seri no", "Satış tarihi", "İşlem no", "Garanti başlangıcı", "Garanti bitişi", "Durum" },
            rows, units.Count + " kayıt");
    }

    /// <summary>
    /// Converts an optional UTC time to local time, passing null through unchanged.
    /// </summary>
    private static DateTime? LocalOrNull(DateTime? d) => d is { } v ? Time.Local(v) : null;

    /// <summary>
    /// Builds the warranty fragment of the exchange event text, or "garanti yok" when there is no
    /// end date.
    /// </summary>
    private static string WarrantyBit(DateTime? end)
        => end is { } e ? $"garanti bitişi {Time.Local(e):dd.MM.yyyy}" : "garanti yok";
}
