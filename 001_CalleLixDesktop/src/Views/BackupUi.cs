/*
 * Holds shared pieces for the backup-center views: a backup-center accessor that tests can
 * replace, size and time formatting, warning texts and an app restart. Setting CenterOverride or
 * RestoreOverride lets a fake stand in for the real service.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CalleLix.Application;
using Microsoft.Extensions.DependencyInjection;

namespace CalleLix.Desktop.Views;

/// <summary>
/// Yedekleme merkezi için ortak arayüz parçaları ve test dikişleri.
/// </summary>
internal static class BackupUi
{
    /// <summary>Testler gerçek merkez yerine sahte bir tane verebilsin diye.</summary>
    public static IBackupCenter? CenterOverride;

    /// <summary>
    /// The override wins whenever it is set; otherwise the center comes from the app's service
    /// container on each access.
    /// </summary>
    public static IBackupCenter Center => CenterOverride ?? App.Services.GetRequiredService<IBackupCenter>();

    /// <summary>
    /// Geri yüklemeyi yapan işlevi değiştirir.
    /// </summary>
    public static Func<string, string, string, bool, IProgress<BackupProgress>?, Task<RestoreResult>>? RestoreOverride;

    public static Func<Task<string>>? RestoreNotice;

    /// <summary>
    /// Sizes below 2^30 bytes show in MB with at most one decimal, and larger ones in GB with one
    /// decimal; for example, 1,572,864 bytes gives "1.5 MB".
    /// </summary>
    public static string Size(long b) => b < 1L << 30 ? $"{b / 1_048_576.0:0.#} MB" : $"{b / (double)(1L << 30):0.0} GB";

    /// <summary>
    /// An unset DateTime shows as a dash; any other value is treated as UTC and shown in local
    /// time.
    /// </summary>
    public static string Dt(DateTime utc) =>
        utc == default ? "—" : utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Pane.Tr);

    public const string LocalWarning =
        "Bilgisayarınızın kendi diskine alınan yedek, disk arızasına karşı yeterli değildir. " +
        "Düzenli olarak USB belleğe veya harici diske de yedek alın.";

    public const string KeyWarning =
        "Kurtarma anahtarını kaybederseniz yedekleriniz AÇILAMAZ ve Quadano de açamaz; " +
        "verileriniz kurtarılamayabilir. Anahtarı bilgisayarınızdan ayrı, güvenli bir yerde saklayın.";

    public static void Restart()
    {
        try
        {
            // cmd waits three seconds and then starts this same executable again, so the new
            // instance launches only after this one has exited.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & start \"\" \"" +
                Environment.ProcessPath + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
        }
        catch { }
        // The app exits even when launching the new instance failed, because the catch above
        // swallows any error.
        Environment.Exit(0);
    }
}
