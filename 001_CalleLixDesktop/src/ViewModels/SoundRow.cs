using CommunityToolkit.Mvvm.ComponentModel;
using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Ayarlar ekranındaki tek olay sesi satırı: açık/kapalı seçimi ve "Dinle".</summary>
public sealed partial class SoundRow(SoundInfo info) : ObservableObject
{
    public SoundEvent Event => info.Event;
    public string Group => info.Group;
    public string Name => info.Name;
    public string Character => info.Character;

    [ObservableProperty] private bool isOn = true;
}
