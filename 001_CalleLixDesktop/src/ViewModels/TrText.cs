/*
 * Turns status and kind values into Turkish display text, either by a direct call through the
 * shared Instance or as a WPF binding converter. A few enums are mapped inline and the rest go to
 * their own naming helpers.
 */
using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Durum/tür değerlerinin ekranda gösterilen Türkçe adı (bağlamalarda dönüştürücü olarak da
/// kullanılır). Adı bilinmeyen değer kendi adıyla gösterilir.
/// </summary>
public sealed class TrText : System.Windows.Data.IValueConverter
{
    public static readonly TrText Instance = new();

    /// <summary>
    /// Null becomes an empty string. An enum member without a listed name, or a value of any other
    /// type, falls back to its ToString text.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) => value switch
    {
        null => "",
        SaleStatus s => s switch
        {
            SaleStatus.Draft => "Taslak",
            SaleStatus.Completed => "Tamamlandı",
            SaleStatus.Cancelled => "İptal edildi",
            SaleStatus.FiscalPending => "Mali fiş bekleniyor",
            _ => s.ToString(),
        },
        PaymentMethod m => m switch
        {
            PaymentMethod.Cash => "Nakit",
            PaymentMethod.CardExternalManual or PaymentMethod.CardIntegrated => "Kart",
            PaymentMethod.Account => "Veresiye",
            PaymentMethod.Bank => "Banka",
            _ => m.ToString(),
        },
        Role r => RoleText.Of(r),
        TradeDocKind k => TradeNames.Kind(k),
        TradeDocStatus s => TradeNames.Status(s),
        ServiceStatus s => TradeNames.Service(s),
        FinanceChannel ch => TradeNames.Channel(ch),
        SerialStatus s => SerialText.Status(s),
        StockMovementType m => StockViewModel.TypeLabel(m),
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// Returning Binding.DoNothing leaves the source untouched, so a two-way binding never writes
    /// text back.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
}
