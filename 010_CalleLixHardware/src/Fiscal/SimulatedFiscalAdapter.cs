/*
 * Simulates a fiscal payment device in memory, with the Scenario property choosing each sale's
 * outcome. SubmitSaleAsync returns early, records a confirmed sale in _processed, or parks a paid
 * but unclosed sale in _pending. QueryAsync and CancelAsync answer from those two dictionaries,
 * and CompletePending moves an entry from pending to processed. Both dictionaries are keyed by
 * transaction id, so resubmitting a transaction returns the stored state instead of charging
 * again, and ChargeCount lets tests check this.
 */
using System.Collections.Concurrent;
using CalleLix.Application.Fiscal;

namespace CalleLix.Hardware.Fiscal;

public enum SimScenario
{
    Success, CardDeclined, ConnectionLostBeforePayment, TimeoutThenPaid,
    TimeoutNotPaid, FiscalError, ConnectionLostAfterPaid, WrongTotal
}

/// <summary>
/// Cihaz olmadan satış sonuçlarını taklit eder. Bu sınıf hem tezgâh testi hem de
/// her adaptörün referans sözleşmesidir: ödemenin iki kez geçmesi veya belgenin
/// yarım kalması gibi durumlar senaryolarla sınanır.
/// </summary>
public sealed class SimulatedFiscalAdapter : IFiscalDevice
{
    public SimScenario Scenario { get; set; } = SimScenario.Success;

    /// <summary>
    /// Final results per transaction id; a stored result is returned unchanged by every later
    /// submit or query for that id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DeviceResult> _processed = new();
    /// <summary>
    /// Sales that were charged but whose fiscal document stayed open, held here until
    /// CompletePending closes them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FiscalSaleRequest> _pending = new();
    /// <summary>
    /// Running document number, incremented atomically in Record and formatted as four digits.
    /// </summary>
    private int _docNo;

    /// <summary>Tahsil edilmiş olarak kaç kez kart okutuldu. Tekrar ödeme sınaması tam bunu saymak için.</summary>
    public int ChargeCount { get; private set; }

    public string Brand => "Simülatör";
    public bool IsSimulated => true;
    public FiscalCapabilities Capabilities => FiscalCapabilities.All;

    public Task<DeviceResult> TestConnectionAsync(CancellationToken ct)
        => Task.FromResult(new DeviceResult(DeviceResultKind.Confirmed, "Simülatör bağlı (gerçek cihaz değil)"));

    /// <summary>
    /// Takes the first 8 hex digits of the dash-free id, so the same transaction always gets the
    /// same reference.
    /// </summary>
    private static string Ref(Guid id) => "SIMDOC-" + id.ToString("N")[..8];

    public async Task<DeviceResult> SubmitSaleAsync(FiscalSaleRequest r, Func<string, Task> onDeviceRef, CancellationToken ct)
    {
        // The idempotency check runs before the scenario is consulted, so a recorded or pending
        // transaction never reaches the charging code again.
        if (_processed.TryGetValue(r.TransactionId, out var done)) return done;
        if (_pending.ContainsKey(r.TransactionId))
            return new DeviceResult(DeviceResultKind.Unknown, "Belge cihazda açık", DeviceRef: Ref(r.TransactionId));

        // Returns before onDeviceRef is called, so a sale that never started gets no device
        // reference.
        if (Scenario == SimScenario.ConnectionLostBeforePayment)
            return new DeviceResult(DeviceResultKind.OpenFailed, "Cihaza ulaşılamadı; işlem başlatılmadı");

        var docRef = Ref(r.TransactionId);
        // The reference is handed to the caller before the outcome is known, so a later QueryAsync
        // can use it even after a timeout or decline.
        if (onDeviceRef is not null) await onDeviceRef(docRef);

        switch (Scenario)
        {
            case SimScenario.CardDeclined:
                return new DeviceResult(DeviceResultKind.Declined, "Kart reddedildi", DeviceRef: docRef);
            case SimScenario.TimeoutNotPaid:
                return new DeviceResult(DeviceResultKind.Timeout, "Zaman aşımı", DeviceRef: docRef);
            case SimScenario.FiscalError:
                // Counted here because Record is not called; CompletePending later undoes this
                // increment before Record adds its own.
                ChargeCount++;
                _pending[r.TransactionId] = r;
                return new DeviceResult(DeviceResultKind.Unknown,
                    "Ödeme alındı, mali belge kapanmadı (kâğıt bitti)", DeviceRef: docRef);
            // Paid and recorded while the caller hears a failure, so a later QueryAsync returns
            // the stored Confirmed result.
            case SimScenario.TimeoutThenPaid or SimScenario.ConnectionLostAfterPaid:
                Record(r, docRef);
                return new DeviceResult(DeviceResultKind.Timeout, "Yanıt alınamadı", DeviceRef: docRef);
            default:
                return Record(r, docRef);
        }
    }

    /// <summary>Cihaz belgeyi sonradan kapattığında (elektronik değil, kendi başına). Doğrulama bunu çağırır.</summary>
    public void CompletePending(Guid transactionId)
    {
        // Worked example: FiscalError leaves ChargeCount at 1, it drops to 0 here, and Record
        // raises it back to 1. An unknown id changes nothing.
        if (_pending.TryRemove(transactionId, out var r)) { ChargeCount--; Record(r, Ref(r.TransactionId)); }
    }

    private DeviceResult Record(FiscalSaleRequest r, string docRef)
    {
        ChargeCount++;
        var no = Interlocked.Increment(ref _docNo);
        // WrongTotal adds 1 to the stored total, so a 100.00 sale is recorded as 101.00 and
        // differs from the request.
        var total = Scenario == SimScenario.WrongTotal ? r.Total + 1m : r.Total;
        var info = new FiscalReceiptInfo("Simülatör", "SIM-1", "SIM0000001",
            docRef, no.ToString("D4"), "0001", null, DateTimeOffset.Now, total, "Onaylandı");
        var result = new DeviceResult(DeviceResultKind.Confirmed, null, info, docRef);
        _processed[r.TransactionId] = result;
        return result;
    }

    public Task<DeviceResult> QueryAsync(Guid id, string deviceRef, decimal expectedTotal, CancellationToken ct)
    {
        if (_processed.TryGetValue(id, out var done)) return Task.FromResult(done);

        // Hiç dokunmadıysa simülatörde "ödeme yok", kapatılmadıysa "cihazda açık belge var" der.
        if (_pending.ContainsKey(id))
            return Task.FromResult(new DeviceResult(DeviceResultKind.Unknown, "Belge cihazda açık", DeviceRef: deviceRef));

        // An id that is neither recorded nor pending was never charged by the simulator, so it is
        // reported as Cancelled.
        return Task.FromResult(new DeviceResult(DeviceResultKind.Cancelled, "Cihazda bu işlem için ödeme yok", DeviceRef: deviceRef));
    }

    /// <summary>
    /// A recorded sale is declined because it needs a refund; any other id, including a pending
    /// one, is reported as Cancelled.
    /// </summary>
    public Task<DeviceResult> CancelAsync(Guid id, string deviceRef, CancellationToken ct)
        => Task.FromResult(_processed.ContainsKey(id)
            ? new DeviceResult(DeviceResultKind.Declined, "Tamamlanmış belge iade prosedürü gerektirir")
            : new DeviceResult(DeviceResultKind.Cancelled));
}
