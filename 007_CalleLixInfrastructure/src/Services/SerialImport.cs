/*
 * Turns an .xlsx file or a delimited text file into rows of cell strings, then picks one column
 * and returns its distinct non-empty values. Read chooses the reader by file extension and turns
 * read errors into PosException. Pick works only on the row list, so it takes rows from either
 * reader.
 */
using System.Text;
using System.Xml.Linq;
using System.IO.Compression;
using CalleLix.Application;

namespace CalleLix.Infrastructure.Services;

/// <summary>Seri/IMEI listesi dosyası içe aktarma — tercihen Excel (.xlsx)
/// okunur, .csv/.txt de desteklenir. Tablo yapısı otomatik algılanır:
/// başlık satırı "Seri No / Seri / Serial / IMEI" gibi kelimeler içeriyorsa
/// onu taşıyan sütun seçilir; yoksa ilk sütun kullanılır. Aynı dosya içindeki
/// tekrarlı değerler atlanır (Result.Duplicates).</summary>
public static class SerialImport
{
    /// <summary>
    /// A cell is compared after trimming and upper-casing with both Turkish and invariant rules, so
    /// "seri" matches as "SERİ" and "SERI".
    /// </summary>
    static readonly string[] HeaderNames =
    [
        "SERİ NO", "SERİ NUMARASI", "SERİ", "SERI NO", "SERI",
        "SERIAL", "SERIAL NO", "SERIAL NUMBER", "SN", "S/N", "IMEI", "IMEI NO"
    ];

    /// <summary>
    /// Serials keep file order; Column is the header text found, or null when column 0 was used by
    /// default.
    /// </summary>
    public sealed record Result(List<string> Serials, int Duplicates, string? Column);

    /// <summary>Dosyayı uzantısına göre okur (.xlsx Excel, diğerleri ayraçlı metin) ve seri sütununu seçer.</summary>
    public static Result Read(string path)
    {
        try { return Pick(Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ? ReadXlsx(path) : ReadDelimited(path)); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Xml.XmlException)
        { throw new PosException("Dosya okunamadı: " + ex.Message); }
    }

