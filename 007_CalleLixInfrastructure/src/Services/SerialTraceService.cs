/*
 * Reads the history of a serial number and lets an authorized user fill in a missing purchase
 * source. TraceAsync turns the input into a key with SerialUnit.Key, loads every matching unit
 * read-only, and builds one trace per unit through BuildAsync on the same context.
 * CorrectPurchaseSourceAsync checks the permission and the note, then refuses units already tied
 * to a supplier or purchase document. It then updates the unit and queues an event and an audit
 * record. Each method creates and disposes its own context from the factory.
 */
using CalleLix.Application;
using CalleLix.Domain;
using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalleLix.Infrastructure.Services;

/// <summary>
/// Bir serinin geçmişi. Yazma yolu sadece yetkili ve dayanaklı kayıtlar
/// için — sessiz değişiklik yok.
/// </summary>
public sealed partial class SerialTraceService : ISerialTraceService
{
    /// <summary>
    /// No DbContext is shared between calls; each method makes a short-lived one from this factory.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> factory;
    public SerialTraceService(IDbContextFactory<PosDbContext> f) { factory = f; }

    public async Task<List<SerialTrace>> TraceAsync(string serial)
    {
        var k = SerialUnit.Key(serial);
        // A serial whose key comes out empty returns an empty list without opening a database
        // context.
        if (k.Length == 0) return [];
        await using var db = factory.CreateDbContext();
        // Aynı numara birden çok kayıtta bulunsa bile hepsi çıkar; hiçbiri sessizce
        // “en yakın” diye seçilmez.
        var units = await db.SerialUnits.AsNoTracking().Where(u => u.SerialKey == k).ToListAsync();
        var res = new List<SerialTrace>();
        // Traces are built one after another because they share one DbContext, and an EF Core
        // context does not allow concurrent operations.
        foreach (var u in units) res.Add(await BuildAsync(db, u));
        return res;
    }

    /// <summary>
    /// Turns an event type into its display label; an unlisted value falls back to its enum name.
    /// </summary>
    public static string EventText(SerialEventType t) => t switch
    {
        SerialEventType.StockIn => "Stoka giriş",
        SerialEventType.Sold => "Perakende satış",
        SerialEventType.Refunded => "İade alındı",
        SerialEventType.SaleCancelled => "Satış iptali",
        SerialEventType.ServiceIn => "Servise alındı",
        SerialEventType.ServiceOut => "Servisten döndü",
        SerialEventType.ServiceNote => "Servis notu",
        SerialEventType.DeliveryDate => "Teslim tarihi",
        SerialEventType.Scrapped => "Hurda",
        SerialEventType.ExchangedIn => "Değişimle geri alındı",
        SerialEventType.ExchangedOut => "Değişimle verildi",
        SerialEventType.Purchased => "Tedarikçiden alış",
        SerialEventType.SoldByDocument => "Satış belgesiyle satış",
        SerialEventType.PurchaseReturned => "Tedarikçiye iade",
        SerialEventType.SentToSupplier => "Tedarikçiye garanti gönderimi",
        SerialEventType.BackFromSupplier => "Tedarikçiden döndü",
        SerialEventType.SourceCorrected => "Alış kaynağı düzeltildi",
        SerialEventType.ServiceCaseOpened => "Servis kaydı açıldı",
        _ => t.ToString(),
    };
    /// <summary>
    /// İlk girişte tedarikçi ve alış belgesi olmadan kaydedilen serinin yalnız ALIŞ KAYNAĞI
    /// bilgisi düzeltilir (tedarikçi + alış zamanı + fiyat). Belgeyle kayıtlı alış kaynağı
    /// değiştirilemez.
    /// </summary>
    public async Task CorrectPurchaseSourceAsync(Guid unitId, Guid supplierId, DateTime? purchasedAtLocal, decimal? price, string note, SessionUser by)
    {
        TradeLedger.Require(by, Permission.TradeDocs, "Seri kaydı düzeltme yetkiniz yok.");
        // A null, empty or whitespace-only note is rejected before the database is opened.
        if (string.IsNullOrWhiteSpace(note)) throw new PosException("Düzeltmenin dayanağını yazın (ör. tedarikçi faturası no).");

        await using var db = factory.CreateDbContext();
        var u = await db.SerialUnits.FirstOrDefaultAsync(x => x.Id == unitId) ?? throw new PosException("Seri bulunamadı.");
        // If either the supplier or the purchase document is already set, the correction is
        // refused.
        if (u.SupplierAccountId.HasValue || u.PurchaseDocumentId.HasValue)
            throw new PosException("Bu serinin alış kaynağı belgeyle kayıtlı; değiştirilemez.");
        var sup = await db.Accounts.FirstOrDefaultAsync(a => a.Id == supplierId) ?? throw new PosException("Tedarikçi bulunamadı.");
        if (!TradeLedger.CanSupply(sup.Type)) throw new PosException("“" + sup.Name + "” tedarikçi olarak tanımlı değil.");

        u.SupplierAccountId = sup.Id;
        // A null date stays null; otherwise the local time is stored as UTC.
        u.PurchasedAt = purchasedAtLocal?.ToUniversalTime();
        // A given price is rounded with Money.Round; a null price is stored as null.
        u.PurchasePrice = price is { } p ? Money.Round(p) : null;
        u.PurchaseSourceNote = "Elle düzeltme: " + note.Trim();
        db.SerialEvents.Add(new SerialEvent
        {
            SerialUnitId = u.Id, Type = SerialEventType.SourceCorrected, UserId = by.Id,
            Detail = $"Alış kaynağı elle girildi: {sup.Code} {sup.Name} · {note.Trim()}"
        });
        db.AuditLogs.Add(new AuditLog { UserId = by.Id, Action = "Seri alış kaynağı düzeltildi", Detail = $"{u.Serial}: {sup.Name} · {note.Trim()}" });
        // The unit change, event and audit record are saved in one SaveChanges call, so they are
        // written together.
        await db.SaveChangesAsync();
    }
}
