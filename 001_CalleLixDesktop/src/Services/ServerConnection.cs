/*
 * Handles the terminal side of the server link. The terminal key is protected with DPAPI for the
 * current user, the entered address is normalized, and pairing pings the server, pairs and writes
 * the URL, seen thumbprint, protected key and device id into the local config. Disconnect clears
 * those same four fields. CreateClient rebuilds a client from the saved config, decrypting the
 * key.
 */
using System.Security.Cryptography;
using System.Text;
using CalleLix.Application;
using CalleLix.Infrastructure.Licensing;
using CalleLix.Remote;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Terminal bilgisayarda merkez bağlantısı: terminal anahtarını Windows DPAPI ile
/// (kullanıcı kapsamında) korumak, adresi düzeltmek, eşleştirmek ve istemci oluşturmak.
/// </summary>
public static class ServerConnection
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy; with a different value, stored keys no
    /// longer decrypt and Unprotect returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CalleLix.Kasa");

    public static string Protect(string key)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.CurrentUser));

    public static string? Unprotect(string protectedKey)
    {
        // Returns null for text that is not Base64 or that fails to decrypt, for example data
        // protected under another Windows user.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedKey), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }

    /// <summary>Girilen adresi şema://ana-bilgisayar:bağlantı-noktası biçimine çevirir;
    /// şema yoksa https, bağlantı noktası yoksa 7461 kullanılır.</summary>
    public static string Normalize(string address)
    {
        var a = address.Trim().TrimEnd('/');
        // Blank input stays empty, and PairAsync rejects it.
        if (a.Length == 0) return a;
        if (!a.Contains("://")) a = "https://" + a;
        var uri = new Uri(a);
        return uri.IsDefaultPort ? $"{uri.Scheme}://{uri.Host}:7461" : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    }

    /// <summary>
    /// Merkeze bağlanır: adres ve merkezdeki kodla eşleştirir. Başarıda yerel
    /// yapılandırmaya URL, sunucu parmak izi, şifreli terminal anahtarı ve cihaz
    /// kimliği yazılır.
    /// </summary>
    public static async Task<string> PairAsync(string address, string code, string configPath, string? deviceId = null)
    {
        var url = Normalize(address);
        if (url.Length == 0) throw new PosException("Merkez adresini girin (ör. 192.168.1.10).");
        if (string.IsNullOrWhiteSpace(code)) throw new PosException("Merkezdeki eşleştirme kodunu girin.");
        // No expected thumbprint yet, so the certificate seen here is recorded later; the timeout
        // is 8 seconds.
        using var client = new RemoteClient(url, null, TimeSpan.FromSeconds(8));
        // Pairing is attempted only after the ping succeeds, and its server name and version feed
        // the success message.
        var ping = await client.PingAsync(); // önce sunucu doğrulanır
        var device = string.IsNullOrWhiteSpace(deviceId)
            ? DeviceIdentity.Compute()
            : deviceId.Trim();
        var pair = await client.PairAsync(new PairRequest(code.Trim(), device, Environment.MachineName));
        if (!pair.Ok) throw new PosException(pair.Error ?? "Eşleştirme başarısız.");

        // Loading the existing config first keeps every other setting; a missing thumbprint is
        // saved as an empty string.
        var cfg = TerminalConfig.Load(configPath) with
        {
            ServerUrl = url,
            ServerThumbprint = client.SeenThumbprint ?? "",
            TerminalKeyProtected = Protect(pair.TerminalKey!),
            TerminalDeviceId = device,
        };
        cfg.Save(configPath);
        return $"Bu bilgisayar merkeze “{pair.TerminalName}” olarak bağlandı ({ping.Server} {ping.Version}). Değişikliğin geçerli olması için CalleLix'u yeniden başlatın.";
    }

    /// <summary>
    /// Merkez bağlantısını kaldırır; bağlantı bilgileri yerel yapılandırmadan silinir.
    /// </summary>
    public static void Disconnect(string configPath)
    {
        // Only the four connection fields are cleared; the rest of the config is kept.
        var cfg = TerminalConfig.Load(configPath) with
        { ServerUrl = "", ServerThumbprint = "", TerminalKeyProtected = "", TerminalDeviceId = "" };
        cfg.Save(configPath);
    }

    public static RemoteClient? CreateClient(TerminalConfig cfg, TimeSpan? timeout = null)
    {
        if (!cfg.IsClient) return null;
        // An empty saved thumbprint is passed as null, and TerminalKey is null if the stored key
        // cannot be decrypted.
        return new RemoteClient(cfg.ServerUrl,
            string.IsNullOrEmpty(cfg.ServerThumbprint) ? null : cfg.ServerThumbprint,
            timeout) { TerminalKey = Unprotect(cfg.TerminalKeyProtected) };
    }
}
