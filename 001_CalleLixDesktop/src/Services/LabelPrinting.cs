/*
 * Checks and prints product labels for a chosen printer profile. Precheck runs before any device
 * is contacted and returns the first problem as a user message, or null if there is none.
 * PrintAsync renders each item once to a 1-bit bitmap and routes the job by printer language. TSPL
 * and ZPL jobs go as raw data through the transport. Otherwise the File connection writes a PDF,
 * and any other connection sends an XPS job to a Windows queue after a status query. Failures of
 * the listed I/O and printing kinds become a failed LabelPrintResult instead of an exception.
 */
using System.ComponentModel;
using System.IO;
using System.Printing;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using CalleLix.Application;
using Serilog;

namespace CalleLix.Desktop.Services;

/// <summary>Etiket baskısı.</summary>
public static class LabelPrinting
{
    /// <summary>
    /// Upper bound on the summed copies of one job; only Precheck enforces it, and PrintAsync does
    /// not check it again.
    /// </summary>
    public const int MaxLabelsPerJob = 5000;

    public static List<LabelPrinterProfile> Profiles() => LabelPrinterStore.Load(AppPaths.DataDir);

    public static LabelPrinterProfile? DefaultProfile()
    {
        var all = Profiles();
        // Prefers the profile marked as default, otherwise the first stored one; returns null when
        // no profiles exist.
        return all.FirstOrDefault(p => p.IsDefault) ?? all.FirstOrDefault();
    }

    /// <summary>Cihaza gitmeden yapılan ön kontroller; sorun yoksa null döner.</summary>
    public static string? Precheck(ILicenseGate gate, LabelDesign d, IReadOnlyList<Item> items, LabelPrinterProfile p)
    {
        // The license check comes first, so an unlicensed user sees the license reason even when
        // the list is empty.
        if (!gate.HasModule("label-designer")) return gate.Current.WhyNot("label-designer");
        // Copies are summed as long so that many large counts cannot overflow int before the limit
        // check. Negative counts lower the total, and any total of 0 or less is rejected.
        long total = items.Sum(i => (long)i.Copies);
        if (total <= 0) return "Basılacak etiket yok (adetleri kontrol edin).";
        if (total > MaxLabelsPerJob) return $"Tek seferde en fazla {MaxLabelsPerJob} etiket basılabilir (seçilen: {total}). Listeyi bölün.";
        // Only the Windows queue and TCP connections are checked for a target here; other
        // connection types pass without one.
        if (p.Connection == PrinterConnection.WindowsQueue && string.IsNullOrWhiteSpace(p.PrinterName))
            return "Etiket yazıcısı seçilmemiş: Ayarlar → Cihazlar → Barkod Etiket Yazıcıları.";
        if (p.Connection == PrinterConnection.Tcp && string.IsNullOrWhiteSpace(p.Host))
            return "Ağ etiket yazıcısının IP adresi girilmemiş.";
        foreach (var it in items)
        {
            // Validation uses the profile's DPI. Only the first blocking problem of the first
            // failing item is reported, prefixed with the item name, and non-blocking problems
            // never stop the job.
            var prob = LabelValidation.Check(d, it.Data, p.Dpi).FirstOrDefault(x => x.Blocking);
            if (prob != null) return $"{it.Name}: {prob.Message}";
        }
        return null;
    }

