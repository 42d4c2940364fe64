using System.Linq;

namespace CalleLix.Domain;

/// <summary>
/// Terazi etiketi barkodu: ürün kodu ile ağırlık, tutar veya adet tek EAN-13 etikette.
/// <para>
/// Etiket yalnız kullanıcının tanımladığı, etkin ve geçerli profillerle çözülür.
/// Çözmek satış değildir: satış satırı <see cref="ToSale"/> ile üretilir.
/// </para>
/// </summary>
public static class ScaleBarcode
{
    /// <summary>
    /// Geçerli bir EAN-13, etkin ve geçerli bir profilin önekiyle başlıyor ve biçimin
    /// sabit hanelerini tutuyorsa çözülür; değilse <c>null</c>. Uzun önekli profiller önce denenir.
    /// </summary>
    public static ScaleBarcodeResult? TryParse(string? code, IEnumerable<ScaleBarcodeProfile> profiles)
    {
        // Null or blank input becomes empty, fails the EAN-13 check and returns null without
        // throwing.
        code = code?.Trim() ?? "";
        if (!IsValidEan13(code)) return null;
        // Profiles that fail Validate are skipped, so Format is known to be 13 characters before
        // it is indexed. Longer prefixes are tried first, so "271" beats "27" on the same code.
        // Equal lengths keep input order.
        foreach (var p in profiles.Where(p => p.Enabled && p.Validate() is null).OrderByDescending(p => p.EffectivePrefix.Length))
        {
            if (!code.StartsWith(p.EffectivePrefix, StringComparison.Ordinal)) continue;

            long code_ = 0, w = 0, pr = 0, q = 0;
            var hasW = false;
            var hasP = false;
            var hasQ = false;
            bool matched = true;
            for (var i = 0; i < 12 && matched; i++)
            {
                var digit = code[i] - '0';
                var fc = p.Format[i];
                switch (fc)
                {
                    case 'I': // ürün kodu
                    case 'N': // PLU
                        code_ = code_ * 10 + digit; break;
                    case 'W': // ağırlık
                        w = w * 10 + digit; hasW = true; break;
                    case 'P': // tutar
                        pr = pr * 10 + digit; hasP = true; break;
                    case 'Q': // adet
                        q = q * 10 + digit; hasQ = true; break;
                    // Only fixed digits are compared. Other symbols, such as D, are read past and
                    // carry no value.
                    default: // sabit rakamlar barkodla aynı olmalı
                        if (char.IsAsciiDigit(fc) && fc != code[i]) matched = false; break;
                }
            }
            if (!matched) continue;
            // Up to 12 I/N digits can exceed int. Such a match is dropped and the next profile is
            // tried.
            if (code_ > int.MaxValue) continue;
            // Example: W digits 01234 with WeightDecimals 3 give 1.234 kg. Validate keeps the
            // divisor at 10^4 or less.
            decimal? w1 = hasW ? w / (decimal)Math.Pow(10, p.WeightDecimals) : null;
            // Example: P digits 03050 with PriceDecimals 2 give 30.50.
            decimal? pr1 = hasP ? pr / (decimal)Math.Pow(10, p.PriceDecimals) : null;
            decimal? qt = hasQ ? q : null;
            // The first matching profile wins. Profiles with shorter prefixes are not tried after
            // it.
            return new ScaleBarcodeResult(p, (int)code_, w1, pr1, qt);
        }

        return null;
    }

    // Bilinen CAS terazi etiket biçimleri (ad, biçim).
    public static readonly (string Ad, string Gr)[] CasBuiltInForms =
    {
        ("CAS Form 1: DDIIIIIPPPPPC", "DDIIIIIPPPPPC"),
        ("CAS Form 2: DDIIIIPPPPPPC", "DDIIIIPPPPPPC"),
        ("CAS Form 3: DIIIIIPPPPPPC", "DIIIIIPPPPPPC"),
        ("CAS Form 4: DIIIIIIPPPPPC", "DIIIIIIPPPPPC")
    };

    // Ağırlık etiketinde kabul edilen en yüksek değer (kg).
    public const decimal MaxLabelKg = 100m;

    /// <summary>
    /// Each read builds a new array.
    /// </summary>
    public static ScaleBarcodeProfile[] Defaults => new[]
    {
        new ScaleBarcodeProfile { Name = "Ağırlıklı etiket (27 + ürün kodu + gram)", Format = "27IIIIIWWWWWC" },
        new ScaleBarcodeProfile { Name = "Tutarlı etiket (28 + ürün kodu + kuruş)", Format = "28IIIIIPPPPPC" }
    };

