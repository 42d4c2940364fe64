/*
 * Holds one immutable report for a single business day or a range of days. It covers activity
 * counts, revenue and discounts, VAT rows, payment and collection splits, cash-drawer flow,
 * per-shift, product, category and staff rows, cost and profit, close details and warnings. All
 * stored values are set once through init accessors. A few read-only properties compute totals,
 * averages and the period label from those stored values whenever they are read.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public sealed record DayReport
{
    public string Scope { get; init; } = "";
    public DateTime FromDay { get; init; }
    public DateTime ToDay { get; init; }
    /// <summary>İşletme gün sınırı saati.</summary>
    public int DayStartHour { get; init; }
    public DateTime GeneratedAt { get; init; }
    public string BusinessName { get; init; } = "";
    public string Address { get; init; } = "";
    public string TaxInfo { get; init; } = "";
    public string Terminal { get; init; } = "";
    public DateTime? FirstActivity { get; init; }
    public DateTime? LastActivity { get; init; }

    // Hareket sayıları
    public int SaleCount { get; init; }
    public int CancelledCount { get; init; }
    public int RefundCount { get; init; }

    // Ciro
    public decimal Gross { get; init; }
    /// <summary>Satır iskontolarının toplamı.</summary>
    public decimal LineDiscounts { get; init; }
    /// <summary>Sepet iskontolarının toplamı.</summary>
    public decimal CartDiscounts { get; init; }
    /// <summary>Toplam iskonto = satır + sepet.</summary>
    public decimal DiscountTotal => LineDiscounts + CartDiscounts;
    public decimal NetSales { get; init; }
    /// <summary>Seçim içindeki iadelerin toplamı.</summary>
    public decimal RefundTotal { get; init; }
    /// <summary>NetSales - RefundTotal.</summary>
    public decimal NetAfterRefunds => NetSales - RefundTotal;
    public decimal ItemQuantity { get; init; }
    /// <summary>
    /// Returns 0 when there are no sales, so there is no division by zero. For example, NetSales
    /// 250 over SaleCount 3 gives 83.333…, which Money.Round then rounds.
    /// </summary>
    public decimal AverageBasket => SaleCount == 0 ? 0 : Money.Round(NetSales / SaleCount);

    /// <summary>
    /// The list defaults to empty rather than null, as do the other row lists and Warnings, so
    /// callers can enumerate them without null checks.
    /// </summary>
    public List<VatRow> Vat { get; init; } = new();

    // Ödeme dağılımı (brüt tutar)
    public decimal CashSales { get; init; }
    public decimal CardSales { get; init; }
    public decimal AccountSales { get; init; }
    public int MixedCount { get; init; }
    public decimal MixedCash { get; init; }
    public decimal MixedCard { get; init; }
    public decimal MixedAccount { get; init; }

    // Tahsilatlar (adisyon hareketleri)
    public decimal CashCollections { get; init; }
    public decimal CardCollections { get; init; }

    // Nakit kasa akışı (kapanış özeti için)
    public decimal CashRefunds { get; init; }
    public decimal CardRefunds { get; init; }
    public decimal AccountRefunds { get; init; }
    public decimal OpeningCash { get; init; }
    public decimal CashSalesIn { get; init; }
    public decimal CashIn { get; init; }
    public decimal CashOut { get; init; }
    public decimal Expenses { get; init; }
    public decimal CancelledCash { get; init; }
    public decimal ExpectedCash { get; init; }
    /// <summary>
    /// Both are nullable, so a report can carry no counted amount and no difference.
    /// </summary>
    public decimal? CountedCash { get; init; }
    public decimal? CashDifference { get; init; }

    public List<DayShiftRow> Shifts { get; init; } = new();
    public List<DayProductRow> Products { get; init; } = new();
    public List<DayCategoryRow> Categories { get; init; } = new();

    // Maliyet/kâr
    public decimal CostedRevenue { get; init; }
    public decimal CostTotal { get; init; }
    /// <summary>
    /// Only CostedRevenue enters the profit, so MissingCostRevenue is left out of it.
    /// </summary>
    public decimal Profit => CostedRevenue - CostTotal;
    public int MissingCostLines { get; init; }
    public decimal MissingCostRevenue { get; init; }
    /// <summary>
    /// True only when MissingCostLines is zero. Otherwise Profit covers just part of the revenue.
    /// </summary>
    public bool ProfitComplete => MissingCostLines == 0;

    public List<DayStaffRow> Staff { get; init; } = new();
    public DayCloseInfo? Close { get; init; }
    public List<string> Warnings { get; init; } = new();
    /// <summary>
    /// Comparing .Date ignores the time of day. A one-day report shows the date with its day name
    /// in the DayEndFormatter.Tr culture, and a range shows both dates joined by a dash.
    /// </summary>
    public string PeriodText => FromDay.Date == ToDay.Date
        ? FromDay.ToString("dd.MM.yyyy dddd", DayEndFormatter.Tr)
        : $"{FromDay:dd.MM.yyyy} – {ToDay:dd.MM.yyyy}";
}
