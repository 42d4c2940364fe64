using CalleLix.Domain;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalleLix.Application;

/// <summary>Tartıdan alınan tek bir ölçüm.</summary>
public sealed record WeighResult(
    Product Product,
    decimal Quantity,
    decimal Kg,
    decimal Total,
    DateTime AtUtc,
    string Device,
    bool Simulator)
{
    public LineWeighing ToLine() =>
        new LineWeighing(Simulator ? WeighSource.Simulator : WeighSource.LiveScale, Kg, AtUtc, Device);
}

/// <summary>
/// Aynı ürünün tartıdan iki kez yazılmasını önler: bir ağırlık satırlara
/// yazıldıktan sonra tartı boşalana kadar yeni ölçüm alınmaz.
/// </summary>
public sealed class ScaleGuard
{
    private decimal? _lastCommittedKg;

    /// <summary>Yeni bir ürün ancak el bir kez boş tartıya dönünce ölçülür.</summary>
    public bool Armed => _lastCommittedKg is null;

    public decimal? LastCommittedKg => _lastCommittedKg;

    /// <summary>Ürün ölçülüp satırlara yazıldı; el masadan alınana kadar kilitle.</summary>
    public void Committed(decimal kg) => _lastCommittedKg = kg;

    /// <summary>El masadan alındı — bundan sonraki ağırlık yeni bir ürüne ait.</summary>
    public void SawEmpty() => _lastCommittedKg = null;

    public void Reset() => _lastCommittedKg = null;
}

/// <summary>Okutulan bir kodun çözümlenmiş hali.</summary>
public sealed record ScanResult(
    Product? Product,
    decimal Quantity,
    decimal? LabelTotal,
    bool FromScaleLabel,
    string? Error,
    SerialPick? Serial = null)
{
    public bool IsMatch => Product is not null && Error is null;

    public ScaleBarcodeResult? Label { get; init; }

    public string? Code { get; init; }

    /// <summary>Tartı etiketinden gelen satırın ağırlık kaydı; ağırlık yoksa null.</summary>
    public LineWeighing? Weighing
    {
        get
        {
            if (Label is null || Product is null)
                return null;

            // A weight printed on the label takes precedence. Otherwise the quantity is converted,
            // so 500 grams becomes 0.5 kg, and any other unit gives zero.
            var kg = Label.Weight
                ?? (Product.Unit == UnitType.Gram ? Quantity / 1000m
                    : Product.Unit == UnitType.Kilogram ? Quantity
                    : 0m);

            // A zero or negative weight produces no weighing record.
            if (!(kg > 0m))
                return null;

            return new LineWeighing(WeighSource.ScaleLabel, kg, DateTime.UtcNow, "Etiket " + Code);
        }
    }
}

public static class ScaleProfiles
{
    public static IReadOnlyList<ScaleBarcodeProfile> Load(PosSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.ScaleBarcodeProfilesJson))
            return ScaleBarcode.Defaults;

        try
        {
            // A JSON literal null gives an empty profile list, not the defaults.
            return JsonSerializer.Deserialize<List<ScaleBarcodeProfile>>(s.ScaleBarcodeProfilesJson)
                ?? new List<ScaleBarcodeProfile>();
        }
        catch (JsonException)
        {
            // Malformed JSON falls back to the built-in profiles instead of failing the load.
            return ScaleBarcode.Defaults;
        }
    }

    public static string Save(IEnumerable<ScaleBarcodeProfile> profiles) =>
        JsonSerializer.Serialize(profiles);
}

public sealed class ScanService
{
    private readonly ICatalogService _catalog;
    private readonly ISettingsService _settings;
    private readonly ISerialService? _serials;

    public ScanService(ICatalogService catalog, ISettingsService settings, ISerialService? serials = null)
    {
        _catalog = catalog;
        _settings = settings;
        _serials = serials;
    }

    /// <summary>"2*kod" ya da "1,5 * kod" biçimindeki girişi miktar ve koda ayırır.</summary>
    public static (decimal Quantity, string Code) SplitQuantity(string text)
    {
        var m = QtyPrefix.Match(text);
        // Dots are turned into commas so that "1.5" and "1,5" both parse with the Turkish culture.
        // A zero quantity or a missing prefix leaves quantity 1 and the whole trimmed text as the
        // code.
        if (m.Success
            && decimal.TryParse(m.Groups[1].Value.Replace('.', ','), NumberStyles.Number, Tr, out var qty)
            && qty > 0m)
        {
            return (qty, m.Groups[2].Value.Trim());
        }

        return (1m, text.Trim());
    }

    /// <summary>
    /// Okutulan/yazılan tek kodu çözer: terazi etiketi (açıksa), ürün barkodu, seri numarası;
    /// "2*kod" ile miktar verilir. Hiçbiri tutmazsa ürünsüz ve hatasız sonuç döner — çağıran
    /// kod/ad aramasına geçer. Etikette ürün yoksa ya da etiket okunamadıysa Error dolar.
    /// </summary>
    public async Task<ScanResult> ResolveAsync(string text)
    {
        var (qty, code) = SplitQuantity(text ?? "");
        if (code.Length == 0) return new ScanResult(null, qty, null, false, null);

        var settings = await _settings.GetAsync();
        var profiles = settings.ScaleBarcodeEnabled ? ScaleProfiles.Load(settings) : [];
        if (ScaleBarcode.TryParse(code, profiles) is { } label)
        {
            // Etiket önekleri ürün barkodlarından önce gelir (ürün kaydı çakışan barkodu reddeder).
            var p = await _catalog.FindByPluAsync(label.ItemCode);
            if (p is null)
                return new ScanResult(null, qty, null, true, $"Terazi etiketindeki ürün kodu ({label.ItemCode}) hiçbir aktif ürünün PLU'su değil.") { Label = label, Code = code };
            var sale = ScaleBarcode.ToSale(label, p.Unit, p.SalePrice);
            if (sale is null)
                return new ScanResult(null, qty, null, true, $"“{p.Name}” terazi etiketi satışa uygun değil (sıfır, eksi veya sınır üstü değer ya da fiyatsız ürün).") { Label = label, Code = code };
            return new ScanResult(p, sale.Quantity, sale.LabelTotal, true, null) { Label = label, Code = code };
        }

        if (await _catalog.FindByBarcodeAsync(code) is { } byBarcode)
            return new ScanResult(byBarcode, qty, null, false, null) { Code = code };

        if (_serials is not null)
        {
            var (sp, pick, message) = await _serials.ResolveScanAsync(code);
            if (message is not null) return new ScanResult(null, qty, null, false, message) { Code = code };
            // Bir seri tek parçadır; miktar öneki yok sayılır.
            if (sp is not null && pick is not null) return new ScanResult(sp, 1m, null, false, null, pick) { Code = code };
        }

        // Etiket önekiyle başlayıp okunamayan kod: ad aramasına düşmek yerine nedeni gösterilir.
        if (ScaleBarcode.Diagnose(code, profiles) is { } why)
            return new ScanResult(null, qty, null, false, why) { Code = code };

        return new ScanResult(null, qty, null, false, null) { Code = code };
    }

    /// <summary>
    /// The code part must not be empty; "2 * 8690" gives quantity 2 and code "8690".
    /// </summary>
    private static readonly Regex QtyPrefix =
        new Regex(@"^\s*(\d+(?:[.,]\d+)?)\s*\*\s*(.+)$", RegexOptions.Compiled);

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}
