using CalleLix.Application;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Yedek listesinin bir satırı; BackupInfo'yu gösterime hazır metinlere çevirir.
/// </summary>
public sealed record BackupLine(BackupInfo Info)
{
    /// <summary>Oluşturulma zamanı, yerel saatle.</summary>
    public string Date =>
        DateTime.SpecifyKind(Info.CreatedAt, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

    /// <summary>Boyut; 1 MB altı KB, üstü MB olarak.</summary>
    public string Size => Info.Size < 1024 * 1024 ? $"{Info.Size / 1024.0:N0} KB" : $"{Info.Size / 1024.0 / 1024.0:N1} MB";

    /// <summary>Yedeğin alınma nedeni.</summary>
    public string Reason => Info.Reason;

    /// <summary>
    /// Hata varsa hata metni, yoksa satış ve ürün sayısı.
    /// </summary>
    public string Content
    {
        get
        {
            // An error takes precedence, so a failed backup shows no sale or product counts.
            if (Info.Error is not null)
            {
                return Info.Error;
            }
            // DEMO is appended only for demo backups, e.g. "12 satış · 40 ürün · DEMO".
            return $"{Info.Sales} satış · {Info.Products} ürün" + (Info.IsDemo ? " · DEMO" : "");
        }
    }

    /// <summary>Dosya adı.</summary>
    public string File => Info.FileName;
}
