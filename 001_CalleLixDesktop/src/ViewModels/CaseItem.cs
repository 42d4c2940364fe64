/*
 * Pairs a fixed service case row with a bindable checked flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalleLix.Desktop.ViewModels;

public sealed partial class CaseItem : ObservableObject
{
    public CaseItem(CalleLix.Application.ServiceCaseRow row) => Row = row;
    public CalleLix.Application.ServiceCaseRow Row { get; }
    /// <summary>
    /// The toolkit generates an IsChecked property that raises change notifications.
    /// </summary>
    [ObservableProperty]
    private bool isChecked;
}
