namespace CalleLix.Application;

/// <summary>Kampanya/indirim kuralları servisi.</summary>
public interface ICampaignService
{
    /// <summary>Aktif ve tarih penceresi uygun tüm kurallar (satış ekranı için).</summary>
    Task<List<CampaignRule>> ActiveRulesAsync();

    /// <summary>Yönetim ekranı: aktif/pasif tüm kampanyaların özeti.</summary>
    Task<List<CampaignRow>> ListAsync(bool includeInactive);

    /// <summary>Yeni oluşturma (id=null) ya da güncelleme.</summary>
    Task<Guid> SaveAsync(Guid? id, CampaignInput input, SessionUser by);

    /// <summary>
    /// ActiveRulesAsync and ListAsync without inactive both filter on this flag; ActiveRulesAsync
    /// also checks the date window.
    /// </summary>
    Task SetActiveAsync(Guid id, bool active, SessionUser by);
}