    /// <summary>İlk satırlarda başlık sütununu arar; o sütundaki boş olmayan,
    /// tekrarsız değerleri döndürür.</summary>
    public static Result Pick(List<string[]> rows)
    {
        // The defaults are column 0 with no header row skipped.
        int col = 0, headerRow = 0; string? found = null;
        // Only the first 15 rows are scanned; the outer loop stops at the first row with a match,
        // and break keeps the leftmost matching cell.
        for (int r = 0; r < Math.Min(15, rows.Count) && found is null; r++)
            for (int c = 0; c < rows[r].Length; c++)
                if (HeaderNames.Contains(rows[r][c].Trim().ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))) ||
                    HeaderNames.Contains(rows[r][c].Trim().ToUpperInvariant()))
                { col = c; headerRow = r + 1; found = rows[r][c].Trim(); break; }
        // Repeats are detected ignoring case, so "abc1" after "ABC1" counts as a duplicate and the
        // first spelling is kept.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        int dup = 0;
        // The header row and every row above it are skipped: a match at r = 2 gives headerRow 3,
        // so data starts at the fourth row.
        foreach (var row in rows.Skip(headerRow))
        {
            // Rows too short to reach the chosen column are skipped, as are blank cells.
            if (col >= row.Length) continue;
            var v = row[col].Trim();
            if (v.Length == 0) continue;
            if (!set.Add(v)) { dup++; continue; }
            list.Add(v);
        }
        return new Result(list, dup, found);
    }

    static List<string[]> ReadDelimited(string path)
    {
        var bytes = File.ReadAllBytes(path);
        string s;
        // Strict UTF-8 throws on invalid bytes, which falls back to the Turkish ANSI code page
        // (Windows-1254); that decoding never fails.
        try { s = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); s = Encoding.GetEncoding(1254).GetString(bytes); }
        var lines = s.Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
        var first = lines.FirstOrDefault(l => l.Trim().Length > 0) ?? "";
        // The separator is whichever of semicolon, tab or comma occurs most in the first non-blank
        // line, with ties going to the earlier one. If none occurs, '\0' switches to one cell per
        // line.
        char sep = new[] { ';', '\t', ',' }.OrderByDescending(c => first.Count(ch => ch == c)).First();
        if (!first.Contains(sep)) sep = '\0';
        return lines.Select(l => sep == 0 ? new[] { l } : Split(l, sep)).ToList();
    }

    /// <summary>
    /// Separators inside double quotes are kept. Quotes toggle quoted mode and are dropped, and a
    /// doubled quote inside quotes gives one literal quote: "a;b";"x""y" splits into a;b and x"y.
    /// </summary>
    static string[] Split(string line, char sep)
    {
        var list = new List<string>(); var sb = new StringBuilder(); bool q = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                if (q && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else q = !q;
            }
            else if (ch == sep && !q) { list.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        // The last field is always added, so an empty line yields one empty cell.
        list.Add(sb.ToString());
        return [.. list];
    }

    static List<string[]> ReadXlsx(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var strs = new List<string>();
        // Shared strings are loaded first because cells of type s hold an index into this list;
        // the text runs of each entry are joined.
        var ss = zip.GetEntry("xl/sharedStrings.xml");
        if (ss is not null) using (var st = ss.Open())
            foreach (var si in XDocument.Load(st).Root!.Elements(ns + "si"))
                strs.Add(string.Concat(si.Descendants(ns + "t").Select(t => t.Value)));
        // ilk worksheet
        var sheets = zip.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
                                            && e.FullName.EndsWith(".xml")).OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName, StringComparer.Ordinal);
        // Sorting by name length before name picks sheet1.xml ahead of sheet10.xml. This
        // PosException is not in Read's catch filter and passes through unchanged.
        using var sheet = (sheets.FirstOrDefault() ?? throw new PosException("Excel dosyasında sayfa bulunamadı.")).Open();
        XDocument doc = XDocument.Load(sheet);
        var rows = new List<string[]>();
        foreach (var row in doc.Descendants(ns + "row"))
        {
            // Cells are keyed by column index, so columns missing from the row become empty
            // strings when it is flattened.
            var cells = new SortedDictionary<int, string>();
            foreach (var c in row.Elements(ns + "c"))
            {
                int idx = ColIndex((string?)c.Attribute("r") ?? "A");
                var t = (string?)c.Attribute("t");
                var v = c.Element(ns + "v")?.Value;
                // A shared-string index that does not parse or is out of range yields an empty
                // string.
                string val = t switch
                {
                    "s" => int.TryParse(v, out var i) && i < strs.Count ? strs[i] : "",
                    "inlineStr" => string.Concat(c.Descendants(ns + "t").Select(x => x.Value)),
                    _ => Number(v ?? "")
                };
                cells[idx] = val;
            }
            // The row length is the highest column index plus one; a row with no cells becomes an
            // empty array.
            int size = cells.Count == 0 ? 0 : cells.Keys.Max() + 1;
            var flat = new string[size];
            for (int i = 0; i < flat.Length; i++) flat[i] = cells.GetValueOrDefault(i, "");
            rows.Add(flat);
        }
        return rows;
    }

    /// <summary>
    /// Values in exponent form are written out as whole numbers, so 3.5E+14 becomes
    /// 350000000000000; any other value is returned unchanged.
    /// </summary>
    static string Number(string v) => v.Contains('E', StringComparison.OrdinalIgnoreCase) &&
        decimal.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : v;

    /// <summary>
    /// Leading letters are read as base 26, with A as 1, then shifted to zero-based: C gives 2, and
    /// AA gives 26 + 1 - 1 = 26. A digit ends the scan, and a reference with no letters gives 0.
    /// </summary>
    static int ColIndex(string r)
    {
        int n = 0;
        foreach (var ch in r) { if (!char.IsAsciiLetter(ch)) break; n = n * 26 + char.ToUpperInvariant(ch) - 65 + 1; }
        return Math.Max(0, n - 1);
    }
}
