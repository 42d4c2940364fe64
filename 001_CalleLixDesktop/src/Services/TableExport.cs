/*
 * Writes a ReportTable as a semicolon-separated CSV file. It writes the title line, then the
 * headers, one line per row, and the footer only when it has non-blank text. Every field passes
 * through Quote first.
 */
using CalleLix.Application;
using System.IO;
using System.Text;

namespace CalleLix.Desktop.Services;

/// <summary>
/// <see cref="ReportTable"/>'ı CSV dosyasına yazar.
/// </summary>
public static class TableExport
{
    /// <summary>UTF-8 + BOM — Excel Türkçe karakterleri doğru açıyor.</summary>
    public static void Csv(ReportTable t, string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Quote(t.Title));
        sb.AppendLine(string.Join(';', t.Headers.Select(Quote)));
        foreach (var r in t.Rows) sb.AppendLine(string.Join(';', r.Select(Quote)));
        if (!string.IsNullOrWhiteSpace(t.Footer)) sb.AppendLine(Quote(t.Footer));
        // Replaces any existing file at the path.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    internal static string Quote(string? s)
    {
        if (s is null) s = "";
        // A field containing a semicolon, a quote or a newline is wrapped in quotes with inner
        // quotes doubled, so a"b becomes "a""b". Null becomes an empty field.
        return s.Contains(';') || s.Contains('"') || s.Contains('\n')
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
    }
}
