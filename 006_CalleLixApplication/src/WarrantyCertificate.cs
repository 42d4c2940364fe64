/*
 * Builds a read-only warranty record document for one sold item from its serial info, the shop
 * settings and the current local time. Build first rejects any item that CanIssue refuses, then
 * derives the warranty length in months, collects header lines from the non-empty settings fields,
 * and fills two tables that go into a ReportDocument with a fixed disclaimer footer. Every date is
 * formatted with the tr-TR culture through D.
 */
using System.Globalization;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>
/// Satılmış bir ürün için satıcı işletmenin satış ve garanti kaydını rapor
/// belgesi olarak üretir (v1.0.3) — salt okunur.
/// </summary>
public static partial class WarrantyCertificate
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Formats as day.month.year and returns an em dash when the date is null, so table cells are
    /// never empty.
    /// </summary>
    private static string D(DateTime? d) => d?.ToString("dd.MM.yyyy", Tr) ?? "—";

    /// <summary>
    /// Garanti kaydı belgesi: ürün ve satış bilgileri ile garanti durumu.
    /// Başlıkta işletmenin adresi, telefonu ve vergi dairesi/numarası yer alır.
    /// </summary>
    public static ReportDocument Build(SerialInfo i, PosSettings s, DateTime nowLocal)
    {
        if (!CanIssue(i))
        {
            throw new PosException("Garanti belgesi yalnızca satılmış ürün için düzenlenir.");
        }

        // Counts whole calendar months and ignores the day of the month: a start in March and an
        // end in February of the next year gives 12 + 2 - 3 = 11. The result is null unless both
        // ends are set.
        var months = i.WarrantyStart is DateTime ws && i.WarrantyEnd is DateTime we
            ? (we.Year - ws.Year) * 12 + we.Month - ws.Month
            : (int?)null;

        var header = new List<string>();
        if (s.Address.Length > 0)
        {
            header.Add(s.Address);
        }
        if (s.Phone.Length > 0)
        {
            header.Add($"Tel: {s.Phone}");
        }
        if (s.TaxOffice.Length > 0 || s.TaxNo.Length > 0)
        {
            // Trim removes the stray space left when only one of the office or the number is
            // filled in.
            header.Add($"Vergi dairesi / no: {s.TaxOffice} {s.TaxNo}".Trim());
        }

        // The warranty table becomes a single note row when the item is not tracked or has no
        // start date. Otherwise its status row is labelled with nowLocal's date.
        ReportTable[] tables =
        [
            new("Ürün ve satış", ["Bilgi", "Değer"],
            [
                ["Ürün", i.Product],
                ["Seri numarası", i.Serial],
                ["Satış tarihi", D(i.SoldAt)],
                ["Fiş no", i.ReceiptSeq is long seq ? $"#{seq:D6}" : "—"],
                ["Müşteri", i.Customer ?? "—"],
                ["Satışı yapan", i.SoldBy ?? "—"],
                ["Teslim tarihi", i.DeliveredAt is null ? $"{D(i.SoldAt)} (satış tarihi)" : D(i.DeliveredAt)],
            ]),
            new("Garanti", ["Bilgi", "Değer"],
                i.Warranty == WarrantyState.NotTracked || i.WarrantyStart is null
                    ? [["Garanti takibi", "Bu ürün için işletmede garanti süresi tanımlı değil."]]
                    :
                    [
                        ["Başlangıç", D(i.WarrantyStart)],
                        ["Bitiş", D(i.WarrantyEnd)],
                        ["Süre", months is int m ? $"{m} ay" : "—"],
                        [$"Durum ({nowLocal.ToString("dd.MM.yyyy", Tr)})",
                            i.Warranty switch
                            {
                                WarrantyState.Active => $"Devam ediyor · {i.WarrantyDaysLeft} gün kaldı",
                                WarrantyState.Expired => "Süresi doldu",
                                WarrantyState.Ended => "Sona erdi (ürün iade edildi)",
                                _ => "—",
                            }],
                    ]),
        ];

        // The title falls back to the generic word for "business" when no business name is set.
        return new ReportDocument(
            $"Garanti Kaydı — {(s.BusinessName.Length > 0 ? s.BusinessName : "İşletme")}",
            $"{i.Product} · seri {i.Serial}",
            header,
            tables,
            $"Bu belge satıcı işletmenin satış ve garanti kaydıdır; üretici veya ithalatçının " +
            $"düzenlediği garanti belgesinin yerine geçmez. Garanti başvurusunda ürünün " +
            $"faturası/fişi ve üretici garanti belgesi ile birlikte saklayınız. Belge tarihi: " +
            $"{nowLocal.ToString("dd.MM.yyyy HH:mm", Tr)}");
    }
}
