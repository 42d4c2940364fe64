/*
 * Runs one license or update scenario chosen by command-line arguments and writes a plain "key:
 * value" report to a result file. The --lisans-qa value selects the mode. Each mode calls
 * LicenseService, SettingsService or SupportClient and appends lines, with Describe formatting
 * license details. Any exception is recorded as a HATA line, and the report is still written with
 * the lines gathered before the failure. The return value, usable as an exit code, is 0 on success
 * or 1 on error.
 */
using System.IO;
using CalleLix.Application;
using CalleLix.Infrastructure.Licensing;
using CalleLix.Infrastructure.Services;
using Serilog;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Lisans ve güncelleme akışını komut satırından uçtan uca doğrulamak için.
/// Kullanım:
///   --lisans-qa istek                          : aktivasyon isteği metnini yazar.
///   --lisans-qa yukle   &lt;dosya.lisans&gt;       : dosyayla içeri alır.
///   --lisans-qa durum                          : lisans durumunu yeniler ve yazar.
///   --lisans-qa cevrimici &lt;kod&gt;              : aktivasyon kodunu sunucuyla çevrimiçi doğrular.
///   --lisans-qa guncelle                       : lisans durumu + güncelleme kontrolü.
///   --indir &lt;hedef&gt;                         : guncelle + paketi indirip SHA-256'sını yazar.
///   --sunucu &lt;url&gt;                          : lisans sunucusu adresini ayarlara kaydeder.
///   --surum &lt;sürüm&gt;                         : kontrol edilen sürüm.
///   --sonuc &lt;dosya&gt;                         : sonucu bu dosyaya yaz.
/// </summary>
public static class LicenseQaCli
{
    public static async Task<int> RunAsync(string[] args, LicenseService lic, SettingsService settings, string version, SupportClient? support = null)
    {
        // A missing --lisans-qa flag gives an empty mode, which falls to the default case, so the
        // run ends with an error line and code 1.
        string mode = Arg(args, "--lisans-qa") ?? "";
        // Without --sonuc, the report goes to lisans-qa.txt in the data folder.
        string outFile = Arg(args, "--sonuc") ?? Path.Combine(AppPaths.DataDir, "lisans-qa.txt");
        var lines = new List<string>();
        int code = 0;
        try
        {
            switch (mode)
            {
                case "istek":
                    lines.Add(lic.CreateActivationRequest(null, version));
                    break;
                case "yukle":
                {
                    // The path is the token after the first literal "yukle" anywhere in the
                    // arguments, not a named option. If "yukle" is the last token, the mode fails
                    // with this message.
                    string file = args.SkipWhile(a => a != "yukle").Skip(1).FirstOrDefault()
                        ?? throw new ArgumentException("Lisans dosyası verilmedi.");
                    Describe(await lic.ImportAsync(await File.ReadAllTextAsync(file)), lines);
                    break;
                }
                case "durum":
                    Describe(await lic.RefreshAsync(), lines);
                    break;
                case "cevrimici":
                {
                    string key = args.SkipWhile(a => a != "cevrimici").Skip(1).FirstOrDefault()
                        ?? throw new ArgumentException("Aktivasyon kodu verilmedi.");
                    string? url = Arg(args, "--sunucu");
                    // Sunucu adresi verildiyse aktivasyondan önce ayarlara kaydedilir.
                    if (url != null)
                    {
                        var s0 = await settings.GetAsync();
                        // The address is saved before ActivateOnlineAsync is called and remains
                        // saved even if activation then fails.
                        await settings.SaveAsync(s0 with { LicenseServerUrl = url }, null);
                    }
                    Describe(await lic.ActivateOnlineAsync(key, version), lines);
                    break;
                }
                case "guncelle":
                {
                    // This check runs before any setting is written, so a missing client leaves
                    // the settings untouched.
                    if (support == null) throw new InvalidOperationException("Destek istemcisi yok.");
                    string? url = Arg(args, "--sunucu");
                    if (url != null)
                    {
                        var s0 = await settings.GetAsync();
                        await settings.SaveAsync(s0 with { LicenseServerUrl = url }, null);
                    }
                    var status = await lic.RefreshAsync();
                    lines.Add($"LisansDurumu: {status.Status}");
                    lines.Add($"LisansNo: {status.LicenseNo}");
                    lines.Add($"TestKanaliIstendi: {SupportClient.TestChannelRequested}");
                    // --surum replaces the version only for this update check and its report line.
                    string cur = Arg(args, "--surum") ?? version;
                    lines.Add($"MevcutSurum: {cur}");
                    var offer = await support.CheckUpdateAsync(cur, SupportClient.TestChannelRequested);
                    // When there is no offer, the mode ends here and nothing is downloaded.
                    if (offer == null) { lines.Add("Sonuc: GUNCELLEME YOK"); break; }
                    lines.Add("Sonuc: YENI SURUM VAR");
                    lines.Add($"Surum: {offer.Version}");
                    lines.Add($"Kanal: {offer.Channel}");
                    lines.Add($"Build: {offer.Build}");
                    lines.Add($"Boyut: {offer.Size}");
                    lines.Add($"SHA256: {offer.Sha256}");
                    lines.Add($"Imzali: {offer.Signed} ({offer.Signature})");
                    lines.Add($"MinYukseltme: {offer.MinUpgradeFrom}");
                    lines.Add($"ElleAdimGerekli: {offer.RequiresManualSteps}");
                    // Newlines in the release notes become " | " so each note stays on one report
                    // line.
                    lines.Add("Yenilikler: " + (offer.Features ?? "").Replace("\n", " | "));
                    lines.Add("Duzeltmeler: " + (offer.Fixes ?? "").Replace("\n", " | "));
                    lines.Add("BilinenSorunlar: " + (offer.KnownIssues ?? "").Replace("\n", " | "));
                    string? downloadTo = Arg(args, "--indir");
                    if (downloadTo != null)
                    {
                        string p = await support.DownloadAsync(offer, downloadTo);
                        using var fs = File.OpenRead(p);
                        // The downloaded file is hashed again and compared with the offered
                        // SHA-256, ignoring case, because Convert.ToHexString produces uppercase
                        // hex.
                        string sha = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs));
                        lines.Add("Indirildi: " + p);
                        lines.Add("HesaplananSHA256: " + sha);
                        lines.Add($"SHA256Esles: {string.Equals(sha, offer.Sha256, StringComparison.OrdinalIgnoreCase)}");
                    }
                    break;
                }
                default:
                    throw new ArgumentException("Bilinmeyen kip: " + mode);
            }
        }
        catch (Exception ex)
        {
            // Every exception ends here, including the argument errors thrown above; only its
            // message is kept.
            lines.Add("HATA: " + ex.Message);
            code = 1;
        }
        // GetFullPath lets a relative --sonuc path resolve against the current directory before
        // its folder is created. Errors while writing the report itself are not caught.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outFile))!);
        await File.WriteAllLinesAsync(outFile, lines);
        return code;
    }

    /// <summary>
    /// Returns the token after the first occurrence of name, or null when the flag is absent or is
    /// the last argument. A value that is itself another flag is returned unchanged.
    /// </summary>
    private static string? Arg(string[] a, string name) => a.SkipWhile(x => x != name).Skip(1).FirstOrDefault();

    /// <summary>
    /// Appends one line per license field; the expiry date is written as year-month-day and modules
    /// are joined with commas.
    /// </summary>
    private static void Describe(LicenseInfo i, List<string> l)
    {
        l.Add($"Durum: {i.Status}");
        l.Add($"Mesaj: {i.Message}");
        l.Add($"LisansNo: {i.LicenseNo}");
        l.Add($"Musteri: {i.CustomerName}");
        l.Add($"Tur: {i.TypeName}");
        l.Add($"Bitis: {i.ExpiresAt:yyyy-MM-dd}");
        l.Add($"KasaHakki: {i.MaxDevices}");
        l.Add($"SubeHakki: {i.MaxBranches}");
        l.Add("Moduller: " + string.Join(",", i.Modules));
        l.Add($"TestLisansi: {i.IsTestLicense}");
        l.Add("Cihaz: " + i.DeviceId);
    }
}
