using System.Windows.Controls;

namespace CalleLix.Desktop.Views;

/// <summary>Yönetim › Kampanyalar (DataContext: CampaignsViewModel, ManageViewModel.Content üzerinden).</summary>
public partial class CampaignsView : UserControl
{
    public CampaignsView() => InitializeComponent();
}
