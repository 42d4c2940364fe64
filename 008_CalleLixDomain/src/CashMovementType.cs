namespace CalleLix.Domain;

/// <summary>
/// Kasa hareketi türü.
///
/// Ödeme şekline göre farklı ele alınır:
/// - Nakit satış → kasaya giriş olur (burada)
/// - Kartla satış → kasaya giriş olmaz
/// - Nakit satış iadesi → kasadan çıkış olur (burada)
/// </summary>
public enum CashMovementType
{
    /// <summary>Nakit satış ödemesi.</summary>
    SaleCash = 1,
    /// <summary>Nakit satış iptali.</summary>
    SaleCancelCash = 2,
    /// <summary>
    /// No member covers card sales, which is consistent with card payments never entering the
    /// drawer.
    /// </summary>
    CashIn = 3,          // Nakit girişi
    CashOut = 4,         // Nakit çıkışı
    Expense = 5,         // Gider
    Refund = 6,          // Satış iadesi nakit çıkışı
    /// <summary>Cari hesaba nakit tahsilat.</summary>
    AccountCollection = 7,
}
