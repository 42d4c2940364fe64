using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Özel alan tanım girdisi (yönetici ekranı için).</summary>
/// <param name="Key">Benzersiz anahtar.</param>
/// <param name="Label">Görünen ad.</param>
/// <param name="Type">Tür.</param>
/// <param name="Options"><see cref="CustomFieldType.EnumList"/> için seçenekler.</param>
/// <param name="Unit"><see cref="CustomFieldType.Number"/> için birim.</param>
public sealed record CustomFieldInput(
    string Key,
    string Label,
    CustomFieldType Type,
    IReadOnlyList<string>? Options = null,
    string? Unit = null);

/// <summary>Özel alan tanım satırı + etkin/sıra modeli.</summary>
/// <param name="Id">Özel alan kimliği.</param>
/// <param name="Key">Benzersiz anahtar.</param>
/// <param name="Label">Görünen ad.</param>
/// <param name="Type">Tür.</param>
/// <param name="Options"><see cref="CustomFieldType.EnumList"/> için seçenekler.</param>
/// <param name="Unit"><see cref="CustomFieldType.Number"/> için birim.</param>
/// <param name="IsActive">Etkin mi.</param>
/// <param name="SortOrder">Sıralama düzeni.</param>
public sealed record CustomFieldView(
    Guid Id,
    string Key,
    string Label,
    CustomFieldType Type,
    IReadOnlyList<string>? Options,
    string? Unit,
    bool IsActive,
    int SortOrder);

/// <summary>Varlık üzerindeki özel alan değeri (düzenlenebilir).</summary>
/// <param name="Field">Özel alan tanımı.</param>
/// <param name="Value">Değer.</param>
/// <param name="Display">Biçim uygulanmış görünüm.</param>
public sealed record CustomFieldValueView(CustomFieldView Field, string? Value, string Display);
