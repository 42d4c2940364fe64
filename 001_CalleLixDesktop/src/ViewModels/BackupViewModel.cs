/*
 * View model for a backup screen that loads the automatic-backup interval and retention from
 * settings, lists backups from IBackupService, and exposes commands to back up now, verify, choose
 * or reset the folder, open it and restore. LoadAsync must run first. It sets the two options
 * under the _loading guard so the generated change handlers do not write them straight back, then
 * fills Items through ReloadAsync. Settings writes and backup actions need a Session. Long-running
 * commands are gated by IsBusy. Results are reported through Say, with StatusError marking
 * failures, and a finished restore is handed to the host through Restored.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Domain;

namespace CalleLix.Desktop.ViewModels;

/// <summary>
/// Yedekleme ekranı. Geri yükleme yalnız Yönetici'ye açıktır ve mevcut veri önce
/// güvenlik yedeğine alınır.
/// </summary>
public sealed partial class BackupViewModel : ObservableObject
{
    private readonly IBackupService service;
    private readonly ISettingsService settings;
    private readonly IDialogs dialogs;
    /// <summary>
    /// True only while LoadAsync assigns AutoHours and Keep; the partial change handlers check it
    /// to skip saving.
    /// </summary>
    private bool _loading;

    public BackupViewModel(IBackupService service, ISettingsService settings, IDialogs dialogs)
    {
        this.service = service;
        this.settings = settings;
        this.dialogs = dialogs;
    }

    /// <summary>
    /// Assigned from outside. While null, every command except VerifyAsync and OpenFolder returns
    /// early, and CanRestore stays false.
    /// </summary>
    public SessionUser? Session { get; set; }

    /// <summary>Geri yükleme tamamlandığında sonuç mesajıyla bildirilir.</summary>
    public event Func<string, Task>? Restored;

    /// <summary>
    /// Only RestoreAsync consults this. The default reports no open cart, so restore is not blocked
    /// unless the host supplies a delegate.
    /// </summary>
    public Func<bool> HasOpenCart { get; set; } = () => false;

    public ObservableCollection<BackupLine> Items { get; } = new();

    /// <summary>
    /// Each Value is the number of hours between automatic backups. 0 means off, which
    /// SaveSettingsAsync reports with the error flag as a warning.
    /// </summary>
    public IReadOnlyList<ChoiceOption> HourOptions { get; } =
    [
        new ChoiceOption(0, "Kapalı"),
        new ChoiceOption(6, "6 saatte bir"),
        new ChoiceOption(12, "12 saatte bir"),
        new ChoiceOption(24, "Günde bir"),
        new ChoiceOption(72, "3 günde bir"),
        new ChoiceOption(168, "Haftada bir"),
    ];

    /// <summary>
    /// Each Value is a count of backups to keep.
    /// </summary>
    public IReadOnlyList<ChoiceOption> KeepOptions { get; } =
    [
        new ChoiceOption(10, "Son 10 yedek"),
        new ChoiceOption(30, "Son 30 yedek"),
        new ChoiceOption(60, "Son 60 yedek"),
        new ChoiceOption(120, "Son 120 yedek"),
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyPropertyChangedFor(nameof(CanRestore))]
    private BackupLine? selected;

    [ObservableProperty] private int autoHours;
    [ObservableProperty] private int keep;
    [ObservableProperty] private string folder = "";
    [ObservableProperty] private string lastText = "";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private bool statusError;
    [ObservableProperty] private bool isBusy;

    public bool HasSelection => Selected is not null;
    /// <summary>
    /// Because Session is a plain property, CanRestore is only re-notified when Selected changes or
    /// ReloadAsync runs.
    /// </summary>
    public bool CanRestore => Selected is not null && Session?.Role == Role.Owner;

    private void Say(string s, bool err = false) { Status = s; StatusError = err; }

    public async Task LoadAsync()
    {
        _loading = true;       // Ayarı yüklerken geri kaydetme zinciri başlamasın

        var cfg = await settings.GetAsync();
        // A stored value that matches no option falls back, for example a stored 48 becomes 24
        // (and an unknown Keep becomes 30). The fallback is not saved, because _loading is still
        // true.
        AutoHours = HourOptions.Any(o => o.Value == cfg.AutoBackupHours) ? cfg.AutoBackupHours : 24;
        Keep = KeepOptions.Any(o => o.Value == cfg.BackupKeep) ? cfg.BackupKeep : 30;
        _loading = false;

        await ReloadAsync();
    }

    /// <summary>
    /// keepPath re-selects the line with that path after the list is rebuilt. When no line matches,
    /// Selected becomes null.
    /// </summary>
    private async Task ReloadAsync(string? keepPath = null)
    {
        Folder = service.BackupDir;
        var list = await service.ListAsync();
        Items.Clear();
        foreach (var info in list) Items.Add(new BackupLine(info));
        Selected = Items.FirstOrDefault(b => b.Info.Path == keepPath);

        // The summary describes the first listed backup without an Error. Entries with errors are
        // skipped here but still counted in the total.
        var last = list.FirstOrDefault(b => b.Error is null);
        LastText = last is null ? "Henüz yedek alınmadı."
                                : $"Son yedek: {new BackupLine(last).Date} ({last.Reason}) · toplam {list.Count} yedek";
        // Raised explicitly because Session may have changed, and assigning an unchanged Selected
        // raises no notification.
        OnPropertyChanged(nameof(CanRestore));
    }

    /// <summary>
    /// The returned task is discarded, so SaveSettingsAsync must report its own failures; it
    /// catches only PosException.
    /// </summary>
    partial void OnAutoHoursChanged(int value) { if (!_loading) _ = SaveSettingsAsync(); }
    partial void OnKeepChanged(int value) { if (!_loading) _ = SaveSettingsAsync(); }

    private async Task SaveSettingsAsync()
    {
        var user = Session;
        if (user is null) return;
        try
        {
            var current = await settings.GetAsync();
            // Reads the current settings and replaces just the two backup fields, so every other
            // setting is written back as read.
            await settings.SaveAsync(current with { AutoBackupHours = AutoHours, BackupKeep = Keep }, user.Id);
            Say(AutoHours == 0
                    ? "Otomatik yedekleme kapatıldı. Yedekleri elle almayı unutmayın."
                    : "Yedekleme ayarı kaydedildi.",
                AutoHours == 0);
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private async Task BackupNowAsync()
    {
        var user = Session;
        if (user is null || IsBusy) return;

        IsBusy = true;
        try
        {
            var info = await service.CreateAsync("Elle", user);
            // Reloading with the new path leaves the freshly created backup selected.
            await ReloadAsync(info.Path);
            Say($"Yedek alındı ve doğrulandı: {info.FileName} ({info.Sales} satış, {info.Products} ürün).");
        }
        catch (Exception ex) when (ex is PosException or IOException or UnauthorizedAccessException)
        {
            Say("Yedek alınamadı: " + ex.Message, true);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        // Captured before any await, so a selection change during verification does not switch the
        // file being checked. Failure arrives as Verified and Error; nothing is caught here.
        var bk = Selected;
        if (bk is null || IsBusy) return;

        IsBusy = true;
        try
        {
            var info = await service.VerifyAsync(bk.Info.Path);
            Say(info.Verified
                    ? $"Yedek sağlam: {bk.File} · bütünlük ve SHA-256 doğrulandı ({info.Sales} satış, {info.Products} ürün)."
                    : "YEDEK KULLANILAMAZ: " + info.Error, !info.Verified);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ChooseFolderAsync()
    {
        var user = Session;
        if (user is null) return;

        var picked = dialogs.PickFolder("Yedeklerin kaydedileceği klasör", Folder);
        if (picked is null) return;

        try
        {
            Directory.CreateDirectory(picked);
            // Writing and deleting a probe file proves the folder is writable before it is saved.
            // If this fails, control goes to the catch and the stored folder stays unchanged.
            var probe = Path.Combine(picked, ".callelix-yazma-denemesi");
            await File.WriteAllTextAsync(probe, "ok");
            File.Delete(probe);

            var s = await settings.GetAsync();
            await settings.SaveAsync(s with { BackupDir = picked }, user.Id);
            // ReloadAsync reads service.BackupDir again, so the list shows the new folder's
            // backups; files in the old folder are not moved.
            await ReloadAsync();
            Say("Yedek klasörü değiştirildi. Eski klasördeki yedekler yerinde duruyor.");
        }
        catch (Exception ex) when (ex is PosException or IOException or UnauthorizedAccessException)
        {
            Say($"Bu klasör kullanılamıyor: {ex.Message}", true);
        }
    }

    [RelayCommand]
    private async Task DefaultFolderAsync()
    {
        var user = Session;
        if (user is null) return;
        try
        {
            var s = await settings.GetAsync();
            // Clears the stored folder, then reloads so Folder shows whatever service.BackupDir
            // now reports.
            await settings.SaveAsync(s with { BackupDir = "" }, user.Id);
            await ReloadAsync();
            Say("Yedekler varsayılan klasöre alınacak.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        try
        {
            // The folder is created first so Explorer has a path to open. It is quoted so spaces
            // survive, and any exception is shown as status.
            Directory.CreateDirectory(Folder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Folder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Say("Klasör açılamadı: " + ex.Message, true); }
    }

    [RelayCommand]
    private async Task RestoreAsync()
    {
        var user = Session;
        var bk = Selected;
        if (user is null || bk is null || IsBusy) return;
        // Restore is refused while the host reports an open cart, before the confirmation dialog
        // is shown.
        if (HasOpenCart?.Invoke() ?? false)
        {
            Say("Açık sepet var. Önce satışı tamamlayın veya sepeti bekletin; sonra geri yükleyin.", true);
            return;
        }

        if (!dialogs.Confirm("Yedekten geri yüklensin mi?",
            $"{bk.Date} tarihli yedek geri yüklenecek ({bk.Content}).\n\n" +
            "Bu yedekten SONRA yapılan satışlar, stok hareketleri ve diğer kayıtlar geri yüklenen veride olmayacak.\n\n" +
            "Şu anki verinin tamamı önce otomatik bir güvenlik yedeğine alınır; gerekirse o yedekten geri dönebilirsiniz. " +
            "Geri yüklemeden sonra yeniden giriş yapılır."))
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The returned info describes the safety backup whose file name goes into the message.
            var safety = await service.RestoreAsync(bk.Info.Path, user);
            var msg = $"Yedekten geri yükleme tamamlandı ({bk.Date}). Önceki veri güvenlik yedeğinde: {safety.FileName}. " +
                      "Yeniden giriş yapın.";

            // On success this view model neither reloads nor sets status; that is left to the
            // awaited Restored subscribers.
            if (Restored is not null)
                await Restored(msg);
        }
        catch (Exception ex) when (ex is PosException or IOException)
        {
            Say("Geri yüklenemedi: " + ex.Message, true);
            // After a failure the list is rebuilt with the attempted backup still selected, so the
            // screen matches the current files.
            await ReloadAsync(bk.Info.Path);
        }
        finally { IsBusy = false; }
    }
}
