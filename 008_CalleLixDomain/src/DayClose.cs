namespace CalleLix.Domain;

/// <summary>
/// Gün Sonu Kasa Kapanışı / Z-raporu: satış sayıları, iadeler, tahsilatlar,
/// beklenen nakit, sayılan nakit ve varsa fark bilgileri kaydedilir.
///
/// <see cref="BusinessDate"/> takvim günü olarak tutulur; <see cref="ClosedAt"/> ise UTC zaman damgasıdır.
/// </summary>
public class DayClose
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// TerminalId may be null; Terminal keeps the terminal's name as text.
    /// </summary>
    public Guid? TerminalId { get; set; }
    public string Terminal { get; set; } = "";
    public DateTime BusinessDate { get; set; }
    public DateTime ClosedAt { get; set; } = DateTime.UtcNow;
    public Guid ClosedByUserId { get; set; }
    public int SaleCount { get; set; }
    public decimal NetSales { get; set; }
    public decimal RefundTotal { get; set; }
    public decimal CashSales { get; set; }
    public decimal CardSales { get; set; }
    public decimal AccountSales { get; set; }
    public decimal Collections { get; set; }
    public decimal ExpectedCash { get; set; }
    /// <summary>
    /// Null means no count was entered, as opposed to a count of zero. Difference is nullable for
    /// the same reason.
    /// </summary>
    public decimal? CountedCash { get; set; }
    public decimal? Difference { get; set; }

    public int OpenShifts { get; set; }
    public string? Note { get; set; }
}
