using CalleLix.Domain;

namespace CalleLix.Application.Fiscal;

/// <summary>Fiscal bir aksiyonun (yazdır/Z...) tek sonucu. Yalnızca <see cref="DeviceResultKind.Confirmed"/>
/// ve dolu bir <see cref="Receipt"/> birlikte onaylı sayılır.</summary>
public sealed record DeviceResult(DeviceResultKind Kind, string? Message = null,
    FiscalReceiptInfo? Receipt = null, string? DeviceRef = null)
{
    /// <summary>
    /// Confirmed with a null Receipt still counts as unconfirmed, so callers must not judge success
    /// from Kind alone.
    /// </summary>
    public bool IsConfirmed => Kind == DeviceResultKind.Confirmed && Receipt is not null;

    /// <summary>Cihazın işlemi kesinlikle gerçekleştirmediği sonuçlar (sürücü yok, açılamadı,
    /// kimlik uyuşmazlığı, sürücü hata kodu, ret, iptal).</summary>
    public bool IsDefinitelyNotCharged => Kind is DeviceResultKind.DriverNotConfigured
        or DeviceResultKind.OpenFailed or DeviceResultKind.MacIdentityMismatch or DeviceResultKind.ErrorCode
        or DeviceResultKind.Declined or DeviceResultKind.Cancelled;
}

/// <summary>
/// Timeout, UnsupportedCommand, Unknown and SignalChainFailed are neither confirmed nor definitely
/// not charged, so the outcome stays undecided.
/// </summary>
public enum DeviceResultKind
{
    /// <summary>Cihaz işlemi onayladı.</summary>
    Confirmed,
    /// <summary>Sürücü/port yapılandırılmamış.</summary>
    DriverNotConfigured,
    /// <summary>Sürücü açılamadı.</summary>
    OpenFailed,
    /// <summary>Yanıt zaman aşımı — fişin basılıp basılmadığı belirsiz.</summary>
    Timeout,
    /// <summary>Cihaz bu komutu desteklemiyor.</summary>
    UnsupportedCommand,
    /// <summary>Sonuç eksik/tutarsız — otomatik başarı sayılmaz.</summary>
    Unknown,
    /// <summary>Cihaz kimliği (marka/seri) uyuşmazlığı.</summary>
    MacIdentityMismatch,
    /// <summary>Sürücünün kendi hata kodu.</summary>
    ErrorCode,
    /// <summary>Cihaz yanıt zinciri yorumlanamadı.</summary>
    SignalChainFailed,
    /// <summary>Ödeme kart/banka/cihaz tarafından reddedildi.</summary>
    Declined = 9,
    /// <summary>İşlem iptal edildi veya cihazda böyle bir belge yok: tahsilat yapılmadı.</summary>
    Cancelled = 10,
}
