/*
 * Turns a DayReport into two outputs: a ReportDocument of titled tables with header lines and a
 * disclaimer footer, and a fixed-width plain-text page for thermal printers. Both outputs call the
 * same row builders (SalesRows, PaymentRows, CashRows, ProfitRows), so a figure is formatted
 * identically in each. Thermal lays out its rows with local helpers that depend on Wrap to split
 * text to the column width. All members are static and share no mutable state, so they can be
 * called in any order.
 */
using System.Globalization;
using System.Text;

namespace CalleLix.Application;

/// <summary>
/// Renders DayReport as a structured document and as thermal-printer text.
/// Both are built from the same row builders, so their figures agree.
/// </summary>
public static class DayEndFormatter
{
    /// <summary>
    /// Every amount, quantity and date is formatted with this culture, so "N2" gives dot grouping
    /// and a decimal comma: 1234.5 becomes "1.234,50".
    /// </summary>
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public const string Disclaimer =
        "Satış gün sonu raporudur. Mali onaylı yazarkasa Z raporu değildir; mali değeri yoktur.";

    private static string M(decimal v) => v.ToString("N2", Tr);
    /// <summary>
    /// A null amount renders as a dash, so a missing value such as cash that was never counted
    /// stays distinguishable from a real zero.
    /// </summary>
    private static string M(decimal? v) => v is { } x ? M(x) : "—";
    /// <summary>
    /// Quantities keep up to three decimals and drop trailing zeros: 2.500 becomes "2,5" and 3
    /// becomes "3".
    /// </summary>
    private static string Q(decimal v) => v.ToString("0.###", Tr);

    private static string T(DateTime? utc)
    {
        if (utc is not { } u) return "—";
        // The value is relabelled as UTC whatever its Kind before conversion, so an Unspecified
        // timestamp is still shifted to the machine's local zone.
        var local = DateTime.SpecifyKind(u, DateTimeKind.Utc).ToLocalTime();
        return local.ToString("dd.MM.yyyy HH:mm", Tr);
    }

    // The profit label states its basis and marks the result as incomplete
    // when some sold lines have no recorded cost.

    public static string ProfitLabel(DayReport r) =>
        r.ProfitComplete
            ? "Brüt kâr (satış anındaki maliyetle)"
            : "Brüt kâr — EKSİK (yalnızca maliyeti kayıtlı satışlar)";

    // Row builders shared by the document and the thermal page.

    public static List<string[]> SalesRows(DayReport r) => new()
    {
        new[] { "Tamamlanan satış", r.SaleCount.ToString() },
        new[] { "İptal edilen satış", r.CancelledCount.ToString() },
        new[] { "İade işlemi", r.RefundCount.ToString() },
        new[] { "Brüt satış", M(r.Gross) },
        new[] { "Satır indirimleri (−)", M(r.LineDiscounts) },
        new[] { "Sepet indirimleri (−)", M(r.CartDiscounts) },
        new[] { "NET SATIŞ — KDV DAHİL", M(r.NetSales) },
        new[] { "İadeler (−)", M(r.RefundTotal) },
        new[] { "İADE SONRASI NET", M(r.NetAfterRefunds) },
        new[] { "Satılan ürün miktarı", Q(r.ItemQuantity) },
        new[] { "Ortalama sepet", M(r.AverageBasket) },
    };

    /// <summary>
    /// The sales total is summed here from the three payment kinds instead of read from the report.
    /// Collections and refunds come after it, so they stay out of the total.
    /// </summary>
    public static List<string[]> PaymentRows(DayReport r)
    {
        var rows = new List<string[]>
        {
            new[] { "Nakit satış", M(r.CashSales) },
            new[] { "Kart satış", M(r.CardSales) },
            new[] { "Veresiye (cari) satış", M(r.AccountSales) },
            new[] { "SATIŞ TOPLAMI", M(r.CashSales + r.CardSales + r.AccountSales) },
        };
        // The mixed-payment breakdown is added only when mixed sales exist. Its value cell is
        // empty, so Thermal prints it as wrapped text with no right-aligned amount.
        if (r.MixedCount > 0)
            rows.Add(new[] { $"  karma ödemeli {r.MixedCount} satış: nakit {M(r.MixedCash)} · kart {M(r.MixedCard)} · veresiye {M(r.MixedAccount)}", "" });
        // The row with an empty label is a spacer. Thermal turns it into a blank line.
        rows.AddRange(new[]
        {
            new[] { "", "" },
            new[] { "Cari tahsilat — nakit (satış değildir)", M(r.CashCollections) },
            new[] { "Cari tahsilat — kart (satış değildir)", M(r.CardCollections) },
            new[] { "Nakit iade", M(r.CashRefunds) },
            new[] { "Kart iade", M(r.CardRefunds) },
            new[] { "Cariye iade", M(r.AccountRefunds) },
        });
        return rows;
    }

