/*
 * Persisted label layout: label width, height and gap in millimetres, the element list serialized
 * as JSON, and archive and default flags.
 */
namespace CalleLix.Domain;

/// <summary>Etiket şablonu; öğeler JSON olarak saklanır, ölçüler milimetredir.</summary>
public class LabelTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool IsArchived { get; set; }
    public bool IsDefault { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public double GapMm { get; set; }
    public string ElementsJson { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
