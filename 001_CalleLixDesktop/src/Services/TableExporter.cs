using System.Globalization;
using System.IO;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace CalleLix.Infrastructure.Reporting;

/// <summary>
/// Rapor tablolarını ve belgelerini dosyaya yazar; biçim dosya uzantısından seçilir:
/// .pdf → PDF (A4), .xlsx → Excel çalışma kitabı, diğerleri → CSV (<see cref="TableExport.Csv"/>).
/// Ekranların çağırdığı adla Reporting ad alanında durur; PDF/Excel paketleri masaüstü
/// uygulamasında olduğundan burada yazılmıştır.
/// </summary>
public static class TableExporter
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Tek tablo: başlığın altına işletme adı ve çıktı zamanı yazılır.</summary>
    public static void Save(ReportTable table, string path, string business)
    {
        var header = new List<string>();
        if (!string.IsNullOrWhiteSpace(business)) header.Add(business);
        header.Add("Oluşturma: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", Tr));
        // The table's own title, subtitle and footer are the document's, so they are not printed twice.
        var doc = new ReportDocument(table.Title, table.SubTitle ?? "", header,
            [table with { Title = "", SubTitle = null, Footer = null }], table.Footer ?? "");
        switch (Ext(path))
        {
            case ".pdf": Pdf(doc, path); break;
            case ".xlsx": Xlsx(doc, path); break;
            default: TableExport.Csv(table, path); break;
        }
    }

    /// <summary>Çok bölümlü belge: .xlsx ise Excel, aksi halde PDF.</summary>
    public static void Save(ReportDocument doc, string path)
    {
        if (Ext(path) == ".xlsx") Xlsx(doc, path);
        else Pdf(doc, path);
    }

    private static string Ext(string path) => Path.GetExtension(path).ToLowerInvariant();

    // ───────────────────────────── Excel

    /// <summary>
    /// Tek sayfa: başlık, alt başlık, üst satırlar, sonra her bölüm (başlık, sütun başlıkları,
    /// satırlar, alt toplam). Sayısal sütunlardaki Türkçe biçimli değerler sayı olarak yazılır.
    /// </summary>
    public static void Xlsx(ReportDocument doc, string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(SheetName(doc.Title));
        var r = 1;
        ws.Cell(r, 1).Value = doc.Title;
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 14;
        r++;
        if (!string.IsNullOrWhiteSpace(doc.SubTitle)) ws.Cell(r++, 1).Value = doc.SubTitle;
        foreach (var line in doc.HeaderLines) ws.Cell(r++, 1).Value = line;
        var widest = 1;
        foreach (var s in doc.Sections)
        {
            r++;
            if (!string.IsNullOrWhiteSpace(s.Title))
            {
                ws.Cell(r, 1).Value = s.Title;
                ws.Cell(r, 1).Style.Font.Bold = true;
                r++;
            }
            if (!string.IsNullOrWhiteSpace(s.SubTitle)) ws.Cell(r++, 1).Value = s.SubTitle;
            for (var c = 0; c < s.Headers.Length; c++)
            {
                var cell = ws.Cell(r, c + 1);
                cell.Value = s.Headers[c];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#EEF1F4");
                cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            }
            widest = Math.Max(widest, s.Headers.Length);
            r++;
            foreach (var row in s.Rows)
            {
                for (var c = 0; c < row.Length; c++)
                {
                    var cell = ws.Cell(r, c + 1);
                    var text = row[c] ?? "";
                    if (s.NumericColumns?.Contains(c) == true && TryNumber(text, out var n))
                    {
                        cell.Value = n;
                        cell.Style.NumberFormat.Format = n == Math.Round(n) && !text.Contains(',') ? "#,##0" : "#,##0.00";
                    }
                    else cell.Value = text;
                }
                r++;
            }
            if (!string.IsNullOrWhiteSpace(s.Footer))
            {
                ws.Cell(r, 1).Value = s.Footer;
                ws.Cell(r, 1).Style.Font.Bold = true;
                r++;
            }
        }
        if (!string.IsNullOrWhiteSpace(doc.Footer)) ws.Cell(r + 1, 1).Value = doc.Footer;
        ws.Columns(1, widest).AdjustToContents(8.0, 60.0);
        wb.SaveAs(path);
    }

    /// <summary>"1.234,56", "1.234,56 ₺", "-12", "%18" gibi metinleri sayıya çevirir.</summary>
    private static bool TryNumber(string text, out decimal value)
    {
        var t = text.Replace("₺", "").Replace("TL", "").Replace("%", "").Trim();
        return decimal.TryParse(t, NumberStyles.Number, Tr, out value) && t.Length > 0;
    }

    /// <summary>Excel sayfa adı: en çok 31 karakter, : \ / ? * [ ] olmadan.</summary>
    private static string SheetName(string title)
    {
        var s = new string((title ?? "").Where(ch => ":\\/?*[]".IndexOf(ch) < 0).ToArray()).Trim();
        if (s.Length == 0) s = "Rapor";
        return s.Length > 31 ? s[..31] : s;
    }

    // ───────────────────────────── PDF

    private const double Margin = 40;

    /// <summary>
    /// A4 PDF: yedi sütundan genişi yatay basılır. Uzun tablolar sayfa sonunda bölünür ve yeni
    /// sayfada sütun başlıkları tekrarlanır; hücreye sığmayan metin "…" ile kısaltılır.
    /// </summary>
    public static void Pdf(ReportDocument doc, string path)
    {
        UseWindowsFonts();
        using var pdf = new PdfDocument();
        pdf.Info.Title = doc.Title;
        var landscape = doc.Sections.Any(s => s.Headers.Length > 7);
        var title = new XFont("Segoe UI", 16, XFontStyleEx.Bold);
        var sub = new XFont("Segoe UI", 11, XFontStyleEx.Bold);
        var small = new XFont("Segoe UI", 8.5, XFontStyleEx.Regular);
        var body = new XFont("Segoe UI", 9, XFontStyleEx.Regular);
        var bold = new XFont("Segoe UI", 9, XFontStyleEx.Bold);
        var soft = new XSolidBrush(XColor.FromArgb(100, 110, 120));
        var line = new XPen(XColor.FromArgb(200, 205, 210), 0.5);
        var headBg = new XSolidBrush(XColor.FromArgb(238, 241, 244));

        PdfPage page = null!;
        XGraphics g = null!;
        double y = 0, width = 0, bottom = 0;
        void NewPage()
        {
            g?.Dispose();
            page = pdf.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            if (landscape) page.Orientation = PdfSharp.PageOrientation.Landscape;
            g = XGraphics.FromPdfPage(page);
            width = page.Width.Point - 2 * Margin;
            bottom = page.Height.Point - Margin - 14;
            y = Margin;
        }
        void Line(string text, XFont font, XBrush brush, double gap = 2)
        {
            if (y + font.Height > bottom) NewPage();
            g.DrawString(Fit(g, text, font, width), font, brush, new XRect(Margin, y, width, font.Height), XStringFormats.TopLeft);
            y += font.Height + gap;
        }

        NewPage();
        Line(doc.Title, title, XBrushes.Black, 4);
        if (!string.IsNullOrWhiteSpace(doc.SubTitle)) Line(doc.SubTitle, sub, XBrushes.Black, 4);
        foreach (var h in doc.HeaderLines) Line(h, small, soft);

        foreach (var s in doc.Sections)
        {
            if (s.Rows.Count == 0 && string.IsNullOrWhiteSpace(s.Footer)) continue;
            y += 10;
            // A section title is not left alone at the bottom of a page.
            if (y + 3 * (bold.Height + 6) > bottom) NewPage();
            if (!string.IsNullOrWhiteSpace(s.Title)) Line(s.Title, sub, XBrushes.Black, 4);
            if (!string.IsNullOrWhiteSpace(s.SubTitle)) Line(s.SubTitle, small, soft);

            // The first column gets twice the share of the others (it usually holds names).
            var n = Math.Max(1, s.Headers.Length);
            var unit = width / (n + 1);
            double ColX(int c) => Margin + (c == 0 ? 0 : unit * (c + 1));
            double ColW(int c) => c == 0 ? unit * 2 : unit;
            var rowH = body.Height + 6;

            void Row(IReadOnlyList<string> cells, XFont font, bool header)
            {
                if (y + rowH > bottom)
                {
                    NewPage();
                    if (!header) Row(s.Headers, bold, true);
                }
                if (header) g.DrawRectangle(headBg, Margin, y, width, rowH);
                for (var c = 0; c < n; c++)
                {
                    var text = c < cells.Count ? cells[c] ?? "" : "";
                    var right = s.NumericColumns?.Contains(c) == true;
                    var rect = new XRect(ColX(c) + 3, y + 3, ColW(c) - 6, font.Height);
                    g.DrawString(Fit(g, text, font, rect.Width), font, XBrushes.Black, rect,
                        right ? XStringFormats.TopRight : XStringFormats.TopLeft);
                }
                y += rowH;
                g.DrawLine(line, Margin, y, Margin + width, y);
            }

            if (s.Headers.Length > 0) Row(s.Headers, bold, true);
            foreach (var r in s.Rows) Row(r, body, false);
            if (!string.IsNullOrWhiteSpace(s.Footer)) { y += 3; Line(s.Footer, bold, XBrushes.Black); }
        }
        if (!string.IsNullOrWhiteSpace(doc.Footer)) { y += 8; Line(doc.Footer, small, soft); }
        g.Dispose();

        // Page numbers go on last, when the page count is known.
        for (var i = 0; i < pdf.PageCount; i++)
        {
            var p = pdf.Pages[i];
            using var pg = XGraphics.FromPdfPage(p, XGraphicsPdfPageOptions.Append);
            pg.DrawString($"Sayfa {i + 1} / {pdf.PageCount}", small, soft,
                new XRect(Margin, p.Height.Point - Margin, p.Width.Point - 2 * Margin, small.Height), XStringFormats.TopRight);
        }
        pdf.Save(path);
    }

    /// <summary>Metni verilen genişliğe sığacak kadar kısaltır ("…" ekler).</summary>
    private static string Fit(XGraphics g, string text, XFont font, double width)
    {
        if (width <= 0 || g.MeasureString(text, font).Width <= width) return text;
        var len = text.Length;
        while (len > 0 && g.MeasureString(text[..len] + "…", font).Width > width) len--;
        return text[..len] + "…";
    }

    private static readonly object FontGate = new();
    private static bool _fontsSet;

    /// <summary>PDFsharp reads the installed Windows fonts; the setting may be made only once per process.</summary>
    private static void UseWindowsFonts()
    {
        lock (FontGate)
        {
            if (_fontsSet) return;
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            _fontsSet = true;
        }
    }
}
