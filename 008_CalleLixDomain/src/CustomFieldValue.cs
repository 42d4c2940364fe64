namespace CalleLix.Domain;

/// <summary>Bir ürünün bir ek alandaki değeri (ürün + alan başına tek satır).</summary>
public class CustomFieldValue
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProductId { get; set; }
    public Guid FieldId { get; set; }
    public string Value { get; set; } = "";
}
