using CommunityToolkit.Mvvm.ComponentModel;
using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

/// <summary>One document line being allocated in the Loan Allocation page.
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
