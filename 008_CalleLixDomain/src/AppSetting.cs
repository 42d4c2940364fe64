namespace CalleLix.Domain;

/// <summary>
/// Anahtar/değer ayarı (Settings tablosu). Anahtar birincil anahtardır; null değer "" olarak saklanır.
/// </summary>
public class AppSetting
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
