using System.Text.Json;

namespace CalleLix.Application;

/// <summary>
/// Kurulum başlamadan önce bekleyen güncelleme kaydı <c>bekleyen-guncelleme.json</c> olarak yazılır;
/// bir sonraki açılışta hedef sürüm çalışan sürümle karşılaştırılır. Sonucun yolu ayrıdır
/// (<c>son-guncelleme-sonucu.json</c>). Format küçük olduğu için el yazımı JSON yerine BCL serileştirmesi.
/// </summary>
public sealed record PendingUpdate(
    string FromVersion,
    string ToVersion,
    string Channel,
    string InstallerPath,
    string Sha256,
    /// <summary>Kurulumdan ÖNCE alınan yedek; güncelleme geri dönmezse veri bu dosyadan toparlanır.</summary>
    string? BackupPath,
    DateTime StartedUtc,
    string Source)
{
    public static string PathIn(string dataDir) => Path.Combine(dataDir, "updates", "bekleyen-guncelleme.json");

    /// <summary>İşlenen güncelleme kurulum sonucunun dosyası.</summary>
    public static string ResultPathIn(string dataDir) => Path.Combine(dataDir, "updates", "son-guncelleme-sonucu.json");

    public void Save(string dataDir)
    {
        var p = PathIn(dataDir);
        // The updates subfolder may not exist yet, and WriteAllText throws without it. The
        // combined path always has a parent folder.
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        // This overwrites any earlier record, so only one pending update is kept.
        File.WriteAllText(p, JsonSerializer.Serialize(this));
    }

    /// <summary>Geçersiz dosya "bekleyen kayıt yok" sayılır; uygulama açılışı doğrulama yüzünden düşürülemez.</summary>
    public static PendingUpdate? Load(string dataDir)
    {
        try
        {
            var p = PathIn(dataDir);
            // A missing file means no pending update. Only malformed JSON is swallowed; I/O errors
            // such as a locked file still propagate.
            return File.Exists(p) ? JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(p)) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Çalışan sürümü hedefle karşılaştırır; kullanıcıya söylenecek sonuç metnini
    /// ve güncellemenin tamamlanıp tamamlanmadığını döner.</summary>
    public (bool Completed, string Message) Verify(string runningVersion)
    {
        // Any mismatch fails, including a newer running version. Only an exact match with
        // ToVersion counts as completed.
        if (SemVer.Compare(runningVersion, ToVersion) != 0)
        {
            return (false,
                $"Güncelleme tamamlanmadı: program {runningVersion} sürümüyle açıldı (hedef {ToVersion}). " +
                $"Verileriniz değişmedi" +
                (BackupPath is null ? "." : $"; güncelleme öncesi yedek: {BackupPath}.") +
                " Kurulum günlüğünü Sorun bildir ile gönderebilirsiniz.");
        }
        return (true, $"Güncelleme tamamlandı: CalleLix {ToVersion}.");
    }
}
