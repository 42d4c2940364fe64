namespace CalleLix.Application;

/// <summary>Yedek merkezinin ayarları; yedek merkezinin JSON durum dosyasında saklanır.</summary>
public sealed record BackupSettings
{
    public bool LocalAuto { get; init; } = true;
    /// <summary>Boşsa varsayılan yerel klasör kullanılır.</summary>
    public string? LocalDir { get; init; }
    public bool ExternalAuto { get; init; }
    public string? ExternalVolumeId { get; init; }
    public string ExternalSubDir { get; init; } = "CalleLix Yedek";
    /// <summary>Harici yedeğin vakti geldiğinde aygıt takılı değildi; takılınca alınır.</summary>
    public bool ExternalPending { get; init; }
    public bool RecoveryKeyConfirmed { get; init; }
    public bool OnExit { get; init; }
    public bool OnDayEnd { get; init; } = true;
    /// <summary>0 ise saat aralıklı yedek yok.</summary>
    public int IntervalHours { get; init; }
    public bool AutoDaily { get; init; } = true;
    /// <summary>Günlük yedek saati ("HH:mm").</summary>
    public string DailyTime { get; init; } = "20:00";
    public int KeepDaily { get; init; } = 14;
    public int KeepWeekly { get; init; } = 8;
    public int KeepMonthly { get; init; } = 12;
    public int ReminderDays { get; init; } = 7;
}

/// <summary>Yedek alınabilecek bir sürücü; <see cref="Id"/> birim kimliğidir (sürücü harfi değişse de aynı kalır).</summary>
public sealed record BackupTarget(string Id, string Root, string Label, string Kind, bool Removable, long FreeBytes, long TotalBytes);
