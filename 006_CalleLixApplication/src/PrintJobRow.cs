using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// Kasa baskı köprüsünün sıraya aldığı (veya denediği) bir iş — Kasa'nın
/// "son iş durumu" satırı için okunan projeksiyon.
/// </summary>
/// <param name="Id">İş ID'si.</param>
/// <param name="At">İşin denemesi/gönderilmesi anı (UTC).</param>
/// <param name="Kind">Fiş mi, para çekmecesi açma mı?</param>
/// <param name="Status">Durum.</param>
/// <param name="Attempts">Bu işe kaç kez deneme yapıldı.</param>
/// <param name="Error">Son hata mesajı.</param>
/// <param name="IsReprint">Yalnız <paramref name="Kind"/> = <see cref="PrintJobKind.Receipt"/>
/// iken anlamlı: bu fiş gerçek bir yeniden basımmış mı? (İlk basım false.)</param>
/// <param name="ReceiptSeq">Yalnız <paramref name="Kind"/> = <see cref="PrintJobKind.Receipt"/>
/// iken anlamlı: basılan fişin sıra numarası; para-çekmecesi-kick işleri için
/// null.</param>
public sealed record PrintJobRow(
    Guid Id,
    DateTime At,
    PrintJobKind Kind,
    PrintJobStatus Status,
    int Attempts,
    string? Error,
    bool IsReprint,
    long? ReceiptSeq);
