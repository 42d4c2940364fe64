namespace CalleLix.Domain;

/// <summary>Ek ürün alanı tanımı.</summary>
public class CustomFieldDef
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Tüm alanlar arasında benzersiz teknik anahtar.</summary>
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public CustomFieldType Type { get; set; }
    public string? Unit { get; set; }
    /// <summary>Seçim türündeki alanın seçenekleri (JSON); diğer türlerde null.</summary>
    public string? OptionsJson { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
