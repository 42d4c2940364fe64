/*
 * Handles categories, products and stock movements. Each method opens and disposes its own
 * PosDbContext from the injected factory, so no context or tracked entity is shared between calls.
 * Read methods use no-tracking queries, and some finish sorting or scoring in memory with a tr-TR
 * comparer. Write methods validate input, check permissions through Guard, and add audit and
 * stock-movement rows next to the change before one SaveChangesAsync. SaveProductAsync uses the
 * private helpers for scale-label collisions, blockers against untracked stock and text-field
 * merging, while ConvertToUntrackedAsync runs its stock zeroing inside an explicit transaction.
 */
using System.Globalization;
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>Kategori + ürün yönetimi. Raporlarda stok maliyeti / satış değeri ürün tarafından sağlanır.</summary>
public sealed class CatalogService : ICatalogService
{
    private readonly IDbContextFactory<PosDbContext> _factory;
    /// <summary>
    /// When null, no license check is made, and serial or warranty tracking can be switched on
    /// without module checks.
    /// </summary>
    private readonly ILicenseGate? _license;

    public CatalogService(IDbContextFactory<PosDbContext> f, ILicenseGate? license = null)
    {
        _factory = f;
        _license = license;
    }

    // ---------------- Kategoriler ----------------
    public async Task<List<Category>> GetCategoriesAsync(bool includeInactive = false)
    {
        // Filtering and ordering run in the database; Name only breaks ties between equal
        // SortOrder values.
        await using var db = _factory.CreateDbContext();
        return await db.Categories.AsNoTracking()
            .Where(c => includeInactive || c.IsActive)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();
    }

    /// <summary>
    /// Upsert keyed by Id. The name check skips the category's own Id, so saving an existing
    /// category with its name unchanged passes and reaches Update. A new category whose name
    /// matches any other row is rejected.
    /// </summary>
    public async Task<Category> SaveCategoryAsync(Category c)
    {
        // A whitespace-only name is rejected before any context is opened.
        if (string.IsNullOrWhiteSpace(c.Name)) throw new PosException("Kategori adı gerekli.");
        await using var db = _factory.CreateDbContext();
        if (await db.Categories.AnyAsync(x => x.Name == c.Name && x.Id != c.Id))
            throw new PosException("Bu kategori zaten var.");
        // Whether a row with this Id exists decides between Update, which marks every column of
        // the passed instance as modified, and Add.
        if (await db.Categories.AnyAsync(x => x.Id == c.Id)) db.Categories.Update(c);
        else db.Categories.Add(c);
        await db.SaveChangesAsync();
        // Returns the same instance the caller passed in.
        return c;
    }

    // ---------------- Ürünler ----------------
    public async Task<List<Product>> GetProductsAsync(ProductFilter fl)
    {
        await using var db = _factory.CreateDbContext();
        // Two modes. Empty text returns a plainly filtered list. Any other text runs a scored
        // search that applies only the active filter and ignores QuickSaleOnly, FavoritesOnly and
        // CategoryId.
        var q = db.Products.AsNoTracking().AsQueryable();
        if (!fl.IncludeInactive) q = q.Where(p => p.IsActive);

        // Boş arama: ürünleri çekip .NET'te Türkçe alfabetik sıraya göre sırala
        // (SQLite'ın binary karşılaştırması Türkçe karakterleri doğru sıralamaz)
        var trComparer = StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true);
        if (string.IsNullOrWhiteSpace(fl.Text))
        {
            if (fl.QuickSaleOnly) q = q.Where(p => p.ShowInQuickSale);
            if (fl.FavoritesOnly) q = q.Where(p => p.IsFavorite);
            if (fl.CategoryId is { } cid) q = q.Where(p => p.CategoryId == cid);

            // Take runs after the database's own Name ordering, so that ordering picks which
            // fl.Take rows are kept. Example: with Take 50 and 80 matching products, the first 50
            // in database order are kept and only then re-sorted with tr-TR rules.
            var list = await q.OrderBy(p => p.Name).Take(fl.Take).ToListAsync();
            return list.OrderBy(p => p.Name, trComparer).ToList();
        }

