using System.Text.Json;

namespace CalleLix.Application;

/// <summary>Ürünün fiyat/stok/etkin projeksiyonu (kimlik = Id).</summary>
public sealed record SyncProduct(Guid Id, string Name, string Barcode, string StockCode,
    Guid? CategoryId, decimal SalePrice, decimal PurchasePrice, decimal VatRate,
    Domain.UnitType Unit, decimal Stock, decimal CriticalStock, bool IsActive);

/// <summary>Senkron kaydı: Seq sırası, Kind türü, EntityId varlığı, Payload yükü.</summary>
public sealed record SyncItem(long Seq, string Kind, Guid EntityId, DateTime ChangedAt, string Payload);

public sealed record SyncPushRequest(Guid BranchId, List<SyncItem> Items,
    DateTime SentAt, string AppVersion, int PendingTotal);

/// <summary>Push yanıtı: AckSeq onaylanan sıra, Rejected reddedilen kayıtlar.</summary>
public sealed record SyncPushResponse(bool Ok, long AckSeq, List<SyncRejected> Rejected, string? Error);
public sealed record SyncRejected(long Seq, string Error);

/// <summary>Ortak JSON ayarları (PropertyNamingPolicy = null: özellik adları olduğu gibi yazılır).</summary>
public static class SyncJson
{
    /// <summary>
    /// Both sides share this one instance so property names stay exactly as declared. Changing the
    /// policy breaks the wire format, and editing the options after first use throws.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = null
    };
    public static string Write<T>(T v) => JsonSerializer.Serialize(v, Options);
    /// <summary>
    /// Returns null for the JSON literal null and throws JsonException on malformed text, so
    /// callers must handle both.
    /// </summary>
    public static T? Read<T>(string s) => JsonSerializer.Deserialize<T>(s, Options);
}