    /// <summary>
    /// In the last row the label follows the sign of CashDifference. A null difference matches
    /// neither pattern, so it gets the neutral label and a dash.
    /// </summary>
    public static List<string[]> CashRows(DayReport r) => new()
    {
        new[] { "Açılış nakdi", M(r.OpeningCash) },
        new[] { "Nakit satış (+)", M(r.CashSalesIn) },
        new[] { "Nakit cari tahsilat (+)", M(r.CashCollections) },
        new[] { "Diğer nakit girişi (+)", M(r.CashIn) },
        new[] { "Nakit iade (−)", M(r.CashRefunds) },
        new[] { "Satış iptali nakit (−)", M(r.CancelledCash) },
        new[] { "Kasa çıkışı (−)", M(r.CashOut) },
        new[] { "Gider (−)", M(r.Expenses) },
        new[] { "BEKLENEN KAPANIŞ NAKDİ", M(r.ExpectedCash) },
        new[] { "Sayılan nakit", M(r.CountedCash) },
        new[] { r.CashDifference is < 0 ? "KASA AÇIĞI" : r.CashDifference is > 0 ? "KASA FAZLASI" : "Kasa farkı",
                M(r.CashDifference) },
    };

    /// <summary>
    /// The profit label comes from ProfitLabel, so the row names its cost basis and marks an
    /// incomplete result.
    /// </summary>
    public static List<string[]> ProfitRows(DayReport r)
    {
        var rows = new List<string[]>
        {
            new[] { "Maliyeti kayıtlı satışların cirosu (iadeler düşülmüş)", M(r.CostedRevenue) },
            new[] { "Maliyet toplamı (satış anındaki)", M(r.CostTotal) },
            new[] { ProfitLabel(r), M(r.Profit) },
        };
        // Lines without a recorded cost are listed rather than hidden.
        if (!r.ProfitComplete)
            rows.Add(new[] { $"Maliyeti girilmemiş {r.MissingCostLines} satış satırı kâr hesabına dahil değil", M(r.MissingCostRevenue) });
        // The discount row is always appended last, after the optional missing-cost row.
        rows.Add(new[] { "İndirim kaynaklı gelir düşüşü", M(r.DiscountTotal) });
        return rows;
    }

