namespace CalleLix.Application.Fiscal;

/// <summary>Bir cihazdan onaylı dönen fiş/Z bilgisi. En iyi çabayla doldurulur; eksik alan
/// "cihaz tarafından doğrulanamadı" anlamına gelir.</summary>
public sealed record FiscalReceiptInfo(
    string? DeviceBrand,
    string? DeviceModel,
    string? DeviceSerial,
    string? FiscalDocumentNo,
    string? ReceiptNo,
    string? ZNo,
    string? EkuInfo,
    DateTimeOffset? DeviceTime,
    decimal? DeviceTotal,
    string? PaymentResult);
