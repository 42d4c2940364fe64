/*
 * Turns a ReportDocument into a WPF FlowDocument and prints it on a printer the user picks. Build
 * lays out the title, the optional subtitle and the header lines. Each section that has rows then
 * becomes a title paragraph, a table with a shaded header row, and an optional footer, and the
 * report footer comes last. Print shows the system print dialog first, then sizes the document to
 * that printer's printable area so page breaks fit the real page.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

public static class A4Printer
{
    public static FlowDocument Build(ReportDocument d, double pageWidth, double pageHeight)
    {
        var ink = Ui.Res<Brush>("Ink");
        var soft = Ui.Res<Brush>("InkSoft");
        // An infinite ColumnWidth keeps the text in one full-width column instead of letting the
        // FlowDocument split the page into several columns.
        var doc = new FlowDocument
        {
            PageWidth = pageWidth, PageHeight = pageHeight, PagePadding = new Thickness(48),
            ColumnWidth = double.PositiveInfinity, FontFamily = new FontFamily("Segoe UI"), FontSize = 10.5, Foreground = ink
        };
        doc.Blocks.Add(new Paragraph(new Run(d.Title)) { FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0) });
        if (!string.IsNullOrWhiteSpace(d.SubTitle))
            doc.Blocks.Add(new Paragraph(new Run(d.SubTitle))
            { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 4) });
        foreach (var line in d.HeaderLines)
            doc.Blocks.Add(new Paragraph(new Run(line)) { FontSize = 9.5, Foreground = soft, Margin = new Thickness(0) });

        foreach (var s in d.Sections)
        {
            // Defined inside the loop so it can read the current section. Columns whose index is
            // in NumericColumns are right-aligned; a null list leaves every column left-aligned.
            TableCell Cell(string text, int col, bool bold)
            {
                var p = new Paragraph(new Run(text)) { Margin = new Thickness(0) };
                p.TextAlignment = s.NumericColumns != null && s.NumericColumns.Contains(col) ? TextAlignment.Right : TextAlignment.Left;
                p.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
                return new TableCell(p)
                {
                    Padding = new Thickness(4, 3, 4, 3), BorderBrush = Ui.Res<Brush>("Line"),
                    BorderThickness = new Thickness(0, 0, 0, 0.5)
                };
            }

            // A section with no rows is skipped entirely, so neither its title nor its footer is
            // printed.
            if (s.Rows.Count == 0) continue;
            // KeepWithNext stops the section title from sitting alone at the bottom of a page
            // without its table.
            doc.Blocks.Add(new Paragraph(new Run(s.Title))
            { FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 14, 0, 4), KeepWithNext = true });

            var table = new Table { CellSpacing = 0, BorderBrush = Ui.Res<Brush>("Line"), BorderThickness = new Thickness(0, 1, 0, 0) };
            // The first column is weighted 3 star when there are two columns and 2.2 star
            // otherwise, and the rest get 1 star each. With four headers that is 2.2:1:1:1, so the
            // first column gets about 42% of the width; with two it gets 75%.
            for (var i = 0; i < s.Headers.Length; i++)
                table.Columns.Add(new TableColumn
                {
                    Width = i == 0 ? new GridLength(s.Headers.Length == 2 ? 3 : 2.2, GridUnitType.Star)
                        : new GridLength(1, GridUnitType.Star)
                });
            var group = new TableRowGroup();
            table.RowGroups.Add(group);
            var header = new TableRow { Background = Ui.Res<Brush>("NavBg") };
            for (var i = 0; i < s.Headers.Length; i++)
                header.Cells.Add(Cell(s.Headers[i], i, true));
            group.Rows.Add(header);

            foreach (var row in s.Rows)
            {
                // Rows whose cells are all null or empty are skipped. A row is bold when its first
                // cell is longer than 3 characters, is unchanged by Turkish upper-casing and
                // contains a letter: "TOPLAM" qualifies, but "123" and "ABC" do not.
                if (row.All(string.IsNullOrEmpty)) continue;
                // Büyük harfli başlık satırları kalın basılır.
                var strong = row[0] is { Length: > 3 } first && first == first.ToUpper(Fmt.Tr) && first.Any(char.IsLetter);
                var tr = new TableRow();
                for (var i = 0; i < s.Headers.Length; i++)
                    tr.Cells.Add(Cell(i < row.Length ? row[i] ?? "" : "", i, strong));
                group.Rows.Add(tr);
            }
            doc.Blocks.Add(table);

            if (!string.IsNullOrWhiteSpace(s.Footer))
                doc.Blocks.Add(new Paragraph(new Run(s.Footer))
                { FontSize = 9.5, Foreground = soft, Margin = new Thickness(0, 3, 0, 0) });
        }

        if (!string.IsNullOrWhiteSpace(d.Footer))
            doc.Blocks.Add(new Paragraph(new Run(d.Footer))
            { FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 0) });
        return doc;
    }

    public static bool Print(ReportDocument d)
    {
        var dlg = new PrintDialog();
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog returns false
        // and nothing is built.
        if (dlg.ShowDialog() != true) return false;
        var doc = Build(d, dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
        // FlowDocument exposes its paginator only through IDocumentPaginatorSource, hence the
        // cast. The report title becomes the print job description.
        dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, d.Title);
        return true;
    }
}
