/*
 * Implements IDialogs with modal WPF windows owned by the active window. A DialogResult of true
 * hands back the window's values, and anything else becomes null or false. The account, staff and
 * auth services are kept for the panel dialogs and for the credential check handed to the handover
 * window.
 */
using System.IO;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;
using CalleLix.Desktop.Views;
using CalleLix.Domain;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Diyalogların <see cref="IDialogs"/> uygulaması. Her diyalog <see cref="Owner"/>'ı
/// sahip olarak taşır.
/// </summary>
public sealed partial class Dialogs : IDialogs
{
    private readonly IAccountService _accounts;
    private readonly IStaffService _staff;
    private readonly IAuthService _auth;

    public Dialogs(IAccountService accounts, IStaffService staff, IAuthService auth)
    {
        _accounts = accounts;
        _staff = staff;
        _auth = auth;
    }

    /// <summary>
    /// Checks a staff member's credentials for a tile and returns either a user or a message to
    /// show.
    /// </summary>
    private async Task<(SessionUser? user, string? error)> VerifyAsync(LoginTile tile, string secret)
    {
        try
        {
            // The PIN login is used only when the tile has a PIN and the secret is 4 to 6 ASCII
            // digits, as in "1234". Any other input, such as "12a4" or "1234567", goes to password
            // login.
            var user = tile.HasPin && secret.Length is >= 4 and <= 6 && secret.All(char.IsAsciiDigit)
                ? await _staff.LoginWithPinAsync(tile.Username, secret)
                : await _auth.LoginAsync(tile.Username, secret);
            // A failed login that returns no user gets a fixed message. A PosException's message
            // is passed through, and other exceptions propagate to the caller.
            return (user, user is null ? "PIN veya şifre hatalı." : null);
        }
        catch (PosException ex)
        {
            return (null, ex.Message);
        }
    }

    public Task<IReadOnlyList<CheckoutPayment>?> PayAsync(decimal total, PaymentMethod start, bool integrated = false)
    {
        var vm = new PaymentViewModel(total, start, integrated);
        // ShowDialog blocks until the window closes, so the returned Task is already complete when
        // the caller gets it.
        var ok = new PaymentWindow(vm) { Owner = Owner }.ShowDialog() == true;
        // vm.Result is read only when the window was confirmed; a cancelled or closed window
        // yields null.
        return Task.FromResult<IReadOnlyList<CheckoutPayment>?>(ok ? vm.Result : null);
    }

    /// <summary>
    /// Closing the window without confirming counts as false.
    /// </summary>
    public bool Confirm(string title, string text) =>
        new PromptWindow(title, text, null, true, false) { Owner = Owner }.ShowDialog() == true;

    public string? Prompt(string title, string label, string initial = "")
    {
        var w = new PromptWindow(title, label, initial, false, false) { Owner = Owner };
        return w.ShowDialog() == true ? w.Answer : null;
    }

    public string? PickImage()
    {
        // The file and folder pickers are shown without the Owner that the other dialogs set.
        var d = new Microsoft.Win32.OpenFileDialog { Filter = "Görseller|*.png;*.jpg;*.jpeg;*.bmp;*.webp|Tümü|*.*" };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public string? PickFile(string filter)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = filter };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public string? SaveFile(string defaultName, string filter)
    {
        var d = new Microsoft.Win32.SaveFileDialog { FileName = defaultName, Filter = filter };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public string? PickFolder(string title, string? initial = null)
    {
        var d = new Microsoft.Win32.OpenFolderDialog { Title = title };
        // A blank or nonexistent starting folder is ignored, and the dialog opens in its default
        // location.
        if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
            d.InitialDirectory = initial;
        return d.ShowDialog() == true ? d.FolderName : null;
    }

    public void Info(string text) =>
        new PromptWindow("Bilgi", text, null, true, true) { Owner = Owner }.ShowDialog();
}