    public static ReportDocument ToDocument(DayReport r)
    {
        var header = new List<string>();
        // The address and tax lines are included only when they are non-blank.
        if (!string.IsNullOrWhiteSpace(r.Address)) header.Add(r.Address!);
        if (!string.IsNullOrWhiteSpace(r.TaxInfo)) header.Add(r.TaxInfo!);
        // The business-day start is mentioned only for a nonzero hour, padded to two digits: 6
        // prints as "06:00".
        header.Add($"Kapsam: {r.Scope}" + (r.DayStartHour > 0 ? $" · iş günü {r.DayStartHour:00}:00'da başlar" : ""));
        header.Add($"İlk işlem: {T(r.FirstActivity)} · son işlem: {T(r.LastActivity)} · kasa: {r.Terminal}");
        // A closed day shows its time, who closed it and an optional note. Otherwise the header
        // says that the figures are a live snapshot.
        header.Add(r.Close is { } c
            ? $"GÜN KAPATILDI: {T(c.ClosedAt)} · {c.ClosedBy}" + (c.Note == null ? "" : $" · {c.Note}")
            : "Gün sonu kapanışı yapılmadı (rapor anlık durumu gösterir).");
        foreach (var w in r.Warnings) header.Add($"DİKKAT: {w}");

        // NumericColumns lists the zero-based indexes of columns holding numbers. In the VAT table
        // all four columns are numeric, including the rate.
        var sections = new List<ReportTable>
        {
            new("Genel satış özeti", new[] { "Kalem", "Değer" }, SalesRows(r), NumericColumns: new[] { 1 }),

            new("KDV dağılımı (iadeler düşülmüş)",
                new[] { "KDV oranı %", "Matrah", "KDV", "Toplam" },
                r.Vat.Select(v => new[] { v.Rate.ToString("0.##", Tr), M(v.Base), M(v.Vat), M(v.Total) }).ToList(),
                Footer: $"Toplam matrah {M(r.Vat.Sum(v => v.Base))} · KDV {M(r.Vat.Sum(v => v.Vat))}",
                NumericColumns: new[] { 0, 1, 2, 3 }),

            new("Ödeme yöntemleri", new[] { "Kalem", "Tutar" }, PaymentRows(r),
                Footer: "Cari tahsilat ciroya eklenmez: veresiye satış, satıldığı gün bir kez ciroya yazılmıştır.",
                NumericColumns: new[] { 1 }),

            new("Kasa mutabakatı", new[] { "Kalem", "Tutar" }, CashRows(r), NumericColumns: new[] { 1 }),

            new("Vardiyalar",
                new[] { "Personel", "Açılış", "Kapanış", "Kapatan", "Açılış nakdi", "Beklenen", "Sayılan", "Fark", "Açıklama" },
                r.Shifts.Select(s => new[]
                {
                    s.Cashier, T(s.OpenedAt), s.ClosedAt is null ? "AÇIK" : T(s.ClosedAt), s.ClosedBy ?? "",
                    M(s.OpeningCash), M(s.Expected), M(s.Counted), M(s.Difference), s.Note ?? "",
                }).ToList(),
                NumericColumns: new[] { 4, 5, 6, 7 }),

            new("Personel",
                new[] { "Personel", "Satış", "Ciro", "Tahsilat", "İndirim", "İade adedi", "İade tutarı", "İptal", "Kasa farkı" },
                r.Staff.Select(s => new[]
                {
                    s.Name, s.SaleCount.ToString(), M(s.SalesTotal), M(s.Collections), M(s.Discount),
                    s.RefundCount.ToString(), M(s.RefundTotal), s.CancelCount.ToString(), M(s.CashDifference),
                }).ToList(),
                NumericColumns: new[] { 1, 2, 3, 4, 5, 6, 7, 8 }),

            new("Kâr ve maliyet", new[] { "Kalem", "Tutar" }, ProfitRows(r), NumericColumns: new[] { 1 }),

            new("Kategori bazlı satış",
                new[] { "Kategori", "Miktar", "Ciro" },
                r.Categories.Select(c => new[] { c.Category, Q(c.Quantity), M(c.Revenue) }).ToList(),
                NumericColumns: new[] { 1, 2 }),

            new("Ürün bazlı satış",
                new[] { "Ürün", "Kategori", "Miktar", "Ciro", "İndirim", "İade miktarı", "İade tutarı", "Maliyet", "Brüt kâr" },
                r.Products.Select(p => new[]
                {
                    p.Product, p.Category, Q(p.Quantity), M(p.Revenue), M(p.Discount),
                    p.RefundedQty == 0 ? "" : Q(p.RefundedQty), p.RefundedAmount == 0 ? "" : M(p.RefundedAmount),
                    M(p.Cost), M(p.Profit),
                }).ToList(),
                Footer: $"{r.Products.Count} ürün", NumericColumns: new[] { 2, 3, 4, 5, 6, 7, 8 }),
        };

        // The subtitle formats GeneratedAt as given, without the UTC-to-local conversion that T
        // applies.
        return new ReportDocument(
            Title: "Satış Gün Sonu Raporu",
            SubTitle: $"{r.BusinessName} · {r.PeriodText} · oluşturma {r.GeneratedAt.ToString("dd.MM.yyyy HH:mm", Tr)}",
            HeaderLines: header,
            Sections: sections,
            Footer: Disclaimer);
    }

