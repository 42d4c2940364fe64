namespace CalleLix.Application;

public static partial class WarrantyCertificate
{
    /// <summary>Belge yalnızca satılmış (satış kaydı olan) ürün için düzenlenir; sonradan iade edilen de dahil.</summary>
    public static bool CanIssue(SerialInfo i) => i.SaleId is not null && i.SoldAt is not null;
}
