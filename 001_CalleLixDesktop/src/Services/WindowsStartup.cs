using Microsoft.Win32;

namespace CalleLix.Desktop.Services;

/// <summary>
/// "Windows ile birlikte başlat" — kullanıcı oturumu açılınca CalleLix arka planda açılır. Yönetici
/// gerekmez: Windows'un Run anahtarı. <c>--minimized</c> ile açıldığında pencere gizli başlar.
/// </summary>
public static class WindowsStartup
{
    /// <summary>
    /// Enabled only when a string value named CalleLix exists; a missing key or a value of another
    /// type reads as off.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue("CalleLix") is string;
        }
    }

    public static void Set(bool on)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true) ?? Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so a folder containing spaces still launches.
        if (on)
            key.SetValue("CalleLix", $"\"{Environment.ProcessPath}\" --minimized");
        else
            key.DeleteValue("CalleLix", throwOnMissingValue: false);
    }
}
