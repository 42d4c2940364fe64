/*
 * Wraps one staff login tile for the sign-in screen, with a selection flag that LoginViewModel
 * sets.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Personelin giriş ekranındaki kartı.</summary>
public sealed partial class LoginTileVM : ObservableObject
{
    public LoginTileVM(LoginTile t) => Tile = t;

    public LoginTile Tile { get; }

    /// <summary>
    /// Name, role and initials are read from Tile each time, so they raise no change notifications.
    /// </summary>
    public string Name => Tile.DisplayName;
    public string Role => RoleText.Of(Tile.Role);

    /// <summary>Görünen addan baş harfler.</summary>
    public string Initials => RoleText.Initials(Tile.DisplayName);

    /// <summary>Seçili kart çerçevesi.</summary>
    [ObservableProperty] private bool isSelected;
}
