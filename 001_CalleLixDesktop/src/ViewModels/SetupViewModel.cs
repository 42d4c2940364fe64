/*
 * Drives the first-run setup form, which gathers the business identity and creates the owner
 * account. FinishAsync checks the inputs, creates the owner and saves the settings under that
 * owner's Id. It then raises Completed with the new user. Changing the selected profile refreshes
 * the derived ProfileInfo text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

/// <summary>One selectable choice: a stored value and its label (WPF boxes these via ToString).</summary>
public sealed record Option<T>(T Value, string Label)
{
    /// <summary>
    /// Combo boxes that display items through ToString show the label instead of the record's
    /// generated text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>First-run native setup: collect the business identity + create the owner.</summary>
public sealed partial class SetupViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    private readonly ISettingsService _settings;

    [ObservableProperty] private string businessName = "", address = "", phone = "",
                                        taxOffice = "", taxNo = "", documentMethod = DocumentMethods[0];
    [ObservableProperty] private string displayName = "", username = "yonetici";
    [ObservableProperty] private string error = "";

    // Passwords are bound from the view's PasswordBox.
    public string Password { get; set; } = "";
    /// <summary>
    /// These two are plain properties without change notification. They are compared only when
    /// Finish runs.
    /// </summary>
    public string Password2 { get; set; } = "";

    /// <summary>Options shown in the document-method combo box. First option is the default.</summary>
    public static string[] DocumentMethods { get; } =
    [
        "Harici yazarkasa / bağımsız mali belge düzenleme",
        "e-Arşiv / e-Fatura (başka bir sistemden)",
        "Mali belge düzenlemeyen kullanım (stok, envanter, etiket)",
        "İşletmenin mevzuata uygun başka belge düzenleme çözümü",
    ];

    public const string LegalNote = "Bu seçim yalnızca bilgilendirme amaçlıdır. CalleLix, mali belge " +
        "düzenleme yükümlülüklerinizi sizin yerinize yerine getirmez; yasal fiş/belge yükümlülükleri " +
        "işletmenin sorumluluğundadır.";

    /// <summary>Catalogued business profiles.</summary>
    public static IReadOnlyList<BusinessProfile> Profiles => BusinessProfiles.All;

    /// <summary>
    /// Starts on the "genel-perakende" profile, so ProfileInfo has a profile to read from the
    /// start.
    /// </summary>
    [ObservableProperty] private BusinessProfile selectedProfile = BusinessProfiles.Find("genel-perakende");

    /// <summary>Text for the selected profile: support level, summary, what is not yet covered,
    /// and the regulatory note.</summary>
    public string ProfileInfo =>
        $"{BusinessProfiles.SupportText(SelectedProfile.Support)}: {SelectedProfile.Summary}" +
        (SelectedProfile.Missing.Length > 0 ? $"\nHenüz olmayanlar: {string.Join("; ", SelectedProfile.Missing)}." : "") +
        (SelectedProfile.Regulatory is { } r ? "\n" + r : "");

    /// <summary>
    /// ProfileInfo is computed and has no backing field, so it is announced here whenever
    /// SelectedProfile changes.
    /// </summary>
    partial void OnSelectedProfileChanged(BusinessProfile value) => OnPropertyChanged(nameof(ProfileInfo));

    /// <summary>
    /// Raised only after the owner is created and the settings are saved without error.
    /// </summary>
    public event Action<SessionUser>? Completed;   // user signed in, settings saved

    public SetupViewModel(IAuthService auth, ISettingsService settings)
    {
        _auth = auth;
        _settings = settings;
    }

    [RelayCommand]
    private async Task FinishAsync()
    {
        // Clears any earlier message. Checks then run in order and stop at the first failure, so a
        // 5-character password is reported as too short even if the confirmation differs.
        Error = "";
        if (string.IsNullOrWhiteSpace(BusinessName)) { Error = "İşletme unvanı gerekli."; return; }
        if (string.IsNullOrWhiteSpace(DisplayName)) { Error = "Yönetici adı gerekli."; return; }
        if (Password.Length < 6) { Error = "Şifre en az 6 karakter olmalı."; return; }
        if (Password != Password2) { Error = "Şifreler eşleşmiyor."; return; }

        try
        {
            // The owner is created first because the settings save below is tied to the new user's
            // Id.
            var user = await _auth.CreateOwnerAsync(Username, DisplayName, Password);
            await _settings.SaveAsync(new PosSettings
            {
                BusinessName = BusinessName.Trim(),
                Address = Address.Trim(),
                Phone = Phone.Trim(),
                TaxOffice = TaxOffice.Trim(),
                TaxNo = TaxNo.Trim(),
                DocumentMethod = DocumentMethod,
                BusinessProfile = SelectedProfile.Code,
            }, user.Id);
            Completed?.Invoke(user);
        }
        catch (PosException ex) { Error = ex.Message; }
    }
}