    // ---- EAN-13 ----
    public static bool IsValidEan13(string code)
    {
        if (code.Length != 13 || !code.All(char.IsAsciiDigit)) return false;
        return CheckDigit(code.AsSpan(0, 12)) == code[12] - '0';
    }

    /// <summary>12 haneli çerçeveyi geçerli EAN-13 yapacak kontrol hanesi.</summary>
    public static int CheckDigit(ReadOnlySpan<char> first12)
    {
        var sum = 0;
        // Weights are 1 at even positions and 3 at odd ones, counted from the left. A sum of 57
        // gives 3. A sum of 60 gives 0, because the outer % 10 turns 10 into 0.
        for (var i = 0; i < 12; i++) sum += (first12[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - sum % 10) % 10;
    }

    /// <summary>
    /// No checks are made. Fewer than 12 characters throw, and non-digits give a meaningless digit.
    /// </summary>
    public static string WithCheckDigit(string first12) =>
        first12 + CheckDigit(first12.AsSpan()).ToString();

    /// <summary>
    /// Etkin bir terazi profilinin önekiyle başlayan ama çözülemeyen barkod için
    /// kullanıcıya gösterilecek neden (hane sayısı, kontrol hanesi ya da sabit haneler).
    /// Barkod hiçbir profilin önekine uymuyorsa <c>null</c>.
    /// </summary>
    public static string? Diagnose(string? code, IEnumerable<ScaleBarcodeProfile> profiles)
    {
        code = code?.Trim() ?? "";
        // Non-digits or fewer than 12 digits mean "not a label". Exactly 12 digits are reported as
        // a short read.
        if (!code.All(char.IsAsciiDigit) || code.Length < 12) return null;
        // Uses the same filter and order as TryParse, so the longest matching prefix is the one
        // named.
        var p = profiles.Where(x => x.Enabled && x.Validate() is null)
            .OrderByDescending(x => x.EffectivePrefix.Length)
            .FirstOrDefault(x => code.StartsWith(x.EffectivePrefix, StringComparison.Ordinal));
        if (p is null) return null;

        if (code.Length != 13)
            return $"Terazi etiketi okunamadı: {code.Length} hane (EAN-13 için 13 hane gerekir). Etiketi yeniden okutun.";
        if (!IsValidEan13(code))
            return "Terazi etiketi okunamadı: barkod kontrol hanesi hatalı. Etiketi yeniden okutun; sorun sürerse terazinin barkod biçimini kontrol edin.";
        // The format is not rechecked. This assumes TryParse already failed, so a parseable code
        // would get this message too.
        return $"Terazi etiketi “{p.Name}” biçimine uymuyor (sabit haneler farklı).";
    }

    /// <summary>
    /// Barkod etkin bir terazi profilinin önekine uyuyorsa o profilin adı (çelişki
    /// denetimi), yoksa <c>null</c>.
    /// </summary>
    public static string? CollidesWithLabel(string? barcode, IEnumerable<ScaleBarcodeProfile> profiles)
    {
        var code = barcode?.Trim() ?? "";
        if (code.Length != 13 || !code.All(char.IsAsciiDigit)) return null;
        // Unlike TryParse, profiles are not ordered by prefix length, so with overlapping prefixes
        // the first in input order is named. The check digit is not verified.
        return profiles.Where(p => p.Enabled && p.Validate() is null)
            .FirstOrDefault(p => code.StartsWith(p.EffectivePrefix, StringComparison.Ordinal))?.Name;
    }

    /// <summary>
    /// Çözülen etiketten satış miktarını ve tutarı üretir. <c>null</c> = satışa
    /// uygun değil (sıfır/negatif ya da sınır üstü değer, fiyatı olmayan üründe tutar etiketi).
    /// </summary>
    public static ScaleSale? ToSale(ScaleBarcodeResult r, UnitType unit, decimal unitPrice)
    {
        // The label total is cut to 2 decimals: 12.345 (PriceDecimals 3) → 12.35.
        var t = r.Price is { } pr ? Money.Round(pr) : (decimal?)null;
        if (r.Weight is { } w)
        {
            // The limit applies in kg, before any unit conversion.
            if (w is <= 0m or > MaxLabelKg) return null; // sıfır/negatif ya da sınır üstü ağırlık
            // Example: 1.234 kg for a gram-priced item gives 1234. Every other unit keeps kg.
            var qty = unit == UnitType.Gram ? w * 1000m : w; // kg → gram
            // A printed total beats quantity × price, for example 1.234 × 45.90 = 56.6406 → 56.64.
            // LabelTotal stays null when the label had no price.
            return new ScaleSale(qty, t ?? Money.Round(qty * unitPrice), t);
        }
        // Count labels only need to be positive. There is no upper limit.
        if (r.Quantity is { } q) return q <= 0m ? null : new ScaleSale(q, t ?? Money.Round(q * unitPrice), t);
        // A price-only label needs a positive unit price to derive the quantity.
        if (t is not { } total || total <= 0m || unitPrice <= 0m) return null;
        // Pieces use banker's rounding with a floor of 1: 30.50 / 12.20 = 2.5 → 2. Other units get
        // 3 decimals rounded away from zero: 30.50 / 45.90 → 0.664.
        var calculated = unit == UnitType.Piece
            ? Math.Max(1m, Math.Round(total / unitPrice, 0))
            : Math.Round(total / unitPrice, 3, MidpointRounding.AwayFromZero);
        // Only tiny ratios reach zero here, for example 0.01 / 100 → 0.000.
        return calculated <= 0m ? null : new ScaleSale(calculated, total, total);
    }
}

public sealed record ScaleSale(decimal Quantity, decimal Total, decimal? LabelTotal);

public sealed record ScaleBarcodeProfile
{
    public string Name { get; init; } = "";

