using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Ürün kategorileri — listele/ekle/değiştir/arşivle/sırala.
/// Hiçbir zaman kesin silme yok: kullanılan kategori ARŞİVLENİR.</summary>
public interface ICategoryService
{
    /// <summary>Aktif kategoriler (sıra + ad).</summary>
    Task<List<CategoryRow>> ListAsync();

    /// <summary>id null → yeni; değilse güncelle.</summary>
    Task<Guid> SaveAsync(Guid? id, string name, SessionUser by);

    /// <summary>Arşivle ↔ aktif et (geri alınabilir).</summary>
    Task SetActiveAsync(Guid id, bool active, SessionUser by);

    /// <summary>Yukarı(-1)/aşağı(+1) sırala.</summary>
    Task MoveAsync(Guid id, int delta, SessionUser by);
}
