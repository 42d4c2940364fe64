namespace CalleLix.Application;

/// <summary>Şifreli, kurtarma anahtarlı, doğrulamalı ve geri yüklemeli yedek merkezi.</summary>
public interface IBackupCenter
{
    /// <summary>
    /// Settings has no setter; changes go only through SaveSettingsAsync, which takes the acting
    /// user.
    /// </summary>
    BackupSettings Settings { get; }
    Task SaveSettingsAsync(BackupSettings s, SessionUser by);

    /// <summary>
    /// DefaultLocalDir is a single path and Targets lists known targets, yet CreateAsync still
    /// accepts any targetDir.
    /// </summary>
    string DefaultLocalDir { get; }
    IReadOnlyList<BackupTarget> Targets();

    /// <summary>Kurtarma anahtarını döner; yoksa oluşturur.</summary>
    string GetOrCreateRecoveryKeyText();
    /// <summary>Kurtarma anahtarını yenisiyle değiştirir ve yeni anahtarı döner.</summary>
    Task<string> RotateRecoveryKeyAsync(SessionUser by);
    /// <summary>Operatörün kurtarma anahtarını sakladığını işaretler.</summary>
    Task ConfirmRecoveryKeySavedAsync();

    /// <summary>Hedef klasöre şifreli yedek oluşturur. <paramref name="kind"/> yedeğin türünü belirtir.</summary>
    Task<BackupEntry> CreateAsync(string targetDir, string kind, string? passphrase,
        IProgress<BackupProgress>? progress, CancellationToken ct, SessionUser? by = null);

    /// <summary>Bilinen yedeklerin geçmişi.</summary>
    IReadOnlyList<BackupEntry> History();
    /// <summary>Bir klasördeki yedek dosyalarını listeler.</summary>
    IReadOnlyList<BackupEntry> ScanFolder(string dir);

    /// <summary>Yedek dosyasını doğrular.</summary>
    Task<BackupEntry> VerifyAsync(string file, string? recoveryKey, string? passphrase,
        IProgress<BackupProgress>? progress, CancellationToken ct);

    /// <summary>Yedek dosyasının içeriğini geri yüklemeden önce inceler.</summary>
    Task<BackupPreview> InspectAsync(string file, string? recoveryKey, string? passphrase,
        IProgress<BackupProgress>? progress, CancellationToken ct);

    /// <summary>Yedek dosyasını geri yükler.</summary>
    Task<RestoreResult> RestoreAsync(string file, string? recoveryKey, string? passphrase, SessionUser by,
        bool allowOtherBusiness, IProgress<BackupProgress>? progress, CancellationToken ct);

    /// <summary>Zamanı gelmişse otomatik yedek alır.</summary>
    Task<IReadOnlyList<BackupEntry>> RunAutoIfDueAsync(string? trigger, CancellationToken ct);

    /// <summary>
    /// Synchronous, unlike the other calls; nowUtc is optional so a caller can supply the time
    /// checked against.
    /// </summary>
    ReminderStatus Reminder(DateTime? nowUtc = null);
}
