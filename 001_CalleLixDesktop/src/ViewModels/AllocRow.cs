using CommunityToolkit.Mvvm.ComponentModel;
using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

/// <summary>One open document being allocated part of a collection or payment on the Finance page.
/// AllocText is the UI-bound amount, kept as text.</summary>
public sealed partial class AllocRow : ObservableObject
{
    public AllocRow(OpenDocRow row)
    {
        Row = row;
        // Starts empty rather than null, so the bound text field shows no amount.
        AllocText = "";
    }

    public OpenDocRow Row { get; }

    [ObservableProperty] private string allocText;
}
