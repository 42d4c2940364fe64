using CalleLix.Domain;

namespace CalleLix.Application;

/// <summary>Müşteri-özel fiyat listesi — yerel DB (CustomerPrices).</summary>
public interface ICustomerPriceService
{
    /// <summary>Müşteriye özel fiyat ekle/güncelle (ürün+müşteri tekil upsert).</summary>
    Task SetAsync(CustomerPriceEntry e, Guid? userId);

    /// <summary>Bu müşteriye özel fiyat kaydını sil.</summary>
    Task<bool> RemoveAsync(Guid accountId, Guid productId, Guid? userId);

    /// <summary>Bir müşterinin tüm özel fiyatlarını ürün adıyla birlikte getirir.</summary>
    Task<IReadOnlyList<CustomerPriceRow>> ListAsync(Guid accountId);

    /// <summary>Bir ürün için müşteriye o gün etkili özel fiyatı getirir. Sadece okuma.</summary>
    Task<ResolvedPrice> PriceAsync(Guid accountId, Guid productId, DateTime? today = null);
}
