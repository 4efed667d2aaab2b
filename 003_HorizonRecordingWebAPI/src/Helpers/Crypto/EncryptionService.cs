using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    /// <summary>
    /// Wire format (legacy): Base64( IV[16] || Ciphertext )
    /// Wire format (v1 envelope): Base64( 0x01 || IV[16] || Ciphertext )
    /// </summary>
    public sealed class EncryptionService : IEncryptionService
    {
        private static readonly Logger Log = LogManager.GetLogger(typeof(EncryptionService).FullName);
        /// <summary>
        /// Legacy ciphertext carries no marker byte, so a leading 0x01 alone does not prove v1; the
        /// length rule in IsV1Envelope also applies.
        /// </summary>
        private const byte V1CipherEnvelopeVersion = 1;
        private const int KeySizeBits = 256;
        // Throws on bytes that are not UTF-8; every stored v1 value was written as UTF-8 text.
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private readonly byte[] _legacyDataKey;
        private readonly byte[] _aesKeyV1;
        private readonly byte[] _localAesKeyV1Fallback;

        /// <param name="legacyDataKey">Legacy data key used for the legacy wire format and password hashes.</param>
        /// <param name="aesKeyV1">32-byte active v1 key.</param>
        /// <param name="localAesKeyV1Fallback">32-byte key derived from local salt alone; used to read v1 ciphertext written before cluster provisioning (null to disable).</param>
        public EncryptionService(byte[] legacyDataKey, byte[] aesKeyV1, byte[]? localAesKeyV1Fallback = null)
        {
            _legacyDataKey = legacyDataKey ?? throw new ArgumentNullException(nameof(legacyDataKey));
            _aesKeyV1 = aesKeyV1 ?? throw new ArgumentNullException(nameof(aesKeyV1));
            _localAesKeyV1Fallback = localAesKeyV1Fallback;
            // Logs only whether a fallback key exists, never key bytes.
            Log.Trace("EncryptionService constructed (legacy + active AES key, local fallback={0})",
                _localAesKeyV1Fallback != null);
        }

        /// <summary>
        /// Active v1 AES key used by this service.
        /// </summary>
        internal byte[] ActiveAesKeyV1 => _aesKeyV1;

        /// <summary>Encrypts using an explicit v1 AES key.</summary>
        internal string EncryptV1WithKey(string plainText, byte[] aesKey)
            => EncryptV1Envelope(plainText ?? string.Empty, aesKey);

        /// <summary>
        /// A copy is returned so callers cannot alter the key this instance holds.
        /// </summary>
        public byte[] GetLegacyKeyMaterial() => (byte[])_legacyDataKey.Clone();

        public string EncryptStringToBase64String(string plainText, byte[]? key = null)
        {
            Log.Trace("Encrypt: explicitKey={0}, plainTextLength={1}", key != null, plainText?.Length ?? 0);
            string result;
            var text = plainText ?? string.Empty;
            if (key != null)
            {
                // Longer keys are cut to 32 bytes; shorter keys are passed through and AES rejects
                // any length other than 16, 24 or 32.
                if (key.Length > KeySizeBits / 8)
                {
                    key = key.Take(KeySizeBits / 8).ToArray();
                }

                Log.Trace("Encrypt: branch=legacy-wire (explicit key)");
                // Supplying an explicit key always selects the legacy format, never the v1
                // envelope.
                result = EncryptLegacyWireFormat(text, key);
            }
            else
            {
                Log.Trace("Encrypt: branch=v1-envelope (salt-derived AesKeyV1)");
                // Values written with no explicit key can be read back with no explicit key
                // through DecryptWithDefaultKey.
                result = EncryptV1Envelope(text, _aesKeyV1);
            }

            Log.Trace("Encrypt: outputBase64Length={0}", result.Length);
            return result;
        }

        public string DecryptStringFromBase64String(string cipherText, byte[]? key = null)
        {
            // Null and empty input both return an empty string without touching any key.
            if (string.IsNullOrEmpty(cipherText))
            {
                Log.Trace("Decrypt: empty ciphertext");
                return string.Empty;
            }

            Log.Trace("Decrypt: explicitKey={0}, cipherBase64Length={1}", key != null, cipherText.Length);

            try
            {
                var allBytes = Convert.FromBase64String(cipherText);
                // This check is computed only for logging; the actual dispatch happens in
                // DecryptWithDefaultKey.
                Log.Trace("Decrypt: decodedLength={0}, looksLikeV1Envelope={1}",
                    allBytes.Length, key == null && IsV1Envelope(allBytes));

                if (key != null)
                {
                    // The same truncation as encryption, so a key longer than 32 bytes opens what
                    // it sealed.
                    if (key.Length > KeySizeBits / 8)
                    {
                        key = key.Take(KeySizeBits / 8).ToArray();
                    }

                    Log.Trace("Decrypt: branch=legacy-wire (explicit key)");
                    string legacyPlain = DecryptLegacyWireFormat(allBytes, key);
                    Log.Trace("Decrypt: success, plainTextLength={0}", legacyPlain.Length);
                    return legacyPlain;
                }

                string plainText = DecryptWithDefaultKey(allBytes);
                Log.Trace("Decrypt: success, plainTextLength={0}", plainText.Length);
                return plainText;
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
            {
                Log.Warn(ex, "Decrypt failed: explicitKey={0}, cipherBase64Length={1}",
                    key != null, cipherText.Length);
                // The exception is rethrown after logging; callers still receive the original
                // exception type.
                throw;
            }
        }

        /// <summary>
        /// Decrypts bytes produced by the default (no explicit key) encrypt path. Peeks the first
        /// byte to dispatch:
        /// - <c>0x01 || IV || Ciphertext</c> → v1 envelope (AES with <see cref="_aesKeyV1"/>, falling
        ///   back to <see cref="_localAesKeyV1Fallback"/> for ciphertext written before provisioning)
        /// - Anything else → legacy wire format with <see cref="_legacyDataKey"/>
        /// </summary>
        private string DecryptWithDefaultKey(byte[] allBytes)
        {
            // A legacy ciphertext of 1 + 16n bytes whose IV starts with 0x01 can also match here.
            // For example, 17 decoded bytes with a leading 0x01 take the v1 path.
            if (IsV1Envelope(allBytes))
            {
                if (TryDecryptV1Envelope(allBytes, _aesKeyV1, out var plain))
                {
                    Log.Trace("Decrypt: branch=v1-envelope (active AesKeyV1)");
                    return plain;
                }

                // A wrong CBC key usually fails on padding; a garbage result that passes it is
                // almost never UTF-8 text, so it fails too and the fallback key is tried.
                if (_localAesKeyV1Fallback != null
                    && TryDecryptV1Envelope(allBytes, _localAesKeyV1Fallback, out plain))
                {
                    Log.Info("Decrypt: v1 envelope opened with LocalSalt fallback (ciphertext predates cluster provisioning)");
                    return plain;
                }

                // A v1-looking value is never retried with the legacy data key.
                throw new CryptographicException("V1 ciphertext could not be decrypted with the active or LocalSalt key.");
            }

            Log.Trace("Decrypt: branch=legacy-wire (legacy data key)");
            return DecryptLegacyWireFormat(allBytes, _legacyDataKey);
        }

        /// <summary>
        /// Tries to decrypt a wire-format ciphertext as v1 envelope with the given key.
        /// Returns false for empty, non-Base64, legacy-format, or wrong-key ciphertext.
        /// </summary>
        internal bool TryDecryptV1(string cipherTextBase64, byte[] aesKey, out string plainText)
        {
            plainText = string.Empty;
            if (string.IsNullOrEmpty(cipherTextBase64))
            {
                return false;
            }

            byte[] allBytes;
            try
            {
                // Only FormatException is caught here; a null key or a key of the wrong size still
                // throws from the AES calls.
                allBytes = Convert.FromBase64String(cipherTextBase64);
            }
            catch (FormatException)
            {
                return false;
            }

            if (!IsV1Envelope(allBytes))
            {
                return false;
            }

            // The fallback key is not tried here; only the given key is used.
            return TryDecryptV1Envelope(allBytes, aesKey, out plainText);
        }

        /// <summary>
        /// Only CryptographicException and text that is not UTF-8 become false; ArgumentException
        /// from a short envelope is not possible after IsV1Envelope's length rule.
        /// </summary>
        private static bool TryDecryptV1Envelope(byte[] allBytes, byte[] key, out string plainText)
        {
            try
            {
                plainText = DecryptV1Envelope(allBytes, key);
                return true;
            }
            catch (Exception ex) when (ex is CryptographicException or DecoderFallbackException)
            {
                plainText = string.Empty;
                return false;
            }
        }

        /// <summary>True if bytes look like envelope v1: leading version byte 0x01 and a length of <c>1 + n×16</c>.</summary>
        private static bool IsV1Envelope(byte[] allBytes) =>
            allBytes.Length % 16 == 1 && allBytes.Length >= 1 && allBytes[0] == V1CipherEnvelopeVersion;

        /// <summary>Legacy byte layout: <c>IV(16) || Ciphertext</c> (no envelope byte).</summary>
        private static string EncryptLegacyWireFormat(string plainText, byte[] key)
        {
            using var aes = Aes.Create();
            aes.KeySize = KeySizeBits;
            // A fresh IV is generated for every call, so equal plaintexts give different outputs.
            aes.GenerateIV();
            aes.Mode = CipherMode.CBC;
            var iv = aes.IV;
            if (string.IsNullOrEmpty(plainText))
            {
                // Empty plaintext is stored as the IV alone, 16 bytes, with no ciphertext block;
                // decrypting it yields an empty string.
                return Convert.ToBase64String(iv);
            }

            // The key passed here is used directly, so the 256-bit KeySize set above does not
            // constrain it.
            var encryptor = aes.CreateEncryptor(key, iv);
            using var ms = new MemoryStream();
            // Disposing the writer and the CryptoStream flushes the final padded block, and that
            // must happen before ms.ToArray.
            using (var crypto = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            using (var writer = new StreamWriter(crypto))
            {
                writer.Write(plainText);
            }

            var cipherText = ms.ToArray();
            var allBytes = new byte[cipherText.Length + iv.Length];
            Array.Copy(iv, allBytes, iv.Length);
            Array.Copy(cipherText, 0, allBytes, iv.Length, cipherText.Length);
            return Convert.ToBase64String(allBytes);
        }

        /// <summary>v1 byte layout: <c>0x01 || IV(16) || Ciphertext</c>.</summary>
        private static string EncryptV1Envelope(string plainText, byte[] key)
        {
            using var aes = Aes.Create();
            aes.KeySize = KeySizeBits;
            aes.GenerateIV();
            aes.Mode = CipherMode.CBC;
            var iv = aes.IV;
            if (string.IsNullOrEmpty(plainText))
            {
                // The empty case is 17 bytes, version plus IV, which DecryptV1Envelope maps back
                // to an empty string.
                var emptyEnvelope = new byte[1 + iv.Length];
                emptyEnvelope[0] = V1CipherEnvelopeVersion;
                Array.Copy(iv, 0, emptyEnvelope, 1, iv.Length);
                return Convert.ToBase64String(emptyEnvelope);
            }

            var encryptor = aes.CreateEncryptor(key, iv);
            using var ms = new MemoryStream();
            using (var crypto = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            using (var writer = new StreamWriter(crypto))
            {
                writer.Write(plainText);
            }

            var cipherText = ms.ToArray();
            var allBytes = new byte[1 + iv.Length + cipherText.Length];
            allBytes[0] = V1CipherEnvelopeVersion;
            Array.Copy(iv, 0, allBytes, 1, iv.Length);
            Array.Copy(cipherText, 0, allBytes, 1 + iv.Length, cipherText.Length);
            return Convert.ToBase64String(allBytes);
        }

        /// <summary>Decrypts legacy layout: first 16 bytes IV, rest ciphertext.</summary>
        private static string DecryptLegacyWireFormat(byte[] allBytes, byte[] key)
        {
            using var aes = Aes.Create();
            aes.KeySize = KeySizeBits;
            aes.Mode = CipherMode.CBC;
            // The AES block size is 128 bits, so ivSize is 16.
            var ivSize = aes.BlockSize / 8;

            if (allBytes.Length < ivSize)
            {
                throw new ArgumentException("Message was less than IV size.");
            }

            var iv = new byte[ivSize];
            Array.Copy(allBytes, iv, ivSize);

            // A 16-byte input leaves an empty ciphertext, which decrypts to an empty string and
            // does not throw.
            var cipherText = new byte[allBytes.Length - ivSize];
            Array.Copy(allBytes, ivSize, cipherText, 0, cipherText.Length);

            var decryptor = aes.CreateDecryptor(key, iv);
            using var ms = new MemoryStream(cipherText);
            using var crypto = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var reader = new StreamReader(crypto);
            return reader.ReadToEnd();
        }

        /// <summary>Decrypts v1 envelope: first byte version, bytes 1–16 IV, rest ciphertext.</summary>
        private static string DecryptV1Envelope(byte[] allBytes, byte[] key)
        {
            // 17 is 1 version byte plus a 16-byte IV.
            if (allBytes.Length < 17)
            {
                throw new ArgumentException("V1 ciphertext too short.");
            }

            using var aes = Aes.Create();
            aes.KeySize = KeySizeBits;
            aes.Mode = CipherMode.CBC;
            var ivSize = aes.BlockSize / 8;

            var iv = new byte[ivSize];
            Array.Copy(allBytes, 1, iv, 0, ivSize);

            var cipherText = new byte[allBytes.Length - 1 - ivSize];
            Array.Copy(allBytes, 1 + ivSize, cipherText, 0, cipherText.Length);

            // Returns before any key is used, so every key opens an empty envelope; for this
            // reason an empty value never triggers the fallback key.
            if (cipherText.Length == 0)
            {
                return string.Empty;
            }

            var decryptor = aes.CreateDecryptor(key, iv);
            using var ms = new MemoryStream(cipherText);
            using var crypto = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var reader = new StreamReader(crypto, StrictUtf8);
            return reader.ReadToEnd();
        }

        /// <summary>HMAC-SHA-512 with explicit key; returns Base64 MAC (64-byte tag before encode).</summary>
        public string GetHmacHash(string plainText, byte[] hmacKey)
        {
            if (plainText == null)
            {
                throw new ArgumentNullException(nameof(plainText));
            }

            // An empty key is rejected explicitly; HMACSHA512 would otherwise accept it.
            if (hmacKey == null || hmacKey.Length == 0)
            {
                throw new ArgumentException("HMAC key is required.", nameof(hmacKey));
            }

            return Convert.ToBase64String(ComputeHmac(hmacKey, plainText));
        }

        /// <summary>
        /// HMAC-SHA-512 over the UTF-8 bytes of <paramref name="plainText"/>.
        /// </summary>
        private static byte[] ComputeHmac(byte[] key, string plainText)
        {
            using var hmac = new HMACSHA512(key);
            return hmac.ComputeHash(Encoding.UTF8.GetBytes(plainText));
        }

        public bool VerifyPassword(string plainText, string storedHash)
        {
            // An empty password is still hashed; only a null password is rejected.
            if (string.IsNullOrEmpty(storedHash) || plainText == null)
            {
                Log.Trace("VerifyPassword: rejected (null input)");
                return false;
            }

            byte[] expectedHash;
            try
            {
                // Lengths are not checked here; FixedTimeEquals returns false when the lengths
                // differ.
                expectedHash = Convert.FromBase64String(storedHash);
            }
            catch (FormatException)
            {
                Log.Trace("VerifyPassword: stored hash is not valid Base64");
                return false;
            }

            // Hashes are keyed only with the legacy data key; the active v1 key plays no part in
            // password checks.
            var computedHash = ComputeHmac(GetLegacyKeyMaterial(), plainText);
            var match = CryptographicOperations.FixedTimeEquals(computedHash, expectedHash);
            Log.Trace(match ? "VerifyPassword: matched legacy hash" : "VerifyPassword: no match");
            return match;
        }
    }
}
