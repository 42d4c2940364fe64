/*
 * Declares payment-device features as bit flags, one bit each, so several combine into a single
 * value and are tested with bitwise AND.
 */
namespace CalleLix.Application.Fiscal
{
    /// <summary>Yerel ödeme cihazının nitelikleri. Cihaz, desteklemediği işlemi
    /// <see cref="DeviceResultKind.Unsupported"/> ile döndürür.</summary>
    [System.Flags]
    public enum FiscalCapabilities
    {
        None = 0,
        ConnectionTest = 1 << 0,
        DeviceInfo = 1 << 1,
        Pairing = 1 << 2,
        CashPayment = 1 << 3,
        CardPayment = 1 << 4,
        SplitPayment = 1 << 5,
        StatusQuery = 1 << 6,
        Cancel = 1 << 7,
        Refund = 1 << 8,
        LineDiscount = 1 << 9,
        /// <summary>
        /// All ORs the ten feature bits together, giving 1023.
        /// </summary>
        All = ConnectionTest | DeviceInfo | Pairing | CashPayment | CardPayment | SplitPayment | StatusQuery
              | Cancel | Refund | LineDiscount
    }
}
