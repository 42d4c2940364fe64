/*
 * Formats money as two-decimal Turkish-culture text with a lira sign, and parses typed amounts
 * after trimming and removing spaces and the lira sign.
 */
using System.Globalization;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Ortak sayı/para biçimlendirme ve ayrıştırma (Türkçe kültür).</summary>
public static class Fmt
{
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static string M(decimal v) => v.ToString("N2", Tr) + " ₺";

    public static bool TryDec(string? s, out decimal v)
        => decimal.TryParse((s ?? "").Trim().Replace(" ", "").Replace("₺", ""),
            NumberStyles.Number, Tr, out v);
}
