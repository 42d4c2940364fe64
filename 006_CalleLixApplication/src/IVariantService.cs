using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Ana + varyant ürün matrisi (Renk×Beden).</summary>
public interface IVariantService
{
    /// <summary>
    /// Builds the first grid. Later colors and sizes go through AddAsync, which skips existing
    /// cells.
    /// </summary>
    Task<VariantMatrix> CreateAsync(VariantPlan plan, Guid? userId);

    /// <summary>Yeni renk/bedenleri matrise EK varyant olarak ekler (mevcut olsa atlar).</summary>
    Task<VariantMatrix> AddAsync(Guid groupId, IReadOnlyList<string> colors,
        IReadOnlyList<string> sizes, Guid? userId);

    /// <summary>Hücre = (Color, Size).</summary>
    Task<VariantMatrix?> MatrixAsync(Guid groupId);
}
