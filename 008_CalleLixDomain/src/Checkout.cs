namespace CalleLix.Domain;

/// <summary>
/// Ödeme alma modu. Değerler DB'ye tamsayı olarak yazılıyor, bu yüzden sıra numarası sabit kalmalı.
/// <see cref="Standard"/>: entegrasyonsuz, kart ödemesi elle girilir.
/// <see cref="IntegratedFiscal"/>: entegre ödeme/mali fiş cihazı.
/// </summary>
public enum CheckoutMode
{
    /// <summary>
    /// Standard is 0, so a row with no mode set reads as the non-integrated flow.
    /// </summary>
    Standard = 0,
    IntegratedFiscal = 1,
}

/// <summary>
/// Ödeme/mali fiş oturumu durumu:
/// SentToDevice → WaitingForPayment → FiscalFinalizationPending → Completed.
/// Değerler DB'ye tamsayı olarak yazılıyor; sıra numarası sabit kalmalı (CheckoutMode ile aynı kural).
/// <see cref="ReconciliationRequired"/>: sonucu belirsiz kalan bir satışın sonsuz yeniden denenmesini
/// durduran uç durum; uzlaştırma bekler.
/// </summary>
public enum FiscalState
{
    /// <summary>
    /// Created is 0, so a new session starts here before anything is sent to the device.
    /// </summary>
    Created = 0,
    SentToDevice = 1,
    WaitingForPayment = 2,
    PaymentConfirmed = 3,
    FiscalFinalizationPending = 4,
    Completed = 5,
    Cancelled = 6,
    Failed = 7,
    UnknownResult = 8,
    ReconciliationRequired = 9,
}
