/*
 * Persisted product category with a sort position and an active flag.
 */
namespace CalleLix.Domain;

/// <summary>Ürün kategorisi.</summary>
public class Category
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
