/*
 * Hashes passwords with PBKDF2-SHA256 into a string of the iteration count, a Base64 salt and a
 * Base64 32-byte hash, joined by dots. It verifies a password by deriving again with the stored
 * count and salt.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalleLix.Infrastructure.Services;

/// <summary>PBKDF2-SHA256 parola kriptolama. Format: iter.saltB64.hashB64</summary>
public static class PasswordHasher
{
    private const int Iter = 210_000;

    public static string Hash(string password)
    {
        // Each call gets a fresh random 16-byte salt, so hashing the same password twice gives
        // different strings.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iter, HashAlgorithmName.SHA256, 32);
        return $"{Iter}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string stored)
    {
        var parts = stored.Split('.');
        if (parts.Length != 3) return false;
        // A stored value with three parts but a non-numeric count or invalid Base64 makes these
        // calls throw instead of returning false.
        int iter = int.Parse(parts[0]);
        var salt = Convert.FromBase64String(parts[1]);
        var expected = Convert.FromBase64String(parts[2]);
        // The iteration count comes from the stored string, so hashes made with another count
        // still verify.
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iter, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
