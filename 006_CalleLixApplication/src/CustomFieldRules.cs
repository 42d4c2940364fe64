/*
 * Checks custom field definitions and converts field values between user input, a stored canonical
 * form and a Turkish display form, keeping no state beyond a compiled key pattern and the tr-TR
 * culture. ValidateDefinition checks a definition before it is saved and uses CleanOptions to
 * count choice options. OptionsToJson and OptionsFromJson carry those options to and from JSON
 * text. Normalize turns raw input into culture-independent strings: numbers with a dot, dates as
 * yyyy-MM-dd, yes/no as "1" or "0" and choices in their defined spelling. Display reads exactly
 * that form back, so the two must change together.
 */
using System.Linq;
using System.Text.RegularExpressions;
using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Özel alan doğrulama ve biçimleme. Sorgu yok — saf kurallar.</summary>
public static class CustomFieldRules
{
    public const int MaxFields = 40;
    /// <summary>
    /// Compared with the option count after cleaning, so blanks and case-insensitive duplicates
    /// never count toward the limit.
    /// </summary>
    public const int MaxOptions = 30;

    private static readonly Regex KeyRx = new("^[a-z][a-z0-9_]{1,30}$", RegexOptions.Compiled);
    /// <summary>Türkçe tarih/sayı için her zaman tr-TR.</summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Tanım seviyesi doğrulama. Dönüş: null = tamam, aksi halde Türkçe sebep.</summary>
    public static string? ValidateDefinition(CustomFieldInput i)
    {
        // A null key is checked as empty and fails; the pattern admits only ASCII letters a–z, so
        // a key such as "ölçü" is refused.
        if (!KeyRx.IsMatch(i.Key ?? "")) return "Anahtar küçük harfle başlamalı; yalnızca küçük harf, rakam ve alt çizgi (2–31 karakter).";
        var label = (i.Label ?? "").Trim();
        if (label.Length is < 1 or > 60) return "Alan adı 1–60 karakter olmalı.";
        if (HasControl(label)) return "Alan adı geçersiz karakter içeriyor.";
        if (i.Unit is not null && (i.Unit.Length > 12 || HasControl(i.Unit))) return "Birim en çok 12 karakter olabilir.";
        if (i.Type == CustomFieldType.Choice)
        {
            // Cleaning happens before the checks, so ["Deri", " deri ", ""] counts as one option,
            // "Deri", and passes.
            var opts = CleanOptions(i.Options);
            if (opts.Count == 0) return "Seçenek listesi için en az bir seçenek girin.";
            if (opts.Count > MaxOptions) return $"En çok {MaxOptions} seçenek olabilir.";
            if (opts.Any(x => x.Length > 60)) return "Seçenek en çok 60 karakter olabilir.";
        }
        else if (i.Options is { Count: > 0 }) return "Seçenek listesi yalnızca seçenekli alanlarda kullanılır.";
        // Null signals a valid definition; any non-null result is the reason to show the user.
        return null;
    }

