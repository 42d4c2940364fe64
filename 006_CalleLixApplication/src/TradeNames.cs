/*
 * Maps trade-document, service and finance enum values to fixed Turkish labels and two-letter
 * codes, and sorts trade document kinds by side and stock direction; each switch ends in a discard
 * arm, so any unlisted value gets the last label.
 */
using CalleLix.Domain;
namespace CalleLix.Application;
/// <summary>Ticari/servis enum'larının Türkçe görünen adları — liste ve form ekranları ortak kullanır.</summary>
public static class TradeNames
{
    public static string Kind(TradeDocKind k) => k switch
    { TradeDocKind.Purchase => "Alış", TradeDocKind.Sale => "Satış", TradeDocKind.PurchaseReturn => "Alış iadesi", _ => "Satış iadesi" };
    /// <summary>
    /// Gives each kind a two-letter code, parallel to Kind; SaleReturn falls to the discard arm and
    /// gets "SI".
    /// </summary>
    public static string Prefix(TradeDocKind k) => k switch
    { TradeDocKind.Purchase => "AL", TradeDocKind.Sale => "ST", TradeDocKind.PurchaseReturn => "AI", _ => "SI" };
    public static string Status(TradeDocStatus s) => s switch
    { TradeDocStatus.Draft => "Taslak", TradeDocStatus.Approved => "Onaylandı",
      TradeDocStatus.PartiallyDelivered => "Kısmen teslim", TradeDocStatus.Completed => "Tamamlandı", _ => "İptal" };
    /// <summary>
    /// Any status not matched explicitly, not only the closed state, is shown as "Kapandı".
    /// </summary>
    public static string Service(ServiceStatus s) => s switch
    { ServiceStatus.Received => "Teslim alındı", ServiceStatus.Inspecting => "İnceleniyor",
      ServiceStatus.SentToSupplier => "Tedarikçiye gönderildi", ServiceStatus.AtService => "Serviste",
      ServiceStatus.WaitingParts => "Parça bekliyor", ServiceStatus.Repaired => "Onarıldı",
      ServiceStatus.ReplacementApproved => "Değişim onaylandı", ServiceStatus.OutOfWarranty => "Garanti dışı",
      ServiceStatus.DeliveredToCustomer => "Müşteriye teslim edildi", _ => "Kapandı" };
    public static string Channel(FinanceChannel c) => c switch
    { FinanceChannel.Cash => "Nakit", FinanceChannel.Card => "Kart", _ => "Banka (havale/EFT)" };
    /// <summary>
    /// Purchase and PurchaseReturn count as purchase side, unlike StockIn: a purchase return is
    /// purchase side yet does not bring stock in, while a sale return brings stock in.
    /// </summary>
    public static bool IsPurchaseSide(TradeDocKind k) => k is TradeDocKind.Purchase or TradeDocKind.PurchaseReturn;
    /// <summary>Bu tip stoğa giriyor mu (alış/satış iadesi)?</summary>
    public static bool StockIn(TradeDocKind k) => k is TradeDocKind.Purchase or TradeDocKind.SaleReturn;
}
