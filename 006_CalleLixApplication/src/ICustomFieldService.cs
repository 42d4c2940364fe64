/*
 * Declares the custom-field contract: defining and updating field definitions, applying a
 * profile's preset fields, and reading or writing one product's field values. ProfileSupport
 * grades profile support in three levels.
 */
using CalleLix.Domain;

namespace CalleLix.Application;

public enum ProfileSupport { Tam, Sinirli, Planlaniyor }

/// <summary>Ürün alan profilleri + özel alanlar.</summary>
public interface ICustomFieldService
{
    /// <summary>
    /// Inactive definitions are left out unless includeInactive is true.
    /// </summary>
    Task<IReadOnlyList<CustomFieldView>> ListAsync(bool includeInactive = false);
    Task<CustomFieldView> DefineAsync(CustomFieldInput i, Guid? userId);
    Task<CustomFieldView> UpdateAsync(Guid id, string label, string? unit, IReadOnlyList<string>? options, bool active, Guid? userId);
    /// <summary>Bir profilin gösterge alanlarını tanım kataloğuna ekler (eksik olanlar).</summary>
    Task<int> ApplyPresetAsync(string? profileCode, Guid? userId);
    Task SetValuesAsync(Guid productId, IReadOnlyDictionary<Guid, string?> values, Guid? userId);
    Task<IReadOnlyList<CustomFieldValueView>> ValuesAsync(Guid productId);
}
