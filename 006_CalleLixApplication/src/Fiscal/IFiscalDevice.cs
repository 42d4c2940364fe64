using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalleLix.Application.Fiscal
{
    /// <summary>Bir marka/protokol yerel ödeme cihazı.</summary>
    public interface IFiscalDevice
    {
        string Brand { get; }

        /// <summary>Gerçek cihaz yerine simülatör — demo/test etiketiyle gösterilmek için.</summary>
        bool IsSimulated { get; }

        /// <summary>
        /// Test the flag before offering an operation in the UI.
        /// </summary>
        FiscalCapabilities Capabilities { get; }

        /// <summary>
        /// Only reports the connection and moves no money.
        /// </summary>
        Task<DeviceResult> TestConnectionAsync(CancellationToken ct);

        /// <summary><paramref name="onDeviceRef"/>, cihaz işlemi kabul eder etmez (devam ederken)
        /// yerel kayda yazılacak cihaz referansını bildirir.</summary>
        Task<DeviceResult> SubmitSaleAsync(FiscalSaleRequest request,
            Func<string, Task> onDeviceRef, CancellationToken ct);

        /// <summary>Sorgu/iptal cihaz ref'iyle yapılır; asla tekrar ödeme göndermez.</summary>
        Task<DeviceResult> QueryAsync(Guid transactionId, string deviceRef,
            decimal expectedTotal, CancellationToken ct);

        /// <summary>
        /// Needs the deviceRef reported through onDeviceRef during SubmitSaleAsync, so store that
        /// ref before the sale completes.
        /// </summary>
        Task<DeviceResult> CancelAsync(Guid transactionId, string deviceRef,
            CancellationToken ct);
    }

    /// <summary>Ödeme cihazı ayarına göre <see cref="IFiscalDevice"/> üretir.</summary>
    public interface IFiscalDeviceProvider
    {
        /// <summary>
        /// Called with the current settings, so a change of device takes effect on the next call.
        /// </summary>
        IFiscalDevice Resolve(PosSettings settings);
    }
}
