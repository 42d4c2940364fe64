using CalleLix.Domain;

namespace CalleLix.Application.Fiscal;

/// <summary>Satışın mali cihaza gönderilen tek satırı (kalem adı/adedi/birim
/// tutarı/KDV oranı ayrı ayrı).</summary>
public sealed record FiscalLine(
    string Name, decimal Quantity, decimal UnitPrice, decimal VatRate, decimal Total,
    UnitType Unit = UnitType.Piece);

/// <summary>Ödeme dökümü.</summary>
public sealed record FiscalPayment(PaymentMethod Method, decimal Amount);

/// <summary>
/// Mali cihaza gönderilen tek satışın tam içeriği.
/// <paramref name="TransactionId"/> satışı tanımlar.
/// </summary>
public sealed record FiscalSaleRequest(
    Guid TransactionId,
    IReadOnlyList<FiscalLine> Lines,
    IReadOnlyList<FiscalPayment> Payments,
    decimal Total);
