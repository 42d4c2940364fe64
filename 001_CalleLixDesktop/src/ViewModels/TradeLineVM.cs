/*
 * Holds one editable trade line: product data fixed at creation, plus text fields for quantity,
 * price, discount, VAT, serials and total that the toolkit turns into observable properties. Edits
 * to the four pricing fields fire the Changed hook.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace CalleLix.Desktop.ViewModels;

public sealed partial class TradeLineVM : ObservableObject
{
    public Guid? LineId { get; init; }
    public Guid ProductId { get; init; }
    public string Name { get; init; } = "";
    public string Barcode { get; init; }
    public bool TrackSerial { get; init; }
    public decimal Delivered { get; init; }
    public Guid? OriginalLineId { get; init; }
    /// <summary>
    /// The format keeps up to three decimals and drops trailing zeros, so 2.5 shows as "teslim
    /// 2.5"; zero or negative gives an empty string.
    /// </summary>
    public string DeliveredText => Delivered > 0 ? $"teslim {Delivered:0.###}" : "";
    /// <summary>
    /// The list is rebuilt from SerialsText on each read, so "A|B, C;;" yields A, B, C; blank
    /// pieces are dropped after trimming.
    /// </summary>
    public IReadOnlyList<string> Serials => SerialsText.Split(['|', '\n', ',', ';'],
        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // Changed: miktar/fiyat/iskonto/KDV değişince MainWindow'a "hesap kirlendi"
    // diyen kanca; toplam MainWindow tarafında yeniden hesaplanır.
    public Action? Changed { get; set; }
    [ObservableProperty] private string qtyText = "1";
    [ObservableProperty] private string priceText = "0";
    [ObservableProperty] private string discText = "0";
    [ObservableProperty] private string vatText = "20";
    [ObservableProperty] private string serialsText = "";
    [ObservableProperty] private string totalText = "";
    /// <summary>
    /// SerialsText and TotalText have no such hook, so editing them never fires Changed.
    /// </summary>
    partial void OnQtyTextChanged(string value) => Changed?.Invoke();
    partial void OnPriceTextChanged(string value) => Changed?.Invoke();
    partial void OnDiscTextChanged(string value) => Changed?.Invoke();
    partial void OnVatTextChanged(string value) => Changed?.Invoke();
}
