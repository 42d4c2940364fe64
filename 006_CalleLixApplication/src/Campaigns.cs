namespace CalleLix.Application;

using Domain;

/// <summary>Kampanya formu paketi.</summary>
public sealed record CampaignInput(string Name, CampaignKind Kind, Guid? ProductId, Guid? CategoryId, decimal Value, int BuyQty, int PayQty, DateTime StartsOn, DateTime EndsOn, bool IsActive);

/// <summary>Kampanya listesi satırı.</summary>
public sealed record CampaignRow(Guid Id, string Name, CampaignKind Kind, string Target, Guid? ProductId, Guid? CategoryId, decimal Value, int BuyQty, int PayQty, DateTime StartsOn, DateTime EndsOn, bool IsActive, string State, int TimesUsed, decimal TotalDiscount)
{
    /// <summary>Türü Türkçe.</summary>
    public string KindText => Kind switch { CampaignKind.PercentOff => "Yüzde indirim", CampaignKind.AmountOffPerUnit => "Adet başı indirim", _ => "X al Y öde" };

    /// <summary>Kural özeti.</summary>
    public string Rule => Kind switch
    {
        CampaignKind.PercentOff => "%" + Value.ToString("0.##"),
        CampaignKind.AmountOffPerUnit => Value.ToString("N2") + " ₺ / adet",
        _ => $"{BuyQty} al {PayQty} öde"
    };
}
