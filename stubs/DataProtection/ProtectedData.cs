// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used where the projects
// are built off Windows; on Windows they use the real package. It does the real work with AES-GCM
// under a 256-bit key kept on this machine: one key file per scope (CurrentUser in the user's
// profile, LocalMachine in the machine-wide application data folder). The optional entropy is bound
// as associated data, so the wrong entropy, another machine's key or a changed blob fail with
// CryptographicException, as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const byte Version = 1;
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var blob = new byte[1 + NonceSize + TagSize + userData.Length];
        blob[0] = Version;
        nonce.CopyTo(blob, 1);
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(1 + NonceSize + TagSize), blob.AsSpan(1 + NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceSize + TagSize || encryptedData[0] != Version)
            throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - 1 - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(1, NonceSize), encryptedData.AsSpan(1 + NonceSize + TagSize),
            encryptedData.AsSpan(1 + NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static readonly object Gate = new();

    private static byte[] Key(DataProtectionScope scope)
    {
        var dir = Path.Combine(Environment.GetFolderPath(scope == DataProtectionScope.LocalMachine
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), ".dpapi-stand-in");
        var file = Path.Combine(dir, scope == DataProtectionScope.LocalMachine ? "machine.key" : "user.key");
        lock (Gate)
        {
            if (File.Exists(file)) return File.ReadAllBytes(file);
            Directory.CreateDirectory(dir);
            var key = RandomNumberGenerator.GetBytes(32);
            var tmp = file + "." + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(tmp, key);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            try { File.Move(tmp, file); }
            catch (IOException) { File.Delete(tmp); }
            return File.ReadAllBytes(file);
        }
    }
}
