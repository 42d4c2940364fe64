/*
 * Code-behind for a XAML user control whose constructor only loads its markup-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using CalleLix.Application;

namespace CalleLix.Desktop.Views;

public partial class BranchView : UserControl
{
    public BranchView()
    {
        InitializeComponent();
    }
}