    public static async Task<LabelPrintResult> PrintAsync(LabelPrinterProfile p, LabelDesign d, IReadOnlyList<Item> items,
        IPrinterTransport transport, CancellationToken ct = default)
    {
        // Items with zero or negative copies are skipped. Each remaining item is rendered once and
        // paired with its count, and rendering warnings are discarded.
        var labels = new List<(MonoBitmap Bitmap, int Copies)>();
        foreach (var it in items.Where(i => i.Copies > 0))
            labels.Add((LabelRenderer.Render(d, it.Data, p.Dpi).Bitmap, it.Copies));
        // This total goes into the result; for two items of 2 and 3 copies it is 5.
        int copies = labels.Sum(l => l.Copies);

        try
        {
            switch (p.Language)
            {
                case LabelLanguage.Tspl:
                    await transport.SendAsync(p.Target(), Tspl.Job(p, d, labels), ct);
                    break;
                case LabelLanguage.Zpl:
                    await transport.SendAsync(p.Target(), Zpl.Job(p, d, labels), ct);
                    break;
                default:
                    // The File connection uses PrinterName as an output folder and only reaches
                    // this point for languages other than TSPL and ZPL. The millisecond timestamp
                    // keeps file names distinct between jobs.
                    if (p.Connection == PrinterConnection.File)
                    {
                        // Fiziksel yazıcı olmadan akış testi: PDF olarak çıktı klasörüne.
                        Directory.CreateDirectory(p.PrinterName);
                        var pdf = Path.Combine(p.PrinterName, $"etiket-{DateTime.Now:yyyyMMdd-HHmmss-fff}.pdf");
                        await File.WriteAllBytesAsync(pdf, LabelPdf.Build(d.WidthMm, d.HeightMm,
                            Expand(labels, p.Rotate180)), ct);
                        return new LabelPrintResult(true, copies, $"{copies} etiket dosyaya yazıldı (deneme): {pdf}");
                    }

                    // Kâğıt/kapak/hata durumunu bilen işletim sistemi kuyruğu: önce durum kontrolü, uygunsa basılır.
                    var status = await transport.QueryStatusAsync(p.Target(), ct);
                    if (status.Known && !status.Online)
                        return new LabelPrintResult(false, 0, "Yazıcı hazır değil: " + status.Message);

                    PrintWithDriver(p, d, labels);
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or PrintQueueException or Win32Exception or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Etiket baskısı gönderilemedi ({Printer})", p.Name);
            return new LabelPrintResult(false, 0, "Etiketler yazıcıya gönderilemedi: " + ex.Message);
        }

        // The destination in the message is chosen by connection type alone, so a File profile
        // using TSPL or ZPL still reports that it wrote to a file.
        string where = p.Connection == PrinterConnection.Tcp
            ? $"ağ yazıcısına ({p.Host}:{p.Port})"
            : p.Connection == PrinterConnection.File ? "dosyaya (deneme)" : $"Windows yazıcı kuyruğuna ({p.PrinterName})";
        return new LabelPrintResult(true, copies,
            $"{copies} etiket {where} gönderildi. Etiketlerin çıktığını yazıcıdan kontrol edin " +
            "(kâğıt bitmesi/sıkışma her yazıcıda bildirilmez).");
    }

    /// <summary>
    /// Flattens (bitmap, count) pairs into one entry per printed label for the PDF builder.
    /// Rotation is done once per label and the same instance is repeated, so 3 copies add one
    /// object three times.
    /// </summary>
    private static List<MonoBitmap> Expand(List<(MonoBitmap Bitmap, int Copies)> labels, bool rotate)
    {
        var list = new List<MonoBitmap>();
        foreach (var (bmp, copies) in labels)
        {
            var img = rotate ? bmp.Rotate180() : bmp;
            for (int i = 0; i < copies; i++) list.Add(img);
        }
        return list;
    }

    /// <summary>Raster'ı TSPL/ZPL'e GİTMEDEN, XPS üzerinden Windows yazıcı kuyruğuna basar (IP sormaz).
    /// Adet driver'a değil paginator'a verilir: bazı sürücüler bir sayfayı kendi tekrarlar,
    /// bazıları hiç tekrarlamaz — sonuç ikisinde de tam adet olsun diye.</summary>
    private static void PrintWithDriver(LabelPrinterProfile p, LabelDesign d, List<(MonoBitmap Bitmap, int Copies)> labels)
    {
        const double device = 96d; // DeviceIndependent birim; DPI etiketin mm'sinden çıkar
        using var server = new LocalPrintServer();
        using var queue = server.GetPrintQueue(p.PrinterName);
        // Millimetres are converted to 1/96-inch units; for example, a 50 mm wide label gives 50 /
        // 25.4 × 96 ≈ 189 units.
        double pageW = d.WidthMm / 25.4 * device;
        double pageH = d.HeightMm / 25.4 * device;
        var ticket = queue.DefaultPrintTicket.Clone();
        ticket.PageMediaSize = new PageMediaSize(pageW, pageH);
        // A square label counts as landscape because the comparison uses >=.
        ticket.PageOrientation = pageW >= pageH ? PageOrientation.Landscape : PageOrientation.Portrait;
        ticket.PageResolution = new PageResolution(p.Dpi, p.Dpi);
        ticket.CopyCount = 1; // adet driver'a değil, paginator'a (aşağıda) iletilir

        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = new System.Windows.Size(pageW, pageH);
        // Offsets use the same mm-to-unit conversion. The image keeps the full page size, so an
        // offset moves it and its far edge extends past the page by that amount.
        double ox = p.OffsetXmm / 25.4 * device, oy = p.OffsetYmm / 25.4 * device;
        foreach (var (bmp, copies) in labels)
        {
            // One BitmapSource is built per label and shared by the pages of all its copies.
            var img = LabelRenderer.ToBitmapSource(p.Rotate180 ? bmp.Rotate180() : bmp);
            // Each copy becomes its own FixedPage, so the full count is printed while the ticket's
            // CopyCount stays 1.
            for (int i = 0; i < copies; i++)
            {
                var page = new FixedPage { Width = pageW, Height = pageH, Background = Brushes.White };
                var vis = new System.Windows.Controls.Image
                {
                    Source = img, Width = pageW, Height = pageH,
                    Stretch = Stretch.Fill // çözünürlük bitmap'e titizlikle uyduruldu; ek pikselleme olmasın
                };
                // Nearest-neighbour scaling keeps the 1-bit dots hard-edged instead of blending
                // them into grey.
                RenderOptions.SetBitmapScalingMode(vis, BitmapScalingMode.NearestNeighbor);
                FixedPage.SetLeft(vis, ox);
                FixedPage.SetTop(vis, oy);
                page.Children.Add(vis);
                var content = new PageContent();
                ((IAddChild)content).AddChild(page);
                doc.Pages.Add(content);
            }
        }

        // The XPS write runs synchronously on the calling thread.
        var writer = PrintQueue.CreateXpsDocumentWriter(queue);
        writer.Write(doc, ticket);
    }

    /// <summary>Tanılama etiketi (test başarılı miydi? kâğıt sağ üstte mi yoksa baş aşağı mı?).</summary>
    public static LabelDesign TestDesign(double w, double h) =>
        new()
        {
            WidthMm = w,
            HeightMm = h,
            Elements =
            {
                new LabelElement { Kind = LabelElementKind.Rectangle, X = .5, Y = .5, W = w - 1, H = h - 1, StrokeMm = .25 },
                new LabelElement { Kind = LabelElementKind.Text, Text = "CalleLix test etiketi", X = 1.5, Y = 1.2,
                    W = w - 3, H = h * 0.20, FontPt = 7, Bold = true, Align = TextAlign.Center },
                new LabelElement { Kind = LabelElementKind.Text, Text = $"{w:0.#} × {h:0.#} mm", X = 1.5, Y = 1.2 + h * 0.20,
                    W = w - 3, H = h * 0.15, FontPt = 6, Align = TextAlign.Center },
                new LabelElement { Kind = LabelElementKind.Barcode, UseField = false, Text = "8690000000012",
                    Symbology = BarcodeKind.Ean13, X = 1.5, Y = h * 0.42, W = w - 3, H = h * 0.5 }
            }
        };

    /// <summary>
    /// One print line: the field values rendered into the design, how many labels to print, and the
    /// name used to prefix validation messages.
    /// </summary>
    public sealed record Item(LabelData Data, int Copies, string Name);
}
