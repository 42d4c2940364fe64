/*
 * Names the events that can trigger a sound: scanning, payment, shift and staff changes, errors
 * and server connectivity.
 */
namespace CalleLix.Application;

public enum SoundEvent
{
    ScanOk,
    ItemAdded,
    NotFound,
    StockLow,
    InvalidBarcode,
    PayCash,
    PayCard,
    PayAccount,
    PaySplit,
    PaymentDone,
    PaymentFailed,
    Cancelled,
    StaffSwitched,
    ShiftOpened,
    ShiftClosed,
    CriticalError,
    ServerLost,
    ServerBack
}
