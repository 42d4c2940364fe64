using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalleLix.Infrastructure.Licensing;

/// <summary>
/// Bu bilgisayarın kalıcı kimliği (lisans ve terminal kaydı için). Windows'ta MachineGuid,
/// diğer sistemlerde /etc/machine-id; ikisi de yoksa bir kez üretilip dosyada saklanan kimlik.
/// Ham değer gösterilmez: özeti "XXXX-XXXX-XXXX-XXXX-XXXX" biçiminde verilir.
/// </summary>
public static class DeviceIdentity
{
    private static readonly Lazy<string> Value = new(() => Format(Raw()));

    /// <summary>
    /// The same machine always gives the same id: it changes only when Windows is reinstalled
    /// (new MachineGuid) or the machine-id file is replaced.
    /// </summary>
    public static string Compute() => Value.Value;

    /// <summary>
    /// Changing the prefix or the length changes every device id, and licences bound to the old
    /// ids stop matching.
    /// </summary>
    internal static string Format(string raw)
    {
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("CalleLix|cihaz|" + raw.Trim().ToLowerInvariant())), 0, 10);
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }

    private static string Raw()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The 64-bit view is opened explicitly, so a 32-bit process reads the same value.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (k?.GetValue("MachineGuid") is string g && g.Trim().Length > 0) return g;
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        else
        {
            foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(f) && File.ReadAllText(f).Trim() is { Length: > 0 } id) return id;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        return Stored();
    }

    /// <summary>Üretilmiş kimlik: ilk çağrıda yazılır, sonra hep aynısı okunur.</summary>
    private static string Stored()
    {
        var path = Path.Combine(DataFolder(), "cihaz-kimligi");
        try
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var fresh = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, fresh);
            return fresh;
        }
        // An unreadable or unwritable folder falls back to the computer name.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Environment.MachineName;
        }
    }

    /// <summary>
    /// Windows: makinenin ortak veri klasörü (%ProgramData%\CalleLix); diğer sistemlerde
    /// kullanıcının yerel veri klasörü (ortak klasör yalnız yöneticiye yazılabilir).
    /// </summary>
    internal static string DataFolder() => Path.Combine(Environment.GetFolderPath(
        OperatingSystem.IsWindows() ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolderOption.Create), "CalleLix");
}
