using System.Buffers.Binary;
using System.Security.Cryptography;

namespace CalleLix.Application;

public static partial class KposBackupFormat
{
    public sealed partial class Writer
    {
        /// <summary>
        /// Encrypts the buffered bytes as chunk _idx and writes it as Decrypt reads it: a 4-byte
        /// little-endian length, the ciphertext, then the tag. The nonce and AAD are built as Decrypt
        /// builds them.
        /// </summary>
        private void Emit(bool final)
        {
            var nonce = new byte[NonceSize];
            _noncePrefix.CopyTo(nonce, 0);
            BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), _idx);
            var chunk = new byte[4 + _n + TagSize];
            BinaryPrimitives.WriteInt32LittleEndian(chunk, _n + TagSize);
            using (var g = new AesGcm(_dek, TagSize))
                g.Encrypt(nonce, _buf.AsSpan(0, _n), chunk.AsSpan(4, _n), chunk.AsSpan(4 + _n, TagSize), Aad(_aadHead, _idx, final));
            _out.Write(chunk);
            _idx++;
            _n = 0;
        }
    }
}
