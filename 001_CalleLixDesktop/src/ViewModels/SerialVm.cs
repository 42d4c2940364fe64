/*
 * Turns serial records into display text for the desktop views: SerialText maps statuses to
 * Turkish labels and formats nullable dates, and two item wrappers pair a serial with a subtitle
 * built from these helpers.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Seri durum etiketleri (DB enum değerleri korunur).</summary>
public static class SerialText
{
    /// <summary>
    /// Any status not listed, including unnamed enum values, falls through to the scrap label.
    /// </summary>
    public static string Status(SerialStatus s) => s switch
    {
        SerialStatus.InStock => "Stokta",
        SerialStatus.Sold => "Satıldı",
        SerialStatus.Returned => "İade edildi",
        SerialStatus.InService => "Serviste",
        SerialStatus.ReturnedToSupplier => "Tedarikçiye iade edildi",
        SerialStatus.AtSupplier => "Tedarikçide",
        _ => "Hurda"
    };

    /// <summary>
    /// A null date shows a dash; with time set, the pattern adds hours and minutes.
    /// </summary>
    public static string D(DateTime? d, bool time = false)
        => d is null ? "—" : d.Value.ToString(time ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy", Fmt.Tr);
}

/// <summary>Hızlı seri arama sonucu.</summary>
public sealed class SerialResultItem
{
    public SerialInfo Info { get; }
    public SerialResultItem(SerialInfo i) => Info = i;
    public string Serial => Info.Serial;
    public string Sub => Info.Product + " · " + SerialText.Status(Info.Status);
}

/// <summary>Dolu seri listesi satırı (stok hareketleri paneli).</summary>
public sealed class SerialStockItem
{
    public SerialListRow Row { get; }
    public SerialStockItem(SerialListRow r) => Row = r;
    public Guid Id => Row.Id;
    public string Serial => Row.Serial;
    /// <summary>
    /// In-stock rows show the stock-in date; other rows show the status label, plus the sold date
    /// only when SoldAt is set.
    /// </summary>
    public string Sub => Row.Status == SerialStatus.InStock
        ? $"Giriş {Row.StockInAt:dd.MM.yyyy}"
        : SerialText.Status(Row.Status) + (Row.SoldAt is null ? "" : $" · {Row.SoldAt:dd.MM.yyyy}");
    public bool InStock => Row.Status == SerialStatus.InStock;
}
