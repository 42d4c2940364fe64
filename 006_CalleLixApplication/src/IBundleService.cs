namespace CalleLix.Application;

/// <summary>Paket ürünlerin bileşenlerini tanımlar ve mevcut paket adedini hesaplar.</summary>
public interface IBundleService
{
    Task SetItemsAsync(Guid bundleProductId, IReadOnlyList<BundleLine> items, Guid? userId);
    Task<IReadOnlyList<BundleComponentInfo>> ItemsAsync(Guid bundleProductId);
    /// <summary>
    /// The count is nullable, so null is a separate result from zero available.
    /// </summary>
    Task<decimal?> AvailableAsync(Guid bundleProductId);
}