    /// <summary>
    /// Plain-text day-end page for thermal printers, built from the same row
    /// builders as the document and fitted to 32 or 48 columns.
    /// </summary>
    public static string Thermal(DayReport r, int paperWidthMm)
    {
        // 58 mm paper gets 32 characters per line. Any other width gets 48.
        var width = paperWidthMm == 58 ? 32 : 48;
        var sb = new StringBuilder();
        void Center(string s)
        {
            // Each wrapped line is padded on the left by half of the spare width. Integer division
            // puts an odd leftover character on the right.
            foreach (var l in Wrap(s, width)) sb.AppendLine(new string(' ', Math.Max(0,(width - l.Length) / 2)) + l);
        }
        void Line() => sb.AppendLine(new string('-', width));
        void Text(string s) { foreach (var l in Wrap(s, width)) sb.AppendLine(l); }
        void Row(string label, string value)
        {
            // A row with no value is printed as plain wrapped text.
            if (value.Length == 0) { Text(label); return; }
            // A row fits on one line only if at least one space separates label and value. For
            // example, at width 32 a 20-character label and an 8-character value leave 4 padding
            // spaces.
            if (label.Length + value.Length + 1 <= width)
            {
                sb.AppendLine(label + new string(' ', width - label.Length - value.Length) + value);
                return;
            }
            // Long label + money: wrap the label, keep the amount on the last line's right edge.
            var parts = Wrap(label, width - value.Length - 1);
            for (var i = 0; i < parts.Count - 1; i++) sb.AppendLine(parts[i]);
            var last = parts[^1];
            // At least one space is always kept between the label and the value.
            sb.AppendLine(last + new string(' ', Math.Max(1, width - last.Length - value.Length)) + value);
        }
        void Section(string title, IEnumerable<string[]> rows)
        {
            Line();
            Center(title.ToUpper(Tr));
            Line();
            foreach (var r in rows)
            {
                // Rows with an empty label become blank lines. Other labels are trimmed, so the
                // indent on the mixed-payment row is dropped here.
                if (r[0].Length == 0) sb.AppendLine();
                else Row(r[0].Trim(), r.Length > 1 ? r[1] : "");
            }
        }
        // A fixed fallback name is used when the business name is blank.
        Center(string.IsNullOrWhiteSpace(r.BusinessName) ? "CALLELIX" : r.BusinessName.ToUpper(Tr));
        if (!string.IsNullOrWhiteSpace(r.Address)) Center(r.Address!);
        Center("SATIŞ GÜN SONU RAPORU");
        Center(r.PeriodText);
        Text($"Kapsam: {r.Scope}");
        Text($"Oluşturma: {r.GeneratedAt.ToString("dd.MM.yyyy HH:mm", Tr)}");
        Text($"İlk işlem: {T(r.FirstActivity)}");
        Text($"Son işlem: {T(r.LastActivity)}");
        if (r.Close is { } dc) Text($"GÜN KAPATILDI: {T(dc.ClosedAt)} {dc.ClosedBy}");
        foreach (var w in r.Warnings) Text($"! {w}");

        Section("Satış özeti", SalesRows(r));
        // Each VAT rate becomes two label/value rows, one for the base and one for the VAT,
        // because the four-column table is too wide for paper.
        Section("KDV", r.Vat.SelectMany(v => new[] { new[] { "%" + v.Rate.ToString("0.##", Tr) + " matrah", M(v.Base) }, new[] { "%" + v.Rate.ToString("0.##", Tr) + " KDV", M(v.Vat) } }));
        Section("Ödeme yöntemleri", PaymentRows(r));
        Section("Kasa mutabakatı", CashRows(r));

        if (r.Shifts.Count > 0)
        {
            Line(); Center("VARDİYALAR"); Line();
            foreach (var s in r.Shifts)
            {
                Text(s.Cashier);
                // For a closed shift only the last five characters of "dd.MM.yyyy HH:mm" are kept,
                // which is the time. An open shift shows its open marker instead.
                Row("  " + T(s.OpenedAt), s.ClosedAt is null ? "AÇIK" : T(s.ClosedAt)[^5..]);
                Row("  beklenen", M(s.Expected));
                // The counted and difference lines appear only when a count was recorded.
                if (s.Counted is not null) { Row("  sayılan", M(s.Counted)); Row("  fark", M(s.Difference)); }
                if (!string.IsNullOrWhiteSpace(s.Note)) Text($"  not: {s.Note}");
            }
        }
        if (r.Staff.Count > 0)
        {
            Line(); Center("PERSONEL"); Line();
            foreach (var s in r.Staff)
            {
                // The staff name sits on the left with its sale count aligned to the right.
                Row(s.Name, $"{s.SaleCount} satış");
                Row("  ciro", M(s.SalesTotal));
                // Zero collections, discounts, refunds and cancellations are skipped to save
                // paper.
                if (s.Collections != 0) Row("  tahsilat", M(s.Collections));
                if (s.Discount != 0) Row("  indirim", M(s.Discount));
                if (s.RefundCount != 0) Row($"  iade ({s.RefundCount})", M(s.RefundTotal));
                if (s.CancelCount != 0) Row("  iptal", s.CancelCount.ToString());
            }
        }
        Section("Kâr ve maliyet", ProfitRows(r));
        if (r.Products.Count > 0)
        {
            Line(); Center("EN ÇOK SATAN ÜRÜNLER"); Line();
            // At most the first 15 products are printed, in the order the report lists them.
            foreach (var p in r.Products.Take(15))
                Row(Q(p.Quantity) + " x " + p.Product, M(p.Revenue));
        }
        Line();
        Text(Disclaimer);
        return sb.ToString();
    }

    /// <summary>Hard-wrap to a character width without breaking mid-word where avoidable.</summary>
    public static List<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        // The width is clamped to at least 4, so the slicing below always advances.
        width = Math.Max(4, width);
        var cur = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var w = word;
            // A word longer than the width is cut into width-sized pieces, and any pending line is
            // flushed first. For example, at width 4 "ABCDEFGHIJ" yields "ABCD" and "EFGH", and
            // "IJ" continues as the current line.
            while (w.Length > width)
            {
                if (cur.Length > 0) { lines.Add(cur); cur = ""; }
                lines.Add(w[..width]);
                w = w[width..];
            }
            // Words are packed greedily: a word joins the current line only if the line plus a
            // space plus the word still fits.
            if (cur.Length == 0) cur = w;
            else if (cur.Length + 1 + w.Length <= width) cur += " " + w;
            else { lines.Add(cur); cur = w; }
        }
        // Empty or all-space input still returns one empty line, so Row can always read parts[^1].
        if (cur.Length > 0 || lines.Count == 0) lines.Add(cur);
        return lines;
    }
}
