// Terminal anahtarları.
//
// Bir kasa merkeze bağlanırken bir terminal anahtarı alır. Anahtarın kendisi
// saklanmaz; yalnızca SHA-256 özeti, terminal ve cihaz kimliğiyle birlikte
// bir JSON dosyasında tutulur. Dosya önce geçici bir dosyaya yazılıp sonra
// yerine taşınır.
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace CalleLix.Server;

public sealed class TerminalKeyStore
{
    private readonly string _path;
    private readonly object _lock = new();
    private List<Entry> _entries;

    public TerminalKeyStore(string path)
    {
        _path = path;
        _entries = File.Exists(path) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path)) ?? [] : [];
    }

    /// <summary>
    /// Uppercase hex of SHA-256, always 64 characters; changing this format would stop every stored
    /// hash from matching.
    /// </summary>
    private static string Hash(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    /// <summary>Terminal için yeni bir anahtar üretir, özetini saklar ve anahtarı döndürür.</summary>
    public string Issue(Guid terminalId, string deviceId)
    {
        // 32 random bytes give a 44-character Base64 key; it is returned once and never stored.
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        lock (_lock)
        {
            // Drops any earlier entry for this terminal, so re-issuing invalidates its old key.
            _entries = _entries.Where(e => e.TerminalId != terminalId)
                               .Append(new Entry(terminalId, deviceId, Hash(key), DateTime.UtcNow)).ToList();
            // Write to a temporary file, then move it over the old one, so an interrupted write
            // leaves the previous file intact.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_entries));
            File.Move(tmp, _path, overwrite: true);
        }
        return key;
    }

    /// <summary>Verilen anahtara uyan kasanın kimliği, yoksa null.</summary>
    public Guid? Verify(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var h = Hash(key);
        // Both hashes are 64-character hex, so the fixed-time comparison always sees equal
        // lengths.
        lock (_lock)
            return _entries.FirstOrDefault(e => CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(e.KeyHash), Encoding.ASCII.GetBytes(h)))?.TerminalId;
    }

    public int Count { get { lock (_lock) return _entries.Count; } }
    public bool HasDevice(string deviceId) { lock (_lock) return _entries.Any(e => e.DeviceId == deviceId); }
    public bool HasTerminal(Guid terminalId) { lock (_lock) return _entries.Any(e => e.TerminalId == terminalId); }

    /// <summary>Bir kasanın anahtarını kaldırır.
    /// Kayıt varsa true.</summary>
    public bool Remove(Guid terminalId)
    {
        lock (_lock)
        {
            var before = _entries.Count;
            _entries = _entries.Where(e => e.TerminalId != terminalId).ToList();
            // Nothing matched, so the file is not rewritten.
            if (_entries.Count == before) return false;
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_entries));
            File.Move(tmp, _path, overwrite: true);
            return true;
        }
    }

    private sealed record Entry(Guid TerminalId, string DeviceId, string KeyHash, DateTime PairedAt);
}