    /// <summary>
    /// 13 haneli etiket şablonu. Her haneyi temsil eden bir sembol: aşağıdaki
    /// karakterlerden biri ya da sabit bir rakam.
    /// </summary>
    public string Format { get; init; } = "27IIIIIWWWWWC";
    /// <summary>
    /// Validate accepts these symbols. Only I, N, W, P and Q carry values in TryParse.
    /// </summary>
    private const string Symbols = "INPVUWQDGKABCFTRLvOS";

    /// <summary>
    /// Etiketin tanındığı önek. Boş bırakılırsa biçimin baştaki sabit rakamları kullanılır.
    /// </summary>
    public string Prefix { get; init; } = "";

    /// <summary>Ağırlık alanındaki ondalık hane sayısı.</summary>
    public int WeightDecimals { get; init; } = 3;

    /// <summary>Fiyat etiketlerindeki tutarın ondalık hassasiyeti (0 lira, 2 kuruş).</summary>
    public int PriceDecimals { get; init; } = 2;

    public bool Enabled { get; init; } = true;

    /// <summary>Kullanılan önek: <see cref="Prefix"/> ya da boşsa biçimin baştaki sabit rakamları.</summary>
    public string EffectivePrefix =>
        Prefix.Length > 0 ? Prefix : new string(Format.TakeWhile(char.IsAsciiDigit).ToArray());

    /// <summary>Profil geçerliyse <c>null</c>, değilse kullanıcıya gösterilecek hata metni.</summary>
    public string? Validate()
    {
        if (Format.Length != 13) return $"Biçim 13 karakter olmalı (EAN-13); şu an {Format.Length}.";
        if (Format.Any(c => !char.IsAsciiDigit(c) && !Symbols.Contains(c))) return "Biçimde tanınmayan karakter var. Kullanılabilir: I N P W Q U D G V v C ve rakamlar.";
        if (Format[12] != 'C') return "Biçimin son karakteri C (kontrol hanesi) olmalı.";
        if (!Format.Contains('I') && !Format.Contains('N')) return "Biçimde ürün kodu (I) veya PLU (N) bulunmalı.";
        if (!Format.Contains('W') && !Format.Contains('P') && !Format.Contains('Q')) return "Biçimde ağırlık (W), tutar (P) veya adet (Q) bulunmalı.";

        // At most 6 digits, so the loop below never indexes past the 13-character format.
        if (Prefix.Any(c => !char.IsAsciiDigit(c)) || Prefix.Length > 6) return "Önek yalnızca rakam olmalı (en çok 6 hane).";

        // Sabit önek olmadan sıradan ürün barkodları terazi etiketi gibi çözülürdü.
        if (EffectivePrefix.Length == 0)
            return "Sıradan ürün barkodlarıyla karışmaması için barkod sabit rakamla başlamalı: biçimin başına rakam yazın (ör. 27…) ya da Önek alanını doldurun.";

        // Only fixed digits in the format must agree. A prefix may extend into symbol positions:
        // format 27III… with prefix 271 is accepted.
        for (var i = 0; i < Prefix.Length; i++)
            if (char.IsAsciiDigit(Format[i]) && Format[i] != Prefix[i])
                return "Önek, biçimin başındaki sabit rakamlarla çelişiyor.";

        if (WeightDecimals is < 0 or > 4 || PriceDecimals is < 0 or > 3)
            return "Ondalık hane sayısı geçersiz.";
        return null;
    }
}
