/*
 * Drives the staff sign-in screen. LoadAsync fills the business name and the tiles, the user picks
 * a tile, and LoginAsync checks either a PIN of up to six digits or a password. Picking a tile
 * resets all input and chooses PIN mode when the tile has a PIN. Derived flags are raised by hand
 * from the change hooks. The host listens to LoggedIn to move on and to InputReset to clear its
 * entry boxes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Giriş ekranının beyni. Kullanıcı seçip + şifre / PIN girer; doğruluk, Application
/// katmanındaki <see cref="IAuthService"/> ile doğrulanır.
/// </summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    private readonly IStaffService _staff;
    private readonly ISettingsService _settings;

    public LoginViewModel(IAuthService auth, IStaffService staff, ISettingsService settings)
    {
        _auth = auth;
        _staff = staff;
        _settings = settings;
    }

    /// <summary>Giriş tamamlandı; host (shell) bunu dinler ve ana ekrana geçer.</summary>
    public event Action<SessionUser>? LoggedIn;

    /// <summary>Mod değişti / hata oldu: view giriş kutularını temizler.</summary>
    public event Action? InputReset;

    public ObservableCollection<LoginTileVM> Tiles { get; } = new();

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _businessName = "CalleLix";   // ayarlardan dolar

    /// <summary>Grid'e bağlanmaz; view şifre kutusundan okur (PasswordBox'ın kendi UI işi).</summary>
    public string Password { get; set; } = "";

    /// <summary>Seçili kart. Seçilince kullanıcı adı otomatik dolar.</summary>
    [ObservableProperty] private LoginTileVM? _selected;

    /// <summary>Şifre yerine PIN ile giriş modu.</summary>
    [ObservableProperty] private bool _usePin;

    /// <summary>Girilen PIN; ekranda yalnız noktalar gösterilir.</summary>
    [ObservableProperty] private string _pin = "";

    [ObservableProperty] private string _notice = "";

    /// <summary>
    /// Shows a prompt when empty, otherwise one dot per digit. For example, Pin "123" gives three
    /// dots.
    /// </summary>
    public string PinDots => Pin.Length == 0 ? "PIN girin" : new string('●', Pin.Length);
    public bool HasSelection => Selected is not null;
    public bool NoSelection => Selected is null;
    public bool UsePassword => Selected is not null && !UsePin;
    /// <summary>
    /// True only while in password mode on a tile that has a PIN, so the switch-to-PIN option hides
    /// once PIN mode is on.
    /// </summary>
    public bool CanUsePin => Selected?.Tile.HasPin == true && !UsePin;

    // --- seçili kişinin adı + rolü ---
    public string SelectedName => Selected?.Name ?? "";
    public string SelectedRole => Selected?.Role ?? "";

    public async Task LoadAsync()
    {
        var settings = await _settings.GetAsync();
        if (!string.IsNullOrWhiteSpace(settings.BusinessName)) BusinessName = settings.BusinessName;

        var tiles = await _staff.LoginTilesAsync();
        Tiles.Clear();
        foreach (var t in tiles) Tiles.Add(new LoginTileVM(t));
        // A lone tile is preselected, which fills Username through OnSelectedChanged and may turn
        // on PIN mode. With zero or several tiles, nothing is selected.
        Selected = Tiles.Count == 1 ? Tiles[0] : null;
        // Clears input even when Selected stays null and the change hook does not fire.
        Pin = "";
        Password = "";
        Error = "";
    }

    // ---- komutlar ----

    [RelayCommand]
    private void Select(LoginTileVM t)
    {
        Selected = t;
        // OnSelectedChanged handler'ı zaten Username = t.Tile.Username ayarlıyor;
        // burada tekrar yapmaya gerek yok.
    }

    [RelayCommand]
    private void Digit(string d)
    {
        // En fazla 6 hane.
        if (!UsePin || Pin.Length >= 6) return;
        Pin += d;
        Error = "";
    }

    [RelayCommand]
    private void Backspace()
    {
        if (Pin.Length > 0) Pin = Pin[..^1];
    }

    [RelayCommand]
    private void SwitchToPassword()
    {
        UsePin = false;
        Pin = "";
        Error = "";
        InputReset?.Invoke();
    }

    [RelayCommand]
    private void SwitchToPin()
    {
        // Without a selected tile that has a PIN, this command does nothing.
        if (Selected?.Tile.HasPin == true)
        {
            UsePin = true;
            Password = "";
            Error = "";
            InputReset?.Invoke();
        }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        SessionUser? user;
        try
        {
            // PIN login needs both PIN mode and a selection. Every other case uses the username
            // and password.
            user = UsePin && Selected is not null
                ? await _staff.LoginWithPinAsync(Username, Pin)
                : await _auth.LoginAsync(Username, Password);
        }
        catch (PosException ex)
        {
            // A service exception shows its message and clears only the PIN, without raising
            // InputReset.
            Error = ex.Message;
            Pin = "";
            return;
        }
        if (user is null)
        {
            // A null user means the credentials were rejected. The message follows the mode, and
            // both inputs are wiped.
            Error = UsePin ? "PIN hatalı." : "Kullanıcı adı veya şifre hatalı.";
            Pin = "";
            Password = "";
            InputReset?.Invoke();
            return;
        }
        Error = "";
        Pin = "";
        Password = "";
        // Input is cleared before LoggedIn fires, so the view model holds no PIN or password
        // afterwards.
        LoggedIn?.Invoke(user);
    }

    partial void OnSelectedChanged(LoginTileVM? value)
    {
        foreach (var t in Tiles) t.IsSelected = ReferenceEquals(t, value);
        Username = value?.Tile.Username ?? "";        // seçince kullanıcı adı alanını doldur
        Pin = "";
        Password = "";
        Error = "";
        // Turning on PIN mode here also runs OnUsePinChanged.
        UsePin = value?.Tile.HasPin == true;          // varsayılan: PIN varsa PIN modunda aç
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(NoSelection));
        OnPropertyChanged(nameof(UsePassword));
        OnPropertyChanged(nameof(CanUsePin));
        OnPropertyChanged(nameof(SelectedName));
        OnPropertyChanged(nameof(SelectedRole));
        InputReset?.Invoke();
    }

    /// <summary>
    /// UsePassword and CanUsePin also depend on UsePin, so they are raised on each mode change.
    /// </summary>
    partial void OnUsePinChanged(bool value)
    {
        OnPropertyChanged(nameof(UsePassword));
        OnPropertyChanged(nameof(CanUsePin));
    }

    partial void OnPinChanged(string value) => OnPropertyChanged(nameof(PinDots));
}