        // raw is only trimmed and is used for exact barcode and stock-code matches, while key is
        // the normalized form matched against SearchKey.
        var raw = fl.Text.Trim();
        // SearchKey is built by the same normalizer in SaveProductAsync, so both sides of the
        // Contains match are in the same form.
        var key = TextNormalizer.Normalize(raw);
        // Aday küme geniş çekilir (en az 400), skorlama ve kesme .NET tarafında yapılır.
        var pool = await q
            .Where(p => p.SearchKey.Contains(key)
                     || p.Barcode == raw
                     || p.StockCode == raw
                     || (p.Barcode != null && p.Barcode.StartsWith(raw)))
            .Take(Math.Max(fl.Take * 4, 400)).ToListAsync();
        // Rank 0 is an exact barcode or stock-code match, 1 is a SearchKey that starts with key, 2
        // is a later word in SearchKey that starts with key, 3 is a barcode prefix, and 4 is any
        // other containment. Example: for a normalized key "cola", a product whose SearchKey
        // begins with it comes before one where it is the second word. Names then order each rank
        // case-insensitively under tr-TR.
        return pool
            .OrderBy(p => p.Barcode == raw || p.StockCode == raw ? 0
                     : p.SearchKey.StartsWith(key, StringComparison.Ordinal) ? 1
                     : p.SearchKey.Contains(" " + key, StringComparison.Ordinal) ? 2
                     : p.Barcode != null && p.Barcode.StartsWith(raw, StringComparison.Ordinal) ? 3 : 4)
            .ThenBy(p => p.Name, trComparer)
            .Take(fl.Take).ToList();
    }

    public async Task<Product?> GetProductAsync(Guid id)
    {
        await using var db = _factory.CreateDbContext();
        // No IsActive filter, so inactive products are returned too; an unknown id gives null.
        return await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id);
    }

    // Ürün listesi ekranı: arama + aktif/pasif/tümü filtresi + stok filtresi + SQL düzeyinde sayfalama.
    // Sıralama fiyat, stok veya arama anahtarına göre; varsayılan SearchKey.
    public async Task<ProductPage> SearchProductsAsync(ProductQuery q)
    {
        // Filtering, counting, sorting and paging all run in SQL. Only the category-name lookup
        // and the low-stock count are extra queries.
        await using var db = _factory.CreateDbContext();
        var products = db.Products.AsNoTracking();
        // Any state other than Active or Passive keeps every product.
        IQueryable<Product> query = q.State switch
        {
            ProductStateFilter.Active => products.Where(p => p.IsActive),
            ProductStateFilter.Passive => products.Where(p => !p.IsActive),
            _ => products
        };
        if (q.CategoryId is { } cid) query = query.Where(p => p.CategoryId == cid);
        // Any other stock filter value leaves the query unfiltered. InStock keeps untracked
        // products whatever their Stock value, while Low and Out exclude them.
        switch (q.Stock)
        {
            case ProductStockFilter.Low:
                // Stoksuz ürünler ve kritik stoku 0 olanlar düşük stok sayılmaz.
                query = query.Where(p => !p.NoStockTracking && p.CriticalStock > 0 && p.Stock <= p.CriticalStock);
                break;
            case ProductStockFilter.Out:
                // Stok takipli ürünlerde stoku 0 veya altında olanlar.
                query = query.Where(p => !p.NoStockTracking && p.Stock <= 0);
                break;
            case ProductStockFilter.InStock:
                query = query.Where(p => p.NoStockTracking || p.Stock > 0);
                break;
        }
        // A null text is treated as empty, and empty text applies no search condition.
        var raw = (q.Text ?? "").Trim();
        if (raw.Length > 0)
        {
            var key = TextNormalizer.Normalize(raw);
            // Same matching rule as GetProductsAsync: normalized key inside SearchKey, exact
            // barcode or stock code on the raw text, or a barcode starting with the raw text.
            query = query.Where(p => p.SearchKey.Contains(key) || p.Barcode == raw
                                     || p.StockCode == raw || (p.Barcode != null && p.Barcode.StartsWith(raw)));
        }
        // Counted after every filter but before Skip and Take, so total is the full match count
        // for page navigation.
        var total = await query.CountAsync();
        // Price and Stock sorts break ties on SearchKey so page boundaries stay stable. The
        // default sort applies the requested direction to SearchKey itself.
        query = q.Sort switch
        {
            ProductSort.Price => q.Descending
                ? query.OrderByDescending(p => p.SalePrice).ThenBy(p => p.SearchKey)
                : query.OrderBy(p => p.SalePrice).ThenBy(p => p.SearchKey),
            ProductSort.Stock => q.Descending
                ? query.OrderByDescending(p => p.Stock).ThenBy(p => p.SearchKey)
                : query.OrderBy(p => p.Stock).ThenBy(p => p.SearchKey),
            _ => q.Descending
                ? query.OrderByDescending(p => p.SearchKey)
                : query.OrderBy(p => p.SearchKey)
        };
        // A negative Skip becomes 0, and Take is clamped to 1..1000. Example: Take 0 fetches 1 row
        // and Take 5000 fetches 1000.
        var page = await query.Skip(Math.Max(0, q.Skip)).Take(Math.Clamp(q.Take, 1, 1000)).ToListAsync();
        // Kategori isimleri bir kere harita şeklinde (ayrı sorgu) okunur.
        var catNames = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name);
        // A product without a CategoryId, or whose CategoryId is missing from the map, gets a null
        // category name.
        var rows = page.Select(p => new ProductRow(
            p.Id, p.Name, p.Barcode, p.StockCode,
            p.CategoryId != null && catNames.TryGetValue(p.CategoryId.Value, out var n) ? n : null,
            p.SalePrice, p.PurchasePrice, p.VatRate, p.Unit,
            p.Stock, p.CriticalStock, p.IsActive, p.TrackSerial, p.IsFavorite, p.NoStockTracking)).ToList();
        // Ignores every request filter and, unlike the Low filter, also requires IsActive. It is
        // therefore a catalog-wide count of active low-stock products, shown beside any page.
        var lowStockCount = await db.Products.AsNoTracking().CountAsync(p =>
            p.IsActive && !p.NoStockTracking && p.CriticalStock > 0 && p.Stock <= p.CriticalStock);
        return new ProductPage(rows, total, lowStockCount);
    }

    // Stok hareket geçmişi — tarih, tür, ürün ve metin filtreleriyle sayfalı liste; ürün adı ve
    // hareketi yapan kullanıcının adı satırlara eklenir. Toplam giriş/çıkış tüm filtrelenmiş kümeden hesaplanır.
    public async Task<StockMovePage> SearchStockAsync(StockMoveQuery q)
    {
        // Every filter is applied before the totals are computed, so the count and the in/out sums
        // cover the whole filtered set, not only the returned page.
        await using var db = _factory.CreateDbContext();
        var query = db.StockMovements.AsNoTracking().AsQueryable();
        // From is inclusive and To is exclusive, both compared with CreatedAt as stored.
        if (q.FromUtc is { } from) query = query.Where(m => m.CreatedAt >= from);
        if (q.ToUtc is { } to) query = query.Where(m => m.CreatedAt < to);
        if (q.ProductId is { } pid) query = query.Where(m => m.ProductId == pid);
        // Both enums are cast to int, so the filter compares their underlying numeric values.
        if (q.Type is { } t) query = query.Where(m => (int)m.Type == (int)t);
        var raw = (q.Text ?? "").Trim();
        // With text, a movement is kept if its product matches the product search rule (at most
        // 800 product ids) or its normalized Reason contains key (at most 5000 movement ids).
        if (raw.Length > 0)
        {
            var key = TextNormalizer.Normalize(raw);
            var ids = await db.Products.AsNoTracking()
                .Where(p => p.SearchKey.Contains(key) || p.Barcode == raw || p.StockCode == raw || (p.Barcode != null && p.Barcode.StartsWith(raw)))
                .Select(p => p.Id).Take(800).ToListAsync();
            // Arama metni hareket açıklamasında da aranır; eşleşme normalize edilerek .NET tarafında yapılır.
            var byReason = await query
                .Where(m => m.Reason != null)
                .Select(m => new { m.Id, m.Reason })
                .ToListAsync();
            // The reasons come from movements already narrowed by date, product and type, and each
            // one is normalized here in memory before the containment test.
            var byReasonIds = byReason.Where(x => TextNormalizer.Normalize(x.Reason!).Contains(key)).Select(x => x.Id).Take(5000).ToList();
            // Both id lists are passed back into the query as Contains conditions, joined with OR.
            query = query.Where(m => ids.Contains(m.ProductId) || byReasonIds.Contains(m.Id));
        }

        // Loads every filtered quantity before paging, so the count and totals reflect all
        // matches.
        var quantities = await query.Select(m => m.Quantity).ToListAsync();

        // Newest first. Include loads the product so each row can carry its name and barcode.
        var raws = await query.OrderByDescending(m => m.CreatedAt)
            .Skip(Math.Max(0, q.Skip)).Take(Math.Clamp(q.Take, 1, 1000))
            .Include(m => m.Product).ToListAsync();

        // Maps every user id to a display name, so the page rows need no per-row lookup.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.DisplayName);

        // CreatedAt goes through Time.Local for display. A missing product shows "?", and a null
        // or unknown user gives a null name.
        var rows = raws.Select(m => new StockMoveRow(m.Id, Time.Local(m.CreatedAt),
            m.Product?.Name ?? "?", m.Product?.Barcode, m.Quantity, m.Type, m.Reason,
            m.UserId != null && users.TryGetValue(m.UserId.Value, out var u) ? u : null)).ToList();
        // Example: quantities 5, -2, -3 and 4 give totalIn 9 and totalOut 5. A zero quantity adds
        // to the count but to neither total.
        var totalIn = quantities.Where(x => x > 0).Sum();
        var totalOut = -quantities.Where(x => x < 0).Sum();
        return new StockMovePage(rows, quantities.Count, totalIn, totalOut);
    }

    /// <summary>
    /// Barcode must be non-null because it is trimmed straight away. An exact active barcode match
    /// wins; otherwise an active product whose stock code equals the text is returned, else null.
    /// </summary>
    public async Task<Product?> FindByBarcodeAsync(string barcode)
    {
        barcode = barcode.Trim();
        if (barcode.Length == 0) return null;
        await using var db = _factory.CreateDbContext();
        return await db.Products.AsNoTracking()
                   .FirstOrDefaultAsync(p => p.Barcode == barcode && p.IsActive)
               ?? await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.StockCode == barcode && p.IsActive);
    }

    /// <summary>Terazi barkodu açıksa, verilen barkodun terazi etiketi biçimiyle çakışıp çakışmadığını denetler.
    /// Çakışıyorsa açıklamayı döndürür, yoksa (veya terazi barkodu kapalıysa) null.</summary>
    private static async Task<string?> ScaleLabelCollisionAsync(PosDbContext db, string barcode)
    {
        // Only the two scale keys are read, and a missing key gives a null value from
        // GetValueOrDefault.
        var settings = await db.Settings.AsNoTracking()
            .Where(x => x.Key == "ScaleBarcodeEnabled" || x.Key == "ScaleBarcodeProfilesJson")
            .ToDictionaryAsync(x => x.Key, x => x.Value);
        // The check is on for exactly the bool.TrueString text; any other stored value, or no
        // value, turns it off.
        if (settings.GetValueOrDefault("ScaleBarcodeEnabled") != bool.TrueString) return null;
        // A PosSettings with only the scale fields set is built so that ScaleProfiles.Load can
        // parse the stored profile JSON. Missing JSON is passed as an empty string.
        var profiles = ScaleProfiles.Load(new PosSettings
        {
            ScaleBarcodeEnabled = true,
            ScaleBarcodeProfilesJson = settings.GetValueOrDefault("ScaleBarcodeProfilesJson") ?? ""
        });
        return ScaleBarcode.CollidesWithLabel(barcode, profiles);
    }

    /// <summary>Geçerli ve etkin terazi profillerinin önekleriyle başlayan 13 haneli barkodlu aktif ürünlerden
    /// terazi etiketiyle çakışanları listeler (önek başına en çok 200 ürün incelenir).</summary>
    public async Task<List<(string Name, string ProductBarcode, string ScaleBarcode)>> ScaleLabelConflictsAsync()
    {
        await using var db = _factory.CreateDbContext();
        // Unlike the private collision helper, this method never reads ScaleBarcodeEnabled:
        // profiles are loaded with the flag forced on, so conflicts are listed even while scale
        // barcodes are off.
        var settings = await db.Settings.AsNoTracking()
            .Where(x => x.Key == "ScaleBarcodeEnabled" || x.Key == "ScaleBarcodeProfilesJson")
            .ToDictionaryAsync(x => x.Key, x => x.Value);
        var profiles = ScaleProfiles.Load(new PosSettings
        {
            ScaleBarcodeEnabled = true,
            ScaleBarcodeProfilesJson = settings.GetValueOrDefault("ScaleBarcodeProfilesJson") ?? ""
        });
        // Only enabled profiles whose Validate returns null contribute a prefix, and Distinct
        // stops the same prefix from being queried twice.
        var prefixes = profiles.Where(p => p.Enabled && p.Validate() == null).Select(p => p.EffectivePrefix).Distinct().ToList();
        var res = new List<(string, string, string)>();
        foreach (var pre in prefixes)
        {
            // The database narrows the candidates to active 13-character barcodes with the prefix.
            // The verdict comes from CollidesWithLabel against all loaded profiles. With two
            // prefixes, at most 400 products are examined.
            var items = await db.Products.AsNoTracking()
                .Where(x => x.IsActive && x.Barcode != null && x.Barcode.Length == 13 && x.Barcode.StartsWith(pre))
                .Select(x => new { x.Name, x.Barcode })
                .Take(200).ToListAsync();
            foreach (var it in items)
            {
                var reason = ScaleBarcode.CollidesWithLabel(it.Barcode!, profiles);
                if (reason != null) res.Add((it.Name, it.Barcode!, reason));
            }
        }
        return res;
    }

    /// <summary>PLU atanmış aktif ürünler, PLU sırasıyla. Bkz. <see cref="ICatalogService.GetPluProductsAsync"/>.</summary>
    public async Task<List<Product>> GetPluProductsAsync()
    {
        await using var db = _factory.CreateDbContext();
        // Only products with a PLU are returned, ordered by that number and capped at 5000.
        return await db.Products.AsNoTracking()
            .Where(p => p.IsActive && p.Plu != null)
            .OrderBy(p => p.Plu)
            .Take(5000)
            .ToListAsync();
    }

    /// <summary>PLU ile aktif ürün — terazi etiketi çözümlemesi için. Bkz.
    /// <see cref="ICatalogService.FindByPluAsync"/>.</summary>
    public async Task<Product?> FindByPluAsync(int plu)
    {
        await using var db = _factory.CreateDbContext();
        // SaveProductAsync refuses a PLU already held by another active product, so at most one
        // active match is normally expected.
        return await db.Products.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Plu == plu && p.IsActive);
    }

    /// <summary>
    /// Order matters: field checks and normalization run without the database, then the license
    /// check runs in its own context. Next come the permission and uniqueness checks and the load
    /// of the stored row, which decides insert or update. The audit row and a single save close the
    /// method, so any exception before that leaves the database untouched.
    /// </summary>
    public async Task<Product> SaveProductAsync(Product p, Guid? userId)
    {
        if (string.IsNullOrWhiteSpace(p.Name)) throw new PosException("Ürün adı gerekli.");
        // SalePrice and PurchasePrice must both be zero or more; zero is allowed.
        if (p.SalePrice < 0 || p.PurchasePrice < 0) throw new PosException("Fiyat negatif olamaz.");
        // KDV oranı 0..100 aralığında olmalı.
        if (p.VatRate < 0 || p.VatRate > 100) throw new PosException("KDV oranı geçersiz.");
        // A blank barcode is stored as null, which also skips the barcode uniqueness and scale
        // collision checks below.
        p.Barcode = string.IsNullOrWhiteSpace(p.Barcode) ? null : p.Barcode.Trim();
        // Arama anahtarı: Türkçe karakterler normalize edilir — 'şeker' 'seker' yazınca da bulunur.
        p.SearchKey = TextNormalizer.Normalize(p.Name + " " + p.StockCode);
        // Navigasyon nesnesi kaydedilmez; kategori yalnız CategoryId ile bağlanır.
        p.Category = null;
        // PLU 0 veya negatifse geçersiz sayılır; null'a çevir.
        if (p.Plu is <= 0) p.Plu = null;
        // Garanti takibi kapalıysa süre 0; açıksa 1..240 ay aralığında olmalı.
        if (!p.TrackWarranty)
        {
            // With tracking off, any months value the caller sent is discarded.
            p.WarrantyMonths = 0;
        }
        else if (p.WarrantyMonths is <= 0 or > 240)
        {
            // Months must be 1..240 when tracking is on. Example: 0 or 241 is rejected, and 24
            // passes.
            throw new PosException("Garanti takibi için garanti süresini (ay) seçin.");
        }
        // Seri takibi yalnızca adetle satılan ürünlerde açılabilir.
        if (p.TrackSerial && p.Unit != UnitType.Piece)
            throw new PosException("Seri takibi yalnızca adetle satılan ürünlerde açılabilir.");

        // Stoksuz satış (NoStockTracking) ile seri takibi birbirini dışlar: seri takipli üründe her satılan adet
        // benzersiz bir seri kaydıyla çıkar; stok adedi şart.
        if (p.NoStockTracking && p.TrackSerial)
            throw new PosException("Stoksuz satış ile seri numarası takibi birlikte kullanılamaz: seri takibinde her adet stokta olmalıdır.");

        // Stoksuz üründe eşik ve stok tutulmaz.
        if (p.NoStockTracking) { p.CriticalStock = 0; p.Stock = 0; }

        // Seri / garanti takibi yeni açılıyorsa lisansta ilgili modül bulunmalı.
        if (_license is not null && (p.TrackSerial || p.TrackWarranty))
        {
            // A short-lived context reads the stored flags. For a new product, existing is null,
            // so any requested serial or warranty tracking needs the module. A product that
            // already tracks serials can be saved again without the "serial" module.
            await using var lcDb = _factory.CreateDbContext();
            var existing = await lcDb.Products.AsNoTracking()
                .Where(x => x.Id == p.Id)
                .Select(x => new { x.TrackSerial, x.TrackWarranty })
                .FirstOrDefaultAsync();
            if (p.TrackSerial && existing?.TrackSerial != true && !_license.HasModule("serial"))
                throw new PosException("Lisansınız Seri Numarası Takibi modülünü içermiyor.");
            if (p.TrackWarranty && existing?.TrackWarranty != true && !_license.HasModule("warranty"))
                throw new PosException("Lisansınız Garanti Takibi modülünü içermiyor.");
        }

        await using var db = _factory.CreateDbContext();
        // ChangePrice is required for every add or edit, even when no price changed.
        await Guard.RequireAsync(db, userId, Permission.ChangePrice, "Ürün ekleme / fiyat değiştirme yetkiniz yok.");
        if (p.Plu is { } newPlu)
        {
            // PLU uniqueness covers active products only, so an inactive product may keep the same
            // PLU.
            var pluTaken = await db.Products.AnyAsync(x => x.Plu == newPlu && x.IsActive && x.Id != p.Id);
            if (pluTaken) throw new PosException($"PLU {newPlu} başka bir ürüne atanmış.");
        }

        if (p.Barcode is not null)
        {
            // Barcode uniqueness covers all products, inactive ones included.
            var taken = await db.Products.AnyAsync(x => x.Barcode == p.Barcode && x.Id != p.Id);
            if (taken) throw new DuplicateBarcodeException(p.Barcode);
        }

        // def is the stored row, read without tracking; null means the product is new and goes
        // down the insert path.
        var def = await db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == p.Id);

        // Terazi etiketi çakışma kontrolü yalnızca yeni üründe ya da barkod değiştiğinde uygulanır.
        if (p.Barcode != null && p.Barcode != def?.Barcode)
        {
            var collision = await ScaleLabelCollisionAsync(db, p.Barcode);
            if (collision is not null)
                throw new PosException($"Bu barkod terazi etiketi biçimiyle çakışıyor (“{collision}”). Terazi etiketleri bu önekle başlar; ürüne farklı bir barkod verin veya terazinin önekini değiştirin.");
        }

        if (def is null)
        {
            // Yeni ürün
            if (p.IsService)
            {
                // A new service item is forced untracked and without serials. This happens after
                // the earlier NoStockTracking and TrackSerial checks, which used the caller's
                // values.
                p.NoStockTracking = true;
                p.TrackSerial = false;
            }
            // Seri takipli üründe açılış stoku girilmez; stok seri numaralarıyla girilir.
            if (p.TrackSerial && p.Stock != 0)
                throw new PosException("Seri takipli ürünün açılış stoku girilmez. Ürünü kaydedin, stoku Seri ekranından seri numaralarıyla girin.");
            // Example: a new tracked product with Stock 12 is added with 12 and also gets a +12
            // StockIn movement, so its history starts from the card value.
            var openingQty = p.NoStockTracking ? 0 : p.Stock;
            if (p.NoStockTracking) p.Stock = 0;
            // With no stored value, a null field stays null, a blank one becomes null, and text is
            // trimmed and cut to 120 characters.
            p.Brand = KeepText(p.Brand, null); p.Model = KeepText(p.Model, null); p.Variant = KeepText(p.Variant, null);
            p.Size = KeepText(p.Size, null); p.Color = KeepText(p.Color, null); p.Description = KeepText(p.Description, null);
            db.Products.Add(p);
            if (openingQty != 0)
                db.StockMovements.Add(new StockMovement { ProductId = p.Id, Quantity = openingQty, Type = StockMovementType.StockIn, Reason = "Açılış stoku", UserId = userId });
        }
        else
        {
            // Güncelleme (alan null gelirse eskisi korunur)
            // Seri takibi yalnız stok 0 iken açılır; stokta seri numaralı adet varken kapatılamaz.
            if (p.TrackSerial && !def.TrackSerial && def.Stock != 0)
                throw new PosException($"Seri takibini açmak için stok 0 olmalı (şu an {def.Stock:0.###} adet seri numarasız). Stoku çıkışla sıfırlayın, sonra seri numaralarıyla yeniden girin.");
            // Switching serial tracking off is blocked while any serial unit of this product is
            // still in stock.
            if (!p.TrackSerial && def.TrackSerial)
            {
                var serialCount = await db.SerialUnits.CountAsync(u => u.ProductId == p.Id && u.Status == SerialStatus.InStock);
                if (serialCount > 0)
                    throw new PosException($"Stokta seri numarası kayıtlı {serialCount} adet varken seri takibi kapatılamaz.");
            }
            // On edit, stock always comes from the stored row; the card cannot change the
            // quantity, and stock moves only through movements.
            p.Stock = def.Stock;
            p.VariantGroupId ??= def.VariantGroupId;
            // OR-ing with the stored flag means a service item can never be turned back into an
            // ordinary product through this method.
            p.IsService |= def.IsService;
            // Lots and sets are set only by LotService and BundleService; the card keeps them.
            p.TrackLots = def.TrackLots; p.IsBundle = def.IsBundle;
            // Each field keeps its stored value when the caller sends null, becomes null when
            // blank, and otherwise takes the trimmed text, cut to 120 characters.
            p.Brand = KeepText(p.Brand, def.Brand); p.Model = KeepText(p.Model, def.Model); p.Variant = KeepText(p.Variant, def.Variant);
            p.Size = KeepText(p.Size, def.Size); p.Color = KeepText(p.Color, def.Color); p.Description = KeepText(p.Description, def.Description);
            // "Stoksuz satış" geçişi stok değiştirme yetkisi ister ve denetim kaydına yazılır.
            if (p.NoStockTracking != def.NoStockTracking)
            {
                // This is a second permission, required on top of ChangePrice, only when the
                // untracked flag actually changes.
                await Guard.RequireAsync(db, userId, Permission.StockChange, "Stoksuz satış ayarını değiştirmek için stok değiştirme yetkisi gerekir (müdür / işletme sahibi).");

                if (p.NoStockTracking)
                {
                    // Stoklu → stoksuz: stok kaydı varken sessizce geçilmez; önce stok gerekçeli ve onaylı
                    // işlemle sıfırlanmalı. Bekleyen belge, transfer veya seri numaralı stok da geçişi engeller.
                    if (def.Stock != 0)
                        throw new PosException($"“{p.Name}” ürününde {def.Stock:0.###} adet stok kaydı var. Stoksuz satışa geçmek stok kaydını değiştirir ve sessizce yapılmaz: önce yetkili kullanıcı “stoğu sıfırla ve stoksuz yap” işlemini gerekçesiyle ve açık onayla yapmalıdır.");
                    // These checks run only after the stock-is-zero check, so a product that still
                    // holds stock is reported for its stock first.
                    var blockers = await UntrackedBlockersAsync(db, p.Id);
                    if (blockers.Count > 0)
                        throw new PosException($"“{p.Name}” stoksuz yapılamaz: {string.Join("; ", blockers)}.");

                    db.AuditLogs.Add(new AuditLog
                    {
                        UserId = userId, Action = "Stoksuz satış açıldı",
                        Detail = $"{p.Name}: stok 0 iken stoksuz satışa alındı"
                    });
                }
                else
                {
                    // Stoksuz → stoklu: stok 0'dan başlar; denetim kaydı düşülür, adet stok girişi/sayımla girilir.
                    db.AuditLogs.Add(new AuditLog
                    {
                        UserId = userId, Action = "Stoksuz satış kapatıldı",
                        Detail = $"{p.Name}: stok takibi yeniden başladı; stok 0'dan başlar, adedi stok girişi/sayımla girilmelidir"
                    });
                }
            }
            // Checked after the IsService merge. Example: stored IsService true while the caller
            // sends NoStockTracking false is rejected.
            if (p.IsService && !p.NoStockTracking) throw new PosException("Hizmet kalemi stok tutmaz: önce stoksuz satışa alın.");
            // Stoksuz ürünün stoku 0 olmalı.
            if (p.NoStockTracking) p.Stock = 0;
            // Update marks every column of the caller's instance as modified, with the merged
            // stock, lot, bundle and text values.
            db.Products.Update(p);
        }

        // Every successful add or edit writes one audit row, in addition to any untracked-switch
        // row.
        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = def is null ? "Ürün eklendi" : "Ürün güncellendi", Detail = p.Name });
        // Any DbUpdateException while a barcode is set is reported as a duplicate barcode. Without
        // a barcode the original exception propagates.
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException) when (p.Barcode is not null) { throw new DuplicateBarcodeException(p.Barcode); }
        return p;
    }

    // null → mevcut değer korunur; boş → null; doluysa yeni değer (kırpılmış, 120 karakter sınırlamasıyla)
    private static string? KeepText(string? incoming, string? current)
        => incoming is null ? current : (string.IsNullOrWhiteSpace(incoming) ? null : incoming.Trim()[..Math.Min(incoming.Trim().Length, 120)]);

    /// <summary>Aktif/pasif — pasif ürün satış/satınalma listelerinden kalkar, geçmiş korunur.
    /// Bkz. <see cref="ICatalogService.SetActiveAsync"/>.</summary>
    public async Task SetActiveAsync(Guid productId, bool active, Guid? userId)
    {
        // Permission is checked before the lookup. An audit row is written on each call, even when
        // the flag already had the requested value.
        await using var db = _factory.CreateDbContext();
        await Guard.RequireAsync(db, userId, Permission.ChangePrice, "Ürün ekleme / fiyat değiştirme yetkiniz yok.");
        // FindAsync returns a tracked entity, so the IsActive change is picked up by the later
        // save.
        var p = await db.Products.FindAsync(productId) ?? throw new PosException("Ürün bulunamadı.");
        p.IsActive = active;
        db.AuditLogs.Add(new AuditLog { UserId = userId, Action = active ? "Ürün aktif" : "Ürün pasif", Detail = p.Name });
        await db.SaveChangesAsync();
    }

    /// <summary>Ürünün stoksuz yapılmasını engelleyen durumları listeler: stokta seri numaralı adet,
    /// teslimi tamamlanmamış alış/satış belgesi ve yolda olan stok transferi.</summary>
    private static async Task<List<string>> UntrackedBlockersAsync(PosDbContext db, Guid productId)
    {
        var r = new List<string>();
        if (await db.SerialUnits.AsNoTracking().AnyAsync(u => u.ProductId == productId && u.Status == SerialStatus.InStock))
            r.Add("stokta seri numaralı adetleri var (seri takipli stok sessizce bırakılamaz)");
        if (await db.TradeDocuments.AsNoTracking().AnyAsync(d =>
                (d.Status == TradeDocStatus.Draft || d.Status == TradeDocStatus.Approved || d.Status == TradeDocStatus.PartiallyDelivered)
                && d.Lines.Any(l => l.ProductId == productId && l.DeliveredQuantity < l.Quantity)))
            r.Add("teslimi tamamlanmamış alış/satış belgesi var");
        if (await db.StockTransfers.AsNoTracking().AnyAsync(t =>
                t.Status == TransferStatus.InTransit && t.Lines.Any(l => l.ProductId == productId)))
            r.Add("yolda olan stok transferi var");
        return r;
    }

    /// <summary>Stoksuz satışa geçiş + stok sıfırlama tek hamlede (onay-kanıtlı stok değişikliği). Bkz. <see cref="ICatalogService.ConvertToUntrackedAsync"/>.</summary>
    public async Task ConvertToUntrackedAsync(Guid productId, string reason, bool confirmed, Guid? userId)
    {
        // Permission, explicit confirmation and a reason of at least 5 characters after trimming
        // are all checked before any transaction starts. A null reason becomes empty and is
        // rejected.
        await using var db = _factory.CreateDbContext();
        await Guard.RequireAsync(db, userId, Permission.StockChange, "Stoğu sıfırlayıp stoksuz satışa geçmek için stok değiştirme yetkisi gerekir (müdür / işletme sahibi).");
        if (!confirmed)          throw new PosException("Açık onay verilmedi; stok değiştirilmedi.");
        reason = (reason ?? "").Trim();
        if (reason.Length < 5)   throw new PosException("Gerekçe zorunlu: stokun neden sıfırlandığını yazın (en az 5 karakter).");

        // The transaction keeps the blocker checks and the writes together. If anything throws
        // before CommitAsync, disposing the uncommitted transaction rolls it back.
        await using var tx = await db.Database.BeginTransactionAsync();
        var p = await db.Products.FindAsync(productId) ?? throw new PosException("Ürün bulunamadı.");
        // Serial-tracked products are refused here, so they must have serial tracking switched off
        // first.
        if (p.NoStockTracking)          throw new PosException($"“{p.Name}” zaten stoksuz satış ürünüdür.");
        if (p.TrackSerial)              throw new PosException($"“{p.Name}” seri takipli; seri takipli ürün stoksuz yapılamaz. Önce seri takibini (stok boşken) kapatın.");
        // Same blocker checks as the stock-to-untracked switch in SaveProductAsync, so both ways
        // of converting apply the same conditions.
        var blockers = await UntrackedBlockersAsync(db, productId);
        if (blockers.Count > 0)         throw new PosException($"“{p.Name}” stoksuz yapılamaz: {string.Join("; ", blockers)}.");

        // The movement quantity is the negative of the old stock, which brings it to zero.
        // Example: stock 7.5 gives a -7.5 Adjustment, and stock -2 gives +2. Zero stock writes no
        // movement.
        var before = p.Stock;
        if (before != 0)
            db.StockMovements.Add(new StockMovement
            {
                ProductId = p.Id, Quantity = -before, Type = StockMovementType.Adjustment,
                UnitCost = p.PurchasePrice > 0 ? p.PurchasePrice : null, UserId = userId,
                Reason = $"Stoksuz satışa geçiş: stok {before:0.###} → 0. Gerekçe: {reason}"
            });
        // The critical threshold is cleared too, matching SaveProductAsync, where untracked
        // products keep no threshold.
        p.Stock = 0; p.CriticalStock = 0; p.NoStockTracking = true;

        // Example detail: stock 7.5 at purchase price 40 records a cost value of 300.00.
        db.AuditLogs.Add(new AuditLog
        {
            UserId = userId, Action = "Stok düzeltmesi: stoksuz satışa geçiş",
            Detail = $"{p.Name}: önceki stok {before:0.###}, maliyet değeri {before * p.PurchasePrice:0.00} ₺; gerekçe: {reason}"
        });
        await db.SaveChangesAsync();
        await tx.CommitAsync();
    }

    // ---------------- Stok ----------------
    public async Task AdjustStockAsync(Guid productId, decimal delta, StockMovementType type, string? reason, Guid? userId)
    {
        // A zero delta is allowed only for Count, where it records a movement that leaves stock
        // unchanged.
        if (delta == 0 && type != StockMovementType.Count) throw new PosException("Miktar sıfır olamaz.");
        await using var db = _factory.CreateDbContext();
        await Guard.RequireAsync(db, userId, Permission.StockChange, "Stok değiştirme yetkiniz yok.");
        // A tracked entity is loaded so that the stock change and the new movement are saved
        // together.
        var p = await db.Products.FindAsync(productId) ?? throw new PosException("Ürün bulunamadı.");
        // Seri takipli ürüne ve stoksuz satış ürününe elle stok girilmez: seri takipli stok Seri ekranından,
        // seri numarasıyla girilir; stoksuz üründe stok tutulmaz.
        if (p.TrackSerial) throw new PosException($"“{p.Name}” seri takipli: stok girişi ve çıkışı Seri ekranından seri numarasıyla yapılır.");
        // Untracked products keep stock at 0, so manual movements are refused until that option is
        // switched off on the card.
        if (p.NoStockTracking) throw new PosException($"“{p.Name}” stoksuz satış ürünüdür: stok tutulmaz. Stok girişi için ürün kartında “Stoksuz satış” seçeneğini kapatın.");
        // Every type, Count included, is applied as a difference added to the current stock, with
        // no lower bound, so stock can go negative.
        p.Stock += delta;
        db.StockMovements.Add(new StockMovement { ProductId = productId, Quantity = delta, Type = type, Reason = reason, UserId = userId });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Take is passed straight through without clamping, and the default is 300 rows.
    /// </summary>
    public async Task<List<StockRow>> GetStockHistoryAsync(Guid? productId, int take = 300)
    {
        await using var db = _factory.CreateDbContext();
        var q = db.StockMovements.AsNoTracking().Include(m => m.Product).AsQueryable();
        if (productId is { } id) q = q.Where(m => m.ProductId == id);
        // Newest first; without a productId, movements of all products are mixed together.
        var raws = await q.OrderByDescending(m => m.CreatedAt).Take(take).ToListAsync();
        // A movement whose product is not loaded shows "?" as its name, and CreatedAt is converted
        // with Time.Local.
        return raws.Select(m => new StockRow(m.Id, Time.Local(m.CreatedAt), m.Product?.Name ?? "?",
            m.Quantity, m.Type, m.Reason)).ToList();
    }
}
