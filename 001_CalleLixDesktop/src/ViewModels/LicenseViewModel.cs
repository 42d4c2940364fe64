/*
 * Drives the license and activation window: it loads the current license from the license service
 * and turns it into status text, detail rows and module rows for binding. The commands cover
 * several flows: building or saving an offline activation request, importing a license from a file
 * or pasted text, online activation, a hashed USB backup, update checking and download, and
 * problem reports. Whenever `Info` is replaced, the derived display properties are re-announced.
 * Long-running commands set `IsBusy` and clear it in `finally`, and they report `PosException`
 * failures through `Message` or `SupportMessage` instead of throwing.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalleLix.Application;
using CalleLix.Desktop.Services;
using CalleLix.Infrastructure.Licensing;
using CalleLix.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace CalleLix.Desktop.ViewModels;

/// <summary>Lisans / Aktivasyon penceresi: durumu gösterir, aktivasyon isteği üretir, yenileme lisansını içeri alır.</summary>
public sealed partial class LicenseViewModel(ILicenseService lic, IDialogs dialogs, SupportClient support) : ObservableObject
{
    private readonly ILicenseService _lic = lic;
    private readonly IDialogs _dialogs = dialogs;
    private readonly SupportClient _support = support;

    /// <summary>
    /// Every computed display property reads `Info`, so replacing it (in `Load`, `ImportAsync` or
    /// `ActivateOnlineAsync`) has to raise change notifications for all of them, or the bound view
    /// keeps showing the old license.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusKind), nameof(StatusTitle), nameof(StatusText), nameof(Rows), nameof(ModuleRows), nameof(CanContinue))]
    private LicenseInfo _info = new();

    /// <summary>
    /// `CanContinue` combines this flag with `Info`, so it is notified from both fields.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanContinue))]
    private bool _showContinue;

    [ObservableProperty] private string _licenseCode = "";
    [ObservableProperty] private string _requestText = "";
    [ObservableProperty] private string _pasteText = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private string _supportMessage = "";

    [ObservableProperty]
    private bool _supportIsError;

    /// <summary>Uygulama sürümü; lisans isteği de aynı sürümü gönderir.</summary>
    public static string AppVersion => CalleLix.Application.AppVersion.Of(typeof(LicenseViewModel).Assembly, "0.1.0");

    /// <summary>
    /// Holds the result of the last successful `CheckUpdateAsync` call and is read by
    /// `DownloadUpdateAsync`. It is not observable itself; the view follows `HasUpdate` and
    /// `UpdateText` instead.
    /// </summary>
    private UpdateOffer? _offer;

    [ObservableProperty]
    private bool _hasUpdate;

    [ObservableProperty] private string _updateText = "";

    /// <summary>Pencere açılırken çağrılır.</summary>
    public void Load(bool showContinue)
    {
        // Only the license, the continue flag and the two message lines are reset here. A request
        // text or pasted text from an earlier opening stays in place.
        Info = _lic.Current;
        ShowContinue = showContinue;
        Message = "";
        SupportMessage = "";
    }

    public event Action? Continued;

    public string DeviceId => _lic.DeviceId;

    /// <summary>Üst şeridin rengi/simgesi: ok | warn | err.</summary>
    public string StatusKind => Info.Status switch
    {
        LicenseStatus.Valid => Info.DaysLeft is <= 15 ? "warn" : "ok",
        LicenseStatus.Expired => "warn",
        _ => "err",
    };

    public string StatusTitle => Info.Status switch
    {
        LicenseStatus.Valid => Info.IsTestLicense ? "Lisans etkin (TEST LİSANSI)" : "Lisans etkin",
        LicenseStatus.Expired => "Lisans süresi doldu",
        LicenseStatus.Missing => "CalleLix etkinleştirilmemiş",
        LicenseStatus.DeviceMismatch => "Lisans bu bilgisayara ait değil",
        LicenseStatus.NotYetValid => "Lisans henüz başlamadı",
        _ => "Lisans doğrulanamadı",
    };

    public string StatusText => Info.Status switch
    {
        LicenseStatus.Valid => Info.ReactivationRequired
            ? Info.Message
            : (Info.DaysLeft is { } d ? $"Bitişe {d} gün kaldı. " : "Süresiz lisans. ") +
              (Info.ClockRollbackSuspected
                  ? "Bilgisayar saati geri alınmış görünüyor; süre son bilinen tarihe göre hesaplanıyor."
                  : "İnternet bağlantısı gerekmez."),
        LicenseStatus.Expired =>
            "Yeni satış yapılamaz. Ürünleriniz, stoklarınız ve satış geçmişiniz korunur; geçmiş, ayarlar ve yedekleme açıktır. Yenileme lisansını aşağıdan yükleyin.",
        LicenseStatus.Missing =>
            "Satışa başlamak için lisansı etkinleştirin. İnternet yoksa çevrimdışı aktivasyonu kullanın.",
        _ => Info.Message + " Verileriniz etkilenmez.",
    };

    /// <summary>
    /// Both conditions are required. `Continue` itself checks only `HasUsableLicense`.
    /// </summary>
    public bool CanContinue => ShowContinue && Info.HasUsableLicense;

    public IReadOnlyList<InfoRow> Rows
    {
        get
        {
            // With no license number there is nothing to describe, so only the device ID row is
            // shown, which is what the user needs for activation.
            if (Info.LicenseNo is null)
                return [new("Cihaz kimliği", DeviceId)];
            return
            [
                new("Lisans sahibi", Info.CustomerName ?? ""),
                new("Lisans no", Info.LicenseNo),
                new("Lisans türü", Info.TypeName + (Info.IsTrial ? " (deneme)" : "")),
                new("Başlangıç", Info.ValidFrom?.ToLocalTime().ToString("dd.MM.yyyy") ?? ""),
                new("Bitiş", Info.ExpiresAt?.AddDays(-1).ToLocalTime().ToString("dd.MM.yyyy") ?? "Süresiz"),
                new("Kalan süre", Info.Status == LicenseStatus.Expired ? "Doldu" : (Info.DaysLeft is { } n ? $"{n} gün" : "—")),
                new("Kasa (cihaz) hakkı", Info.MaxDevices.ToString()),
                new("Şube hakkı", Info.MaxBranches.ToString()),
                new("Cihaz kimliği", DeviceId),
                new("Cihaz eşleştirme", Info.DeviceSecurity + (Info.ReactivationRequired && Info.ReactivationDeadline is { } rd ? $" · yeniden etkinleştirme son gün {rd.ToLocalTime():dd.MM.yyyy}" : "")),
            ];
        }
    }

    public IReadOnlyList<ModuleRow> ModuleRows
    {
        get
        {
            return
            [
                .. LicenseModules.Names.Select(m => new ModuleRow(m.Value, Info.Modules.Contains(m.Key)))
            ];
        }
    }

    private void Say(string s, bool err = false) { Message = s; MessageIsError = err; }
    private void SaySupport(string s, bool err = false) { SupportMessage = s; SupportIsError = err; }

    /// <summary>Pano işlemi bazen başarısız olabiliyor (başka uygulama clipboard'u tutuyor, RDP vb.) — bu durumda metnin ekranda seçilebilir olmasını zaten güvenlik ağı olarak kullanıyoruz; dönüş değeri de bu yüzden pratikte önemli.</summary>
    private static bool TryCopy(string s)
    {
        try { System.Windows.Clipboard.SetText(s); return true; }
        catch { return false; }
    }

    [RelayCommand]
    private void CopyDeviceId()
        => Say(TryCopy(DeviceId) ? "Cihaz kimliği kopyalandı." : "Panoya kopyalanamadı; elle seçip kopyalayın.");

    /// <summary>Verilerin elle seçilen klasöre (ör. USB bellek) yedeklenmesi; kopya SHA-256 özetiyle doğrulanır.</summary>
    [RelayCommand]
    private async Task BackupDataAsync()
    {
        // A cancelled folder picker (null) ends the command before any backup is created.
        var folder = _dialogs.PickFolder("Yedeğin kaydedileceği klasör (ör. USB bellek)");
        if (folder is null) return;
        try
        {
            var backup = await App.Services.GetRequiredService<IBackupService>().CreateAsync("Lisans ekranından elle yedek (USB)");
            // Nothing is copied unless the backup service reports a verified backup with no error.
            if (!backup.Verified || backup.Error is not null)
            {
                Say("Yedek doğrulanamadı: " + (backup.Error ?? "bilinmeyen hata"), true);
                return;
            }
            var target = Path.Combine(folder, Path.GetFileName(backup.Path));
            // `File.Copy` is called without overwrite, so an existing file with the same name in
            // the target folder throws `IOException`, which the filtered catch below reports.
            File.Copy(backup.Path, target);

            await using var fs = File.OpenRead(target);
            // Re-hashes the copied file rather than the source, so a bad write to the removable
            // drive is caught. The hex string is compared case-insensitively. If the backup has no
            // `Sha256`, the comparison is skipped and the copy counts as verified.
            var sha = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs));
            if (backup.Sha256 is not null && !string.Equals(sha, backup.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Say("Yedek kopyalandı ancak özet uyuşmadı; USB belleği değiştirip yeniden deneyin.", true);
                return;
            }
            Say($"Yedek alındı ve doğrulandı: {target} ({backup.Products} ürün, {backup.Sales} satış). Lisans sorunu verilerinizi etkilemez.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PosException)
        {
            Say("Yedek alınamadı: " + ex.Message, true);
        }
    }

    [RelayCommand]
    private void CreateRequest()
    {
        // A fresh request is generated on every call, from the current `LicenseCode` and
        // `AppVersion`.
        RequestText = _lic.CreateActivationRequest(LicenseCode, AppVersion);
        Say(TryCopy(RequestText) ? "Aktivasyon isteği panoya kopyalandı. E-postayla (destek@pos-satis.example) gönderebilir veya 0500 000 00 00 numarasını arayabilirsiniz." : "Aktivasyon isteği oluşturuldu; metni seçip kopyalayın.");
    }

    [RelayCommand]
    private void SaveRequest()
    {
        // An existing request is reused so the saved file matches what the user already saw. A new
        // one is generated only when none exists yet.
        if (string.IsNullOrEmpty(RequestText)) RequestText = _lic.CreateActivationRequest(LicenseCode, AppVersion);
        // The device ID is part of the suggested file name, so requests from different machines
        // stay apart.
        var path = _dialogs.SaveFile("CalleLix-aktivasyon-" + DeviceId + ".kposreq", "Aktivasyon isteği|*.kposreq|Metin|*.txt");
        if (path is null) return;
        try { File.WriteAllText(path, RequestText + Environment.NewLine); Say("Aktivasyon isteği kaydedildi: " + path); }
        catch (Exception ex) { Say("Kaydedilemedi: " + ex.Message, true); }
    }

    [RelayCommand]
    private async Task ImportFileAsync()
    {
        var path = _dialogs.PickFile("Lisans dosyası|*.kposlic;*.txt|Tümü|*.*");
        if (path is null) return;
        string text;
        // Read errors of any kind are reported here and stop the import before the license service
        // is called.
        try { text = await File.ReadAllTextAsync(path); }
        catch (Exception ex) { Say("Dosya okunamadı: " + ex.Message, true); return; }
        await ImportAsync(text);
    }

    [RelayCommand]
    private Task ImportPastedAsync() => ImportAsync(PasteText);

    private async Task ImportAsync(string text)
    {
        IsBusy = true;
        try
        {
            // Assigning `Info` refreshes every status binding. `PasteText` is cleared only after a
            // successful import, so a rejected paste stays in the box and can be corrected.
            Info = await _lic.ImportAsync(text);
            PasteText = "";
            Say("Lisans etkinleştirildi: " + Info.LicenseNo + ". Verileriniz korunur.");
        }
        catch (PosException ex) { Say(ex.Message, true); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ActivateOnlineAsync()
    {
        IsBusy = true;
        try
        {
            // On failure `Info` keeps its previous value and only the error message changes.
            Info = await _lic.ActivateOnlineAsync(LicenseCode, AppVersion);
            Say("Lisans çevrimiçi etkinleştirildi: " + Info.LicenseNo + ".");
        }
        catch (PosException ex) { Say(ex.Message, true); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void Continue()
    {
        // Raises `Continued` only when the license is usable, so the command does nothing on an
        // expired or missing license, even if it is invoked from outside the bound button.
        if (Info.HasUsableLicense) Continued?.Invoke();
    }

    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        IsBusy = true;
        try
        {
            // A null result means no newer version is offered. The result is kept in `_offer` for
            // a later download.
            _offer = await _support.CheckUpdateAsync(AppVersion, SupportClient.TestChannelRequested);
            HasUpdate = _offer is not null;
            if (_offer is null)
            {
                UpdateText = "";
                SaySupport("CalleLix güncel (sürüm " + AppVersion + ").");
            }
            else
            {
                UpdateText =
                    $"Yeni sürüm: {_offer.Version} ({_offer.Size / 1048576.0:0.0} MB){(_offer.Signed ? "" : " · paket dijital olarak imzasız")}\n" +
                    (string.IsNullOrWhiteSpace(_offer.Features) ? "" : "Yenilikler:\n" + _offer.Features + "\n") +
                    (string.IsNullOrWhiteSpace(_offer.Fixes) ? "" : "Düzeltmeler:\n" + _offer.Fixes + "\n") +
                    (string.IsNullOrWhiteSpace(_offer.KnownIssues) ? "" : "Bilinen sorunlar:\n" + _offer.KnownIssues + "\n") +
                    (_offer.RequiresManualSteps ? $"Bu sürüme doğrudan yükseltilemez (en eski desteklenen: {_offer.MinUpgradeFrom}). Quadano'e danışın: 0500 000 00 00.\n" : "") +
                    "Kurulum için önce yedek alın; satış yokken ve (çok kasada) önce merkez bilgisayardan başlayarak kurun.";
                SaySupport("Yeni sürüm var: " + _offer.Version + ".");
            }
        }
        catch (PosException ex) { SaySupport(ex.Message, true); HasUpdate = false; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DownloadUpdateAsync()
    {
        // Offers that need manual steps are never downloaded from here; the user is pointed to the
        // text shown by `CheckUpdateAsync` instead.
        if (_offer is null || _offer.RequiresManualSteps) return;
        var folder = _dialogs.PickFolder("Güncelleme paketi nereye indirilsin?", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        if (folder is null) return;

        IsBusy = true;
        try
        {
            var path = await _support.DownloadAsync(_offer, folder);
            SaySupport("İndirildi ve doğrulandı (SHA-256 eşleşti): " + path + ". Satış yokken, yedek aldıktan sonra bu dosyayı çalıştırarak kurun.");
            // Opening Explorer with the file selected is only a convenience. Any failure is
            // swallowed because the download and its message have already succeeded.
            try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\""); } catch { /* önemli değil */ }
        }
        catch (PosException ex) { SaySupport(ex.Message, true); }
        finally { IsBusy = false; }
    }

    /// <summary>Sorun bildirimi: kullanıcı isterse tanılama bilgisiyle birlikte desteğe gönderilir.</summary>
    [RelayCommand]
    private async Task ReportProblemAsync()
    {
        var subject = _dialogs.Prompt("Sorun bildir", "Sorunu kısaca yazın (ör. Fiş yazıcısı basmıyor)");
        // A blank or cancelled subject aborts the report. The optional detail prompt falls back to
        // an empty string.
        if (string.IsNullOrWhiteSpace(subject)) return;
        var contact = _dialogs.Prompt("Sorun bildir", "Ayrıntı (isteğe bağlı): ne yaparken oldu?") ?? "";
        // The diagnostics are built before the confirmation dialog so their size can be shown in
        // it: a length of 1536 divided by 1024 prints as "1.5 KB". They are sent only if the user
        // answers yes.
        var diag = _support.BuildDiagnostics(AppVersion, 200) ;
        var includeDiag = _dialogs.Confirm("Tanılama bilgisi gönderilsin mi?",
            "Quadano'in sorunu çözebilmesi için CalleLix sürümü, Windows sürümü ve son günlük satırları gönderilir. E-posta, telefon, kart/IBAN benzeri numaralar, şifre içeren satırlar ve lisans verileri gönderilmeden önce temizlenir. Satış bilgileri gönderilmez.\n\n" +
            $"Gönderilecek tanılama {diag.Length / 1024.0:0.#} KB. \"Evet\": tanılamayla birlikte gönder, \"Hayır\": yalnızca yazdıklarınızı gönder.");

        IsBusy = true;
        try
        {
            // The error code, contact name and phone are always sent as null from this screen.
            var result = await _support.SendProblemAsync(subject, contact, AppVersion,
                errorCode: null, contactName: null, contactPhone: null,
                includeDiagnostics: includeDiag);
            // The message from the support service's result is shown unchanged as the non-error
            // support line.
            SaySupport(result.Message);
        }
        catch (PosException ex) { SaySupport(ex.Message, true); }
        finally { IsBusy = false; }
    }
}
