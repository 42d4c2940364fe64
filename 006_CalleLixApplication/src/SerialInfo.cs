using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Belirli bir serinin durum sorgusu sonucu.</summary>
public sealed record SerialInfo(
    Guid Id,
    Guid ProductId,
    string Product,
    string Serial,
    SerialStatus Status,
    DateTime StockInAt,
    string StockInUser,
    Guid? SaleId,
    long? ReceiptSeq,
    DateTime? SoldAt,
    string? SoldBy,
    string? Customer,
    DateTime? DeliveredAt,
    DateTime? WarrantyStart,
    DateTime? WarrantyEnd,
    WarrantyState Warranty,
    int WarrantyDaysLeft,
    List<SerialEventRow> History);

/// <summary>Seri numarası geçmişindeki tek bir olay.</summary>
public sealed record SerialEventRow(DateTime At, SerialEventType Type, string Text, string? User);
