using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// Kasa hareketleri tablosu için düz bir kayıt: zaman, hareket türü, açıklama,
/// tutar, kullanıcı ve varsa ilgili fiş sıra numarası.
/// </summary>
public sealed record CashMoveRow(
    DateTime At,
    CashMovementType Type,
    string? Description,
    decimal Amount,
    string? User,
    long? ReceiptSeq);
