/*
 * Builds and reads an encrypted backup container. A random 32-byte data key encrypts the content
 * in AES-GCM chunks, and that key is wrapped into header slots, one by a recovery key and
 * optionally one by a passphrase. Create writes the magic, the header length and a JSON header,
 * then returns a Writer that buffers and encrypts plaintext. Reading goes ReadHeader, then Open to
 * recover the data key, then Decrypt with the header hash from ReadHeader. Every chunk's
 * associated data includes the SHA-256 of the exact header bytes, so any change to the header
 * makes every chunk fail authentication.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalleLix.Application;

/// <summary>
/// KPOS v1 yedek dosyası biçimi. Saf format + kripto.
/// Hiçbir hata sessiz geçmez: bozuk/sahte dosya açıkça reddedilir.
/// </summary>
public static partial class KposBackupFormat
{
    public const string Magic = "KPOSBKP1";
    /// <summary>
    /// Plaintext chunk size, 1,048,576 bytes; ReadHeader rejects headers that declare any other
    /// value.
    /// </summary>
    public const int ChunkSize = 1_048_576;
    public const int TagSize = 16;          // AES-GCM tag (128 bit)
    public const int NonceSize = 12;        // 4 rastgele önek + 8 sayaç
    public const int Pbkdf2Iterations = 600_000;
    /// <summary>
    /// Upper bound on the JSON header, 65,536 bytes, checked in ReadHeader before the header buffer
    /// is allocated.
    /// </summary>
    public const int MaxHeader = 64 * 1024;

    /// <summary>
    /// Salt, Nonce and Wrapped are Base64 strings; Wrapped holds the 32-byte encrypted data key
    /// followed by its 16-byte tag.
    /// </summary>
    public sealed record Slot(string Type, string Salt, int Iterations, string Nonce, string Wrapped);

    public sealed record Header(
        int Format,
        string AppVersion,
        string Schema,
        DateTime CreatedUtc,
        string BusinessId,
        string FileId,
        string NoncePrefix,
        int ChunkSize,
        List<Slot> Slots);

    /// <summary>Kurtarma anahtarı: 32 baytlık anahtar HKDF-SHA256 ile etiketlenerek DEK'i sarmak için KEK'e dönüşür.</summary>
    private static byte[] RkKek(byte[] recoveryKey, byte[] salt) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, recoveryKey, 32, salt, Encoding.ASCII.GetBytes("KPOS-BACKUP-RK-KEK-v1"));

    /// <summary>Yedek parolası: PBKDF2-HMAC-SHA256. Parola NFKC'ye normalleştirilmiş UTF-8'den türetilir:
    /// aynı parola farklı normalizasyonla başka anahtar üretmesin.</summary>
    private static byte[] PwKek(string passphrase, byte[] salt, int iters) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase.Normalize(NormalizationForm.FormKC)), salt, iters,
            HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Encrypts the 32-byte data key under a key-encryption key. The associated data
    /// "slot:type:fileId" binds the slot to its type and its file, so a slot copied into another
    /// header does not unwrap.
    /// </summary>
    private static Slot Wrap(string type, byte[] kek, byte[] dek, byte[] salt, int iters, string fileId)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ct = new byte[32];
        var tag = new byte[TagSize];
        using (var g = new AesGcm(kek, TagSize)) g.Encrypt(nonce, dek, ct, tag, Encoding.ASCII.GetBytes("slot:" + type + ":" + fileId));
        return new Slot(type, Convert.ToBase64String(salt), iters, Convert.ToBase64String(nonce), Convert.ToBase64String([.. ct, .. tag]));
    }

    /// <summary>
    /// Returns null instead of throwing on a wrong key, bad Base64 or a wrong length, so Open can
    /// move on to the next slot.
    /// </summary>
    private static byte[]? Unwrap(Slot s, byte[] kek, string fileId)
    {
        try
        {
            var blob = Convert.FromBase64String(s.Wrapped);
            // The blob must be 48 bytes: 32 of ciphertext and 16 of tag.
            if (blob.Length != 48) return null;
            var dek = new byte[32];
            using var g = new AesGcm(kek, TagSize);
            g.Decrypt(Convert.FromBase64String(s.Nonce), blob[..32], blob[32..], dek, Encoding.ASCII.GetBytes("slot:" + s.Type + ":" + fileId));
            return dek;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Associated data for one chunk: header hash, then the 8-byte big-endian chunk index, then one
    /// flag byte. For a 32-byte hash the result is 41 bytes. The index prevents chunks from being
    /// reordered, and the flag separates the last chunk from the others.
    /// </summary>
    private static byte[] Aad(byte[] head, long idx, bool final)
    {
        var a = new byte[head.Length + 9];
        head.CopyTo(a, 0);
        BinaryPrimitives.WriteInt64BigEndian(a.AsSpan(head.Length), idx);
        a[^1] = final ? (byte)1 : (byte)0;
        return a;
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; Create and
    /// ReadHeader must use the same options.
    /// </summary>
    private static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web);

    /// <summary>Şifreli parçalama akışı: Write → parçala → şifrele → çıkışa. Complete() son parçayı yazar ve akıtır.</summary>
    public sealed partial class Writer : Stream
    {
        private readonly Stream _out;
        private readonly byte[] _dek;
        private readonly byte[] _aadHead;
        private readonly byte[] _noncePrefix;
        private readonly byte[] _buf = new byte[ChunkSize];
        private int _n;
        private long _idx;
        private bool _done;
        /// <summary>
        /// Counts every byte passed to Write, including bytes still waiting in the buffer.
        /// </summary>
        public long PlainBytes { get; private set; }

        internal Writer(Stream o, byte[] dek, byte[] aadHead, byte[] noncePrefix)
        {
            _out = o; _dek = dek; _aadHead = aadHead; _noncePrefix = noncePrefix;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Does nothing; buffered data leaves only through Emit, so a caller must call Complete
        /// before disposing or the pending chunk is never written.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();

        /// <summary>
        /// Fills the buffer, and a full buffer goes to Emit(false) only when more bytes arrive. For
        /// example, writing 2,500,000 bytes emits two full chunks and leaves 402,848 bytes
        /// buffered. The last chunk therefore always stays for Complete, even when it is exactly
        /// full.
        /// </summary>
        public override void Write(byte[] b, int o, int c)
        {
            PlainBytes += c;
            while (c > 0)
            {
                if (_n == ChunkSize) Emit(false);
                int take = Math.Min(c, ChunkSize - _n);
                Buffer.BlockCopy(b, o, _buf, _n, take);
                _n += take; o += take; c -= take;
            }
        }

        /// <summary>
        /// Calling it again has no effect because of _done. Emit(true) marks the last chunk, which
        /// Decrypt recognises because it is followed by end of stream.
        /// </summary>
        public void Complete()
        {
            if (_done) return;
            Emit(true);
            _done = true;
            _out.Flush();
        }

        protected override void Dispose(bool disposing) => base.Dispose(disposing);
    }

    /// <summary>Açılmış yedek: başlık, çözülmüş oturum anahtarı (DEK) ve başlık özeti (headHash).</summary>
    public sealed record Opened(Header Header, byte[] Dek, byte[] HeadHash);

    /// <summary>Yedek zarfı açma/okuma hataları.</summary>
    public sealed class BackupFormatException : Exception
    {
        public BackupFormatException(string message) : base(message) { }
    }

    /// <summary>Şifreli yedek zarfını başlatır: başlığı çıkışa yazar ve içerik parçalarını şifreleyen akışı döndürür.
    /// DEK, dosya kimliği, nonce öneki ve tuzlar rastgele üretilir.</summary>
    public static Writer Create(Stream output, byte[] recoveryKey, string? passphrase, string appVersion, string schema,
        string businessId, DateTime? createdUtc = null)
    {
        // The data key, file id, nonce prefix and salts are all drawn fresh on each call, so two
        // backups never share keys or nonce prefixes.
        if (recoveryKey.Length != 32) throw new ArgumentException("Kurtarma anahtarı 32 bayt olmalı.");
        var dek = RandomNumberGenerator.GetBytes(32);
        var fileId = Convert.ToBase64String(RandomNumberGenerator.GetBytes(TagSize));
        var noncePrefix = RandomNumberGenerator.GetBytes(4);
        var slots = new List<Slot>();
        var saltRk = RandomNumberGenerator.GetBytes(TagSize);
        // The recovery-key slot is always present and records 0 iterations because HKDF has no
        // iteration count.
        slots.Add(Wrap("rk", RkKek(recoveryKey, saltRk), dek, saltRk, 0, fileId));
        // A null or empty passphrase adds no passphrase slot, leaving the recovery key as the only
        // way to open the file.
        if (!string.IsNullOrEmpty(passphrase))
        {
            var saltPw = RandomNumberGenerator.GetBytes(TagSize);
            slots.Add(Wrap("pw", PwKek(passphrase, saltPw, Pbkdf2Iterations), dek, saltPw, Pbkdf2Iterations, fileId));
        }
        var head = JsonSerializer.SerializeToUtf8Bytes(new Header(1, appVersion, schema,
            createdUtc ?? DateTime.UtcNow, businessId, fileId, Convert.ToBase64String(noncePrefix), ChunkSize, slots), J);
        // The prefix is 8 magic bytes, then a 4-byte little-endian header length, then the header.
        // The hash of this exact byte sequence becomes the chunks' associated data.
        var prefix = new byte[NonceSize + head.Length];
        Encoding.ASCII.GetBytes(KposBackupFormat.Magic).CopyTo(prefix, 0);
        BinaryPrimitives.WriteInt32LittleEndian(prefix.AsSpan(8), head.Length);
        head.CopyTo(prefix, NonceSize);
        output.Write(prefix);
        return new Writer(output, dek, SHA256.HashData(prefix), noncePrefix);
    }

    /// <summary>
    /// Validates the prefix and header and returns the same SHA-256 over the prefix and header that
    /// Create passed to the Writer.
    /// </summary>
    public static (Header Header, byte[] HeadHash) ReadHeader(Stream input)
    {
        var pre = new byte[NonceSize];
        if (input.Read(pre, 0, NonceSize) != NonceSize || Encoding.ASCII.GetString(pre, 0, 8) != KposBackupFormat.Magic)
            throw new BackupFormatException("Bu bir CalleLix yedek dosyası değil veya bozuk.");
        int len = BinaryPrimitives.ReadInt32LittleEndian(pre.AsSpan(8));
        // A length of zero or below, or above 65,536, is rejected before any allocation.
        if (len <= 0 || len > MaxHeader) throw new BackupFormatException("Yedek başlığı geçersiz.");
        var head = new byte[len];
        // Loops because a stream may return fewer bytes than requested. A read of 0 means the file
        // ends inside the header.
        for (int off = 0; off < len;)
        {
            int r = input.Read(head, off, len - off);
            if (r <= 0) throw new BackupFormatException("Yedek dosyası eksik (başlık).");
            off += r;
        }
        Header? h;
        try { h = JsonSerializer.Deserialize<Header>(head, J); }
        catch (JsonException) { h = null; }
        // Only format 1 with the fixed chunk size and 1 to 4 slots is accepted.
        if (h == null || h.Format != 1 || h.ChunkSize != ChunkSize || h.Slots == null || h.Slots.Count > 4 || h.Slots.Count == 0)
            throw new BackupFormatException("Yedek biçimi desteklenmiyor (başlık).");
        return (h, SHA256.HashData([.. pre, .. head]));
    }

    /// <returns>Çözülmüş 32 baytlık DEK; hiçbir yuva açılmazsa null.</returns>
    public static byte[]? Open(Header h, byte[]? recoveryKey, string? passphrase)
    {
        // Tries slots in header order and returns the first data key that unwraps. A slot of the
        // wrong kind, or one whose secret was not supplied, is skipped.
        foreach (var s in h.Slots)
        {
            if (s.Type == "rk" && recoveryKey is { Length: 32 })
            {
                var k = Unwrap(s, RkKek(recoveryKey, Convert.FromBase64String(s.Salt)), h.FileId);
                if (k != null) return k;
            }
            else if (s.Type == "pw" && !string.IsNullOrEmpty(passphrase))
            {
                // Bounds the work one crafted header can force; out-of-range slots are ignored,
                // not rejected.
                if (s.Iterations < 100_000 || s.Iterations > 5_000_000) continue; // iterasyon sınırı dışı → yok say
                var k = Unwrap(s, PwKek(passphrase, Convert.FromBase64String(s.Salt), s.Iterations), h.FileId);
                if (k != null) return k;
            }
        }
        return null;
    }

    /// <summary>Şifreli parçaları deşifreler; varsayılan 8 GB düz metin sınırı. Aşılırsa fırlatır.</summary>
    public static void Decrypt(Stream input, Header header, byte[] headHash, byte[] dek, Stream plain, long maxPlain = 8L << 30)
    {
        var np = Convert.FromBase64String(header.NoncePrefix);
        long idx = 0, total = 0;
        var lenBuf = new byte[4];
        // A file with no chunk at all is rejected, so the content has at least one chunk.
        var cur = ReadChunk(input, lenBuf) ?? throw new BackupFormatException("Yedek dosyası eksik (içerik yok).");
        while (true)
        {
            // Reads one chunk ahead, because a chunk is final only if nothing follows it. A stream
            // cut after a chunk written as non-final makes that chunk be decrypted with the final
            // flag, and authentication fails.
            var nxt = ReadChunk(input, lenBuf);
            bool final = nxt == null;                            // EOF → çözülen parça son
            var nonce = new byte[NonceSize]; np.CopyTo(nonce, 0);
            // Nonce = 4-byte prefix from the header followed by the 8-byte big-endian chunk index.
            BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), idx);
            int ctLen = cur.Length - TagSize;
            if (ctLen < 0 || ctLen > ChunkSize) throw new BackupFormatException("Yedek parçası geçersiz.");
            var pt = new byte[ctLen];
            try
            {
                using var g = new AesGcm(dek, TagSize);
                g.Decrypt(nonce, cur.AsSpan(0, ctLen), cur.AsSpan(ctLen, TagSize), pt, Aad(headHash, idx, final));
            }
            catch (CryptographicException) { throw new BackupFormatException("Yedek dosyası bozuk, eksik veya değiştirilmiş (şifre doğrulaması başarısız)."); }
            total += ctLen;
            // Checked before writing, so output stops at the first chunk that passes the limit.
            if (total > maxPlain) throw new BackupFormatException("Yedek içeriği izin verilen boyutu aşıyor.");
            plain.Write(pt, 0, ctLen);
            idx++;
            if (final) break;
            cur = nxt!;
        }
    }

    /// <summary>
    /// Returns null only on a clean end of stream before any length byte. A partial length or a
    /// short body throws.
    /// </summary>
    private static byte[]? ReadChunk(Stream s, byte[] lenBuf)
    {
        int r = 0;
        while (r < 4)
        {
            int n = s.Read(lenBuf, r, 4 - r);
            if (n <= 0) { if (r == 0) return null; throw new BackupFormatException("Yedek dosyası eksik (parça başlığı)."); }
            r += n;
        }
        int ctLen = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
        // Limits each allocation to 16 through 1,048,592 bytes, one full chunk plus its tag.
        if (ctLen < TagSize || ctLen > ChunkSize + TagSize)      // üst sınırlı bellek
            throw new BackupFormatException("Yedek parçası geçersiz.");
        var buf = new byte[ctLen];
        r = 0;
        while (r < ctLen)
        {
            int n = s.Read(buf, r, ctLen - r);
            if (n <= 0) throw new BackupFormatException("Yedek dosyası eksik (kesilmiş).");
            r += n;
        }
        return buf;
    }
}
