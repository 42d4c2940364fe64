/*
 * Editable, change-notifying row for one scale barcode profile, converted to a ScaleBarcodeProfile
 * with ToProfile and built back from one with From.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

public sealed partial class ProfileRow : ObservableObject
{
    [ObservableProperty] private bool enabled = true;
    [ObservableProperty] private string name = "";
    /// <summary>
    /// These defaults apply only to rows created without From.
    /// </summary>
    [ObservableProperty] private string format = "27IIIIIWWWWWC";
    [ObservableProperty] private string prefix = "";
    [ObservableProperty] private int weightDecimals = 3;
    [ObservableProperty] private int priceDecimals = 2;

    /// <summary>
    /// Trims the text fields, and a null Format or Prefix becomes an empty string.
    /// </summary>
    public ScaleBarcodeProfile ToProfile() => new()
    {
        Enabled = Enabled,
        Name = Name.Trim(),
        Format = (Format ?? "").Trim(),
        Prefix = (Prefix ?? "").Trim(),
        WeightDecimals = WeightDecimals,
        PriceDecimals = PriceDecimals
    };

    /// <summary>
    /// Copies values unchanged, with no trimming.
    /// </summary>
    public static ProfileRow From(ScaleBarcodeProfile p) => new()
    {
        Enabled = p.Enabled,
        Name = p.Name,
        Format = p.Format,
        Prefix = p.Prefix,
        WeightDecimals = p.WeightDecimals,
        PriceDecimals = p.PriceDecimals
    };
}
