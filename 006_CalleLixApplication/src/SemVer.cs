namespace CalleLix.Application;

/// <summary>
/// Sürüm karşılaştırma: hangi paketin daha yeni olduğu buna bakılarak bulunur. Sayısal
/// parçalar sayı olarak (xx.9 → xx.10), ön sürüm etiketleri (örn. 1.2.0-beta) kararlı sürümün
/// DAHA ESKİSİ sayılır. Eksik bölümler 0 sayılır (1.4.7 == 1.4.7.0).
/// </summary>
public static class SemVer
{
    public static int Compare(string a, string b)
    {
        var (va, pa) = Parse(a);
        var (vb, pb) = Parse(b);
        // Parse always yields exactly four numbers, so a fifth part such as 1.2.3.4.5 is ignored.
        for (var i = 0; i < 4; i++)
            if (va[i] != vb[i]) return va[i].CompareTo(vb[i]);

        // Sayısal bölümler aynıysa: ön sürüm (pre-release) olan, olmayandan ESKİDİR.
        if (pa.Length == 0 || pb.Length == 0)
            return pa.Length.CompareTo(pb.Length) switch { 0 => 0, var x => x < 0 ? 1 : -1 };
        // Numeric identifiers compare as numbers and rank below text ones: beta.2 < beta.10, and 1
        // < alpha. If all shared parts match, the longer tag is newer.
        for (var i = 0; i < Math.Min(pa.Length, pb.Length); i++)
        {
            var na = int.TryParse(pa[i], out var xa);
            var nb = int.TryParse(pb[i], out var xb);
            var d = na && nb ? xa.CompareTo(xb)
                  : na ? -1 : nb ? 1 : string.CompareOrdinal(pa[i], pb[i]);
            if (d != 0) return Math.Sign(d);
        }
        return pa.Length.CompareTo(pb.Length);
    }

    internal static (int[] Nums, string[] Pre) Parse(string? v)
    {
        // A null version reads as 0, and a leading v is dropped.
        var s = (v ?? "0").Trim().TrimStart('v', 'V').Split('+')[0]; // yapı meta verisi sayılmaz
        var dash = s.IndexOf('-');
        // Non-numeric parts count as 0, so 1.x.3 parses as 1.0.3.0.
        var core = (dash < 0 ? s : s[..dash])
            .Split('.')
            .Select(x => int.TryParse(x, out var n) ? n : 0)
            .Concat(Enumerable.Repeat(0, 4))
            .Take(4)
            .ToArray();
        // Only the first dash splits, so later dashes stay inside the tag.
        var pre = dash < 0 ? [] : s[(dash + 1)..].Split('.');
        return (core, pre);
    }
}