    /// <summary>Seçenekleri temizle: kırp, boşları at, tekil (ilk geçen sırayı koru).</summary>
    public static System.Collections.Generic.List<string> CleanOptions(System.Collections.Generic.IEnumerable<string>? o) =>
        (o ?? []).Select(x => (x ?? "").Trim()).Where(x => x.Length > 0 && !HasControl(x))
        .Distinct(System.StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// True for any control character, including tab, CR and LF, so multi-line text is refused
    /// wherever this check runs.
    /// </summary>
    public static bool HasControl(string s) => s.Any(char.IsControl);

    public static string OptionsToJson(System.Collections.Generic.IEnumerable<string> o) =>
        System.Text.Json.JsonSerializer.Serialize(o.ToArray());

    /// <summary>
    /// Blank input, the JSON literal null and malformed JSON all yield an empty list instead of
    /// throwing, so a damaged stored value reads as having no options.
    /// </summary>
    public static System.Collections.Generic.List<string> OptionsFromJson(string? json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? [] : System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<string>>(json) ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    /// <summary>Değeri normalize et. Boş değer (true, null, null) döner: alan temizlenir.</summary>
    public static (bool Ok, string? Value, string? Error) Normalize(CustomFieldType type, string? raw,
        System.Collections.Generic.IReadOnlyCollection<string>? options)
    {
        var s = (raw ?? "").Trim();
        // Whitespace-only input counts as empty and clears the field, for every type.
        if (s.Length == 0) return (true, null, null);
        if (HasControl(s)) return (false, null, "Değer geçersiz karakter içeriyor.");
        switch (type)
        {
            case CustomFieldType.Text:
                if (s.Length > 200) return (false, null, "Metin en çok 200 karakter olabilir.");
                return (true, s, null);
            case CustomFieldType.Number:
            {
                // Spaces are removed, then tr-TR is tried first when a comma is present or the dots
                // only group thousands, as Display writes them; otherwise invariant culture is tried
                // first. For example, "1 234,5" and "1.234" parse under tr-TR as 1234.5 and 1234,
                // while "1.5" parses as 1.5.
                var t = s.Replace(" ", "");
                var (c1, c2) = t.Contains(',') || System.Text.RegularExpressions.Regex.IsMatch(t, @"^[-+]?\d{1,3}(\.\d{3})+$")
                    ? (Tr, System.Globalization.CultureInfo.InvariantCulture) : (System.Globalization.CultureInfo.InvariantCulture, Tr);
                // If the preferred culture fails, the other is tried. "1,5" parses under tr-TR as
                // 1.5, and "1.5" parses invariantly as 1.5.
                if (!decimal.TryParse(t, System.Globalization.NumberStyles.Number, c1, out var n) &&
                    !decimal.TryParse(t, System.Globalization.NumberStyles.Number, c2, out n))
                    return (false, null, "Sayı geçersiz.");
                // The bound is inclusive: exactly 1 000 000 000 passes and 1 000 000 000.01 fails.
                if (System.Math.Abs(n) > 1_000_000_000m) return (false, null, "Sayı çok büyük.");
                // Stored with a dot, at most four decimals and no trailing zeros, so 2.50 is
                // stored as "2.5".
                return (true, n.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), null);
            }
            case CustomFieldType.Date:
            {
                // tr-TR day.month.year input is tried first, then the exact yyyy-MM-dd form, which
                // is also the form Display expects.
                if (!System.DateTime.TryParse(s, Tr, System.Globalization.DateTimeStyles.None, out var d) &&
                    !System.DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out d))
                    return (false, null, "Tarih geçersiz (gg.aa.yyyy).");
                // Both year bounds are inclusive.
                if (d.Year is < 1900 or > 2200) return (false, null, "Tarih aralık dışında.");
                return (true, d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), null);
            }
            case CustomFieldType.YesNo:
                // Lowering with tr-TR maps "HAYIR" to "hayır" with a dotless ı, which the second
                // arm matches. "EVET" and single letters such as "E" also match.
                return s.ToLower(Tr) switch
                {
                    "evet" or "true" or "1" or "e" => (true, "1", null),
                    "hayır" or "hayir" or "false" or "0" or "h" => (true, "0", null),
                    _ => (false, null, "Evet veya Hayır olmalı."),
                };
            case CustomFieldType.Choice:
            {
                // Büyük-küçük harfe duyarsız eşleşme; tanımlı yazım döndürülür.
                var m = (options ?? System.Array.Empty<string>()).FirstOrDefault(o =>
                    string.Equals(o, s, System.StringComparison.CurrentCultureIgnoreCase));
                return m is not null ? (true, m, null) : (false, null, "Değer, tanımlı seçeneklerden biri olmalı.");
            }
        }
        // Reached only for type values that no case above handles.
        return (false, null, "Alan türü geçersiz.");
    }

    /// <summary>Görünüm biçimi.</summary>
    public static string Display(CustomFieldType type, string? value, string? unit)
    {
        // Null, meaning a cleared field, shows as an empty string.
        if (value is null) return "";
        switch (type)
        {
            // Any stored value other than "1" shows as Hayır.
            case CustomFieldType.YesNo: return value == "1" ? "Evet" : "Hayır";
            case CustomFieldType.Date:
                // A value not in yyyy-MM-dd form is shown unchanged.
                return System.DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd.MM.yyyy", Tr) : value;
            case CustomFieldType.Number:
                // Uses tr-TR grouping, so stored "1234.5" with unit "GB" shows as "1.234,5 GB".
                // The unit is appended even when parsing fails.
                return (decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d2) ?
                        d2.ToString("#,##0.####", Tr) : value) + (string.IsNullOrEmpty(unit) ? "" : " " + unit);
            default: return value;
        }
    }
}
