/*
 * Provides an ItemsControl that exposes a plain framework-element automation peer, and a shared
 * one-way converter that turns an integer zero into Visible and anything else into Collapsed.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace CalleLix.Desktop.Controls;

/// <summary>
/// Aktif filtre etiketleri.
/// </summary>
public sealed class ChipBar : ItemsControl
{
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new FrameworkElementAutomationPeer(this);
}

/// <summary>0 → Visible, aksi Collapsed (boş durum bildirimleri).</summary>
public sealed class ZeroToVisible : System.Windows.Data.IValueConverter
{
    public static readonly ZeroToVisible Instance = new();
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => value is int i && i == 0 ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => throw new System.NotSupportedException();
}
