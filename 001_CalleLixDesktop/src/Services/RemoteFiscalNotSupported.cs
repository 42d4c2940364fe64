/*
 * Stands in as the integrated checkout service on a terminal connected to the central server.
 * Listing returns an empty list. Completing, reconciling and manual resolution all throw a
 * PosException with one shared message telling the user to turn the integration off.
 */
using CalleLix.Application;
using CalleLix.Application.Fiscal;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Merkeze bağlı kasada yazarkasa POS entegrasyonu desteklenmez: liste boş döner,
/// diğer işlemler anlaşılır bir iletiyle reddedilir.
/// </summary>
public sealed class RemoteFiscalNotSupported : IIntegratedCheckoutService
{
    private const string Msg =
        "Yazarkasa POS entegrasyonu merkeze bağlı kasada henüz desteklenmiyor. " +
        "Ayarlar'dan entegrasyonu kapatın veya standart satış kullanın.";

    public Task<CheckoutResult> CompleteAsync(CheckoutRequest r, CancellationToken ct = default)
        => throw new PosException(Msg);

    /// <summary>
    /// A new empty list on every call, so callers can change it without affecting later calls.
    /// </summary>
    public Task<List<FiscalTxRow>> ListAsync(bool openOnly, int take = 100)
        => Task.FromResult(new List<FiscalTxRow>());

    public Task<string> ReconcileAsync(Guid fiscalTxId, SessionUser by, CancellationToken ct = default)
        => throw new PosException(Msg);

    public Task ResolveManuallyAsync(Guid fiscalTxId, bool paid, string? receiptNo, string? note, SessionUser by)
        => throw new PosException(Msg);
}
