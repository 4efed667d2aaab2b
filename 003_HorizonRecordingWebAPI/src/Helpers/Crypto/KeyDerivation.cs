using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Horizon.Recording.Common;
using Microsoft.EntityFrameworkCore;
using NLog;

namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    /// <summary>
    /// HKDF-SHA-512 helpers for deriving the active AES key from a per-image salt
    /// (see <see cref="EncryptionKeysPayload"/>).
    /// </summary>
    public static class KeyDerivation
    {
        /// <summary>Length in bytes of every salt this service produces.</summary>
        public const int SaltLength = 32;

        /// <summary>Length in bytes of every AES key this service derives.</summary>
        public const int AesKeyLength = 32;

        /// <summary>
        /// Changing this string changes every derived key and makes all existing v1 ciphertext
        /// unreadable.
        /// </summary>
        private static readonly byte[] AesInfo = Encoding.UTF8.GetBytes("horizon-aes-v1");

        /// <summary>
        /// Derives a 32-byte AES key from the supplied salt using a fixed HKDF info string.
        /// </summary>
        public static byte[] DeriveAesKey(byte[] keySalt)
        {
            if (keySalt == null || keySalt.Length != SaltLength)
            {
                throw new ArgumentException($"Key salt must be exactly {SaltLength} bytes.", nameof(keySalt));
            }

            // The salt is used as HKDF input key material with no separate HKDF salt, so the key
            // depends only on these 32 bytes.
            var prk = HKDF.Extract(HashAlgorithmName.SHA512, keySalt);
            // AesKeyLength is 32 bytes, which gives AES-256.
            return HKDF.Expand(HashAlgorithmName.SHA512, prk, AesKeyLength, AesInfo);
        }

        /// <summary>Generates a fresh random 32-byte salt using the CSPRNG.</summary>
        public static byte[] GenerateSalt()
        {
            var salt = new byte[SaltLength];
            RandomNumberGenerator.Fill(salt);
            return salt;
        }
    }

    /// <summary>Thrown when the database recovery password cannot unwrap the stored key salt.</summary>
    public sealed class IncorrectDatabaseRecoveryPasswordException : InvalidOperationException
    {
        public IncorrectDatabaseRecoveryPasswordException()
            : base("The database recovery password is incorrect.") { }
    }

    /// <summary>Thrown when downloading a database that has no recovery data.</summary>
    public sealed class MissingKeyRecoveryWrapException : InvalidOperationException
    {
        public MissingKeyRecoveryWrapException()
            : base("This database does not include recovery data.") { }
    }

    /// <summary>Reads and manages the key-recovery wrap stored on the service settings row.</summary>
    public static class KeyRecoverySettingsHelper
    {
        private static readonly Logger Log = LogManager.GetLogger(typeof(KeyRecoverySettingsHelper).FullName);

        /// <summary>True when a current-format key recovery wrap is present on the settings row.</summary>
        private static bool RowHasKeyRecoveryWrap(DB.ServiceSettings row)
            => row.KeyRecoveryKdfSalt is { Length: KeySaltRecovery.KdfSaltLength }
                && !string.IsNullOrEmpty(row.KeyRecoveryWrappedSalt);

        /// <summary>True when the settings row has a current-format key recovery wrap for database download.</summary>
        public static bool HasWrappedKeySalt(DB.AppDBContext context)
        {
            // The row is read without tracking because this method only reads.
            var row = context.ServiceSettings.AsNoTracking().FirstOrDefault();
            return row != null && RowHasKeyRecoveryWrap(row);
        }

        /// <summary>
        /// If no key-recovery wrap exists yet, wraps <paramref name="keySalt"/> with the supplied
        /// <paramref name="databaseRecoveryPassword"/>. Does nothing when a wrap already exists.
        /// </summary>
        public static void TryWriteWrappedKeySaltIfAbsent(DB.AppDBContext context, byte[] keySalt, string databaseRecoveryPassword)
            => WriteWrappedKeySalt(context, keySalt, databaseRecoveryPassword, overwriteExisting: false);

        /// <summary>
        /// Wraps <paramref name="keySalt"/> with <paramref name="databaseRecoveryPassword"/> and
        /// stores the result on the settings row. When <paramref name="overwriteExisting"/> is false
        /// and a wrap is already present, the call is a no-op.
        /// </summary>
        public static void WriteWrappedKeySalt(DB.AppDBContext context, byte[] keySalt, string databaseRecoveryPassword, bool overwriteExisting = true)
        {
            if (string.IsNullOrEmpty(databaseRecoveryPassword))
            {
                throw new ArgumentException("Database recovery password is required to protect the key salt.", nameof(databaseRecoveryPassword));
            }

            // The policy check happens before the row lookup, so a weak password fails even when a
            // wrap already exists.
            if (!LocalPasswordPolicy.IsValid(databaseRecoveryPassword))
            {
                throw new ArgumentException("Database recovery password does not meet password policy requirements.", nameof(databaseRecoveryPassword));
            }

            // This row is tracked so that SaveChanges below persists the new wrap.
            var row = context.ServiceSettings.FirstOrDefault()
                ?? throw new InvalidOperationException("ServiceSettings row is missing.");

            if (RowHasKeyRecoveryWrap(row) && !overwriteExisting)
            {
                Log.Debug("Key recovery wrap already present; skipping write.");
                return;
            }

            // A fresh KDF salt is generated on every write, so rewrapping with the same password
            // still changes both stored fields.
            var (kdfSalt, wrappedSalt) = KeySaltRecovery.WrapKeySalt(keySalt, databaseRecoveryPassword);
            row.KeyRecoveryKdfSalt = kdfSalt;
            row.KeyRecoveryWrappedSalt = wrappedSalt;
            // New writes are always version 2, AES-GCM.
            row.KeyRecoveryVersion = KeySaltRecovery.CurrentVersion;
            context.SaveChanges();
            Log.Info("Key salt wrapped for database recovery (KeyRecoveryVersion={0}, overwrite={1}).",
                KeySaltRecovery.CurrentVersion, overwriteExisting);
        }

        /// <summary>
        /// Unwraps the key salt from the settings row using the supplied database recovery password.
        /// </summary>
        /// <exception cref="MissingKeyRecoveryWrapException">No key-recovery wrap is present on the row.</exception>
        /// <exception cref="IncorrectDatabaseRecoveryPasswordException">The password did not unwrap the salt.</exception>
        public static byte[] UnwrapKeySaltFromSettings(DB.AppDBContext context, string databaseRecoveryPassword)
        {
            var row = context.ServiceSettings.AsNoTracking().FirstOrDefault()
                ?? throw new InvalidOperationException("ServiceSettings row is missing.");

            if (!RowHasKeyRecoveryWrap(row))
            {
                throw new MissingKeyRecoveryWrapException();
            }

            Log.Debug("Unwrapping key salt from ServiceSettings (KeyRecoveryVersion={0}).", row.KeyRecoveryVersion);
            // The row check above ensures the wrapped salt is non-empty, which justifies the
            // null-forgiving operator.
            var keySalt = KeySaltRecovery.UnwrapKeySalt(
                databaseRecoveryPassword,
                row.KeyRecoveryKdfSalt,
                row.KeyRecoveryWrappedSalt!,
                row.KeyRecoveryVersion);
            Log.Trace("Key salt recovered from ServiceSettings using database recovery password.");
            return keySalt;
        }
    }

    /// <summary>
    /// Recovery wrap for the v1 AES key salt. Uses its own PBKDF payload so it does not depend
    /// on <see cref="EncryptionService"/> or the local/cluster cipher envelopes.
    /// </summary>
    public static class KeySaltRecovery
    {
        private static readonly Logger Log = LogManager.GetLogger(typeof(KeySaltRecovery).FullName);

        /// <summary>CBC-wrapped rows written before AES-GCM was added.</summary>
        public const int LegacyVersion = 1;

        /// <summary>AES-GCM wrapped rows.</summary>
        public const int CurrentVersion = 2;

        public const int KdfSaltLength = 32;
        public const int RecoveryKeyLength = 32;
        /// <summary>
        /// Changing the iteration count, hash or key length breaks unwrapping of every stored row,
        /// because none of these parameters is stored with the wrap.
        /// </summary>
        public const int Pbkdf2Iterations = 100_000;

        private const int AesGcmNonceLength = 12;
        private const int AesGcmTagLength = 16;

        private const byte V1CbcEnvelopeVersion = 1;
        private const int AesKeySizeBits = 256;

        /// <summary>
        /// Derives a 32-byte recovery key from the database recovery password and per-payload KDF salt.
        /// </summary>
        public static byte[] DeriveRecoveryKey(string databaseRecoveryPassword, byte[] kdfSalt)
        {
            if (string.IsNullOrEmpty(databaseRecoveryPassword))
            {
                throw new ArgumentException("Database recovery password is required.", nameof(databaseRecoveryPassword));
            }

            if (kdfSalt == null || kdfSalt.Length != KdfSaltLength)
            {
                throw new ArgumentException($"KDF salt must be {KdfSaltLength} bytes.", nameof(kdfSalt));
            }

            return Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(databaseRecoveryPassword),
                kdfSalt,
                Pbkdf2Iterations,
                HashAlgorithmName.SHA512,
                RecoveryKeyLength);
        }

        /// <summary>Generates a fresh random KDF salt for password-protected SaltRecovery payloads.</summary>
        public static byte[] GenerateKdfSalt()
        {
            var salt = new byte[KdfSaltLength];
            RandomNumberGenerator.Fill(salt);
            return salt;
        }

        /// <summary>
        /// Wraps the raw key salt (32 bytes) with AES-GCM using a key derived from the database
        /// recovery password. Returns the generated KDF salt and Base64 wrapped material.
        /// </summary>
        public static (byte[] KdfSalt, string WrappedBase64) WrapKeySalt(byte[] keySalt, string databaseRecoveryPassword)
        {
            // A key salt is checked against the KDF salt length; both lengths are 32 bytes, the
            // same as KeyDerivation.SaltLength.
            if (keySalt == null || keySalt.Length != KeySaltRecovery.KdfSaltLength)
            {
                throw new ArgumentException($"Key salt must be {KeySaltRecovery.KdfSaltLength} bytes.", nameof(keySalt));
            }

            if (!LocalPasswordPolicy.IsValid(databaseRecoveryPassword))
            {
                throw new ArgumentException("Database recovery password does not meet password policy requirements.", nameof(databaseRecoveryPassword));
            }

            var kdfSalt = KeySaltRecovery.GenerateKdfSalt();
            var recoveryKey = KeySaltRecovery.DeriveRecoveryKey(databaseRecoveryPassword, kdfSalt);
            var wrapped = EncryptV2AesGcm(keySalt, recoveryKey);
            Log.Debug("Key salt wrapped for database recovery (KeyRecoveryVersion={0}).", KeySaltRecovery.CurrentVersion);
            return (kdfSalt, wrapped);
        }

        /// <summary>
        /// Unwraps the key salt using the supplied password and stored KDF salt.
        /// <paramref name="keyRecoveryVersion"/> must match the version that wrapped the salt:
        /// v1 uses the legacy CBC envelope, v2 uses AES-GCM.
        /// </summary>
        public static byte[] UnwrapKeySalt(string databaseRecoveryPassword, byte[] kdfSalt, string wrappedKeySaltBase64, int keyRecoveryVersion)
        {
            if (string.IsNullOrWhiteSpace(wrappedKeySaltBase64))
            {
                throw new ArgumentException("Wrapped key salt is required.", nameof(wrappedKeySaltBase64));
            }

            try
            {
                var recoveryKey = DeriveRecoveryKey(databaseRecoveryPassword, kdfSalt);
                // Zero or a negative version is read as the legacy CBC format, which covers rows
                // with no stored version.
                var version = keyRecoveryVersion <= 0 ? LegacyVersion : keyRecoveryVersion;
                Log.Debug("Unwrapping key salt (KeyRecoveryVersion={0}).", version);

                var derived = version switch
                {
                    LegacyVersion => UnwrapV1Cbc(recoveryKey, wrappedKeySaltBase64),
                    CurrentVersion => DecryptV2AesGcm(wrappedKeySaltBase64, recoveryKey),
                    _ => throw new InvalidOperationException($"Unsupported key recovery version {keyRecoveryVersion}.")
                };

                // With CBC a wrong password can pass padding and yield bytes; a length other than
                // 32 is treated as a wrong password.
                if (derived.Length != KeySaltRecovery.KdfSaltLength)
                {
                    Log.Debug("Key salt unwrap failed (KeyRecoveryVersion={0}): derived salt length invalid.", version);
                    throw new IncorrectDatabaseRecoveryPasswordException();
                }

                Log.Trace("Key salt unwrap succeeded (KeyRecoveryVersion={0}).", version);
                return derived;
            }
            catch (CryptographicException ex)
            {
                Log.Debug(ex, "Key salt unwrap failed (KeyRecoveryVersion={0}): authentication or format error.", keyRecoveryVersion);
                throw new IncorrectDatabaseRecoveryPasswordException();
            }
            catch (FormatException ex)
            {
                Log.Debug(ex, "Key salt unwrap failed (KeyRecoveryVersion={0}): invalid wrapped format.", keyRecoveryVersion);
                throw new IncorrectDatabaseRecoveryPasswordException();
            }
        }

        /// <summary>Legacy CBC wrap (KeyRecoveryVersion 1).</summary>
        internal static (byte[] KdfSalt, string WrappedBase64) WrapKeySaltVersion1(byte[] keySalt, string databaseRecoveryPassword)
        {
            if (keySalt == null || keySalt.Length != KeySaltRecovery.KdfSaltLength)
            {
                throw new ArgumentException($"Key salt must be {KeySaltRecovery.KdfSaltLength} bytes.", nameof(keySalt));
            }

            var kdfSalt = KeySaltRecovery.GenerateKdfSalt();
            var recoveryKey = KeySaltRecovery.DeriveRecoveryKey(databaseRecoveryPassword, kdfSalt);
            var keySaltBase64 = Convert.ToBase64String(keySalt);
            var wrapped = EncryptV1Cbc(keySaltBase64, recoveryKey);
            return (kdfSalt, wrapped);
        }

        /// <summary>
        /// The 12-byte nonce is random per wrap; the output is nonce(12) || cipher(32) || tag(16),
        /// 60 bytes in total for a salt.
        /// </summary>
        private static string EncryptV2AesGcm(byte[] plaintext, byte[] key)
        {
            var nonce = new byte[AesGcmNonceLength];
            RandomNumberGenerator.Fill(nonce);

            var cipher = new byte[plaintext.Length];
            var tag = new byte[AesGcmTagLength];
            using var aesGcm = new AesGcm(key, AesGcmTagLength);
            aesGcm.Encrypt(nonce, plaintext, cipher, tag);

            var combined = new byte[nonce.Length + cipher.Length + tag.Length];
            Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
            Buffer.BlockCopy(cipher, 0, combined, nonce.Length, cipher.Length);
            Buffer.BlockCopy(tag, 0, combined, nonce.Length + cipher.Length, tag.Length);
            return Convert.ToBase64String(combined);
        }

        private static byte[] DecryptV2AesGcm(string wrappedBase64, byte[] key)
        {
            var combined = Convert.FromBase64String(wrappedBase64);
            // The minimum is 12 + 32 + 16 = 60 bytes, and the check below requires exactly that
            // length.
            const int minLength = AesGcmNonceLength + KeySaltRecovery.KdfSaltLength + AesGcmTagLength;
            if (combined.Length < minLength)
            {
                throw new CryptographicException("Invalid wrapped key salt length.");
            }

            var cipherLength = combined.Length - AesGcmTagLength;
            var plainLength = cipherLength - AesGcmNonceLength;
            if (plainLength != KeySaltRecovery.KdfSaltLength)
            {
                throw new CryptographicException("Invalid wrapped key salt length.");
            }

            var nonce = combined.AsSpan(0, AesGcmNonceLength);
            var cipher = combined.AsSpan(AesGcmNonceLength, plainLength);
            var tag = combined.AsSpan(cipherLength, AesGcmTagLength);
            var plaintext = new byte[plainLength];

            using var aesGcm = new AesGcm(key, AesGcmTagLength);
            // Throws CryptographicException when the tag does not verify, which is how a wrong
            // password is detected.
            aesGcm.Decrypt(nonce, cipher, tag, plaintext);
            return plaintext;
        }

        /// <summary>Legacy wrap format (pre-AES-GCM recovery rows only).</summary>
        private static byte[] UnwrapV1Cbc(byte[] recoveryKey, string wrappedKeySaltBase64)
        {
            var cipherTextBase64 = DecryptV1Cbc(wrappedKeySaltBase64, recoveryKey);
            return Convert.FromBase64String(cipherTextBase64);
        }

        private static string EncryptV1Cbc(string plainText, byte[] key)
        {
            using var aes = Aes.Create();
            aes.KeySize = AesKeySizeBits;
            aes.GenerateIV();
            aes.Mode = CipherMode.CBC;
            aes.Key = key;
            var iv = aes.IV;
            if (string.IsNullOrEmpty(plainText))
            {
                var emptyEnvelope = new byte[1 + iv.Length];
                emptyEnvelope[0] = V1CbcEnvelopeVersion;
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
            allBytes[0] = V1CbcEnvelopeVersion;
            Array.Copy(iv, 0, allBytes, 1, iv.Length);
            Array.Copy(cipherText, 0, allBytes, 1 + iv.Length, cipherText.Length);
            return Convert.ToBase64String(allBytes);
        }

        private static string DecryptV1Cbc(string cipherText, byte[] key)
        {
            var allBytes = Convert.FromBase64String(cipherText);
            // Requires the 0x01 version byte and a 16-byte IV, so at least 17 bytes.
            if (allBytes.Length < 17 || allBytes[0] != V1CbcEnvelopeVersion)
            {
                throw new CryptographicException("Invalid wrapped key salt format.");
            }

            using var aes = Aes.Create();
            aes.KeySize = AesKeySizeBits;
            aes.Mode = CipherMode.CBC;
            aes.Key = key;
            var ivSize = aes.BlockSize / 8;

            var iv = new byte[ivSize];
            Array.Copy(allBytes, 1, iv, 0, ivSize);

            var cipherPayload = new byte[allBytes.Length - 1 - ivSize];
            Array.Copy(allBytes, 1 + ivSize, cipherPayload, 0, cipherPayload.Length);

            var decryptor = aes.CreateDecryptor(key, iv);
            using var ms = new MemoryStream(cipherPayload);
            using var crypto = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var reader = new StreamReader(crypto);
            return reader.ReadToEnd();
        }
    }
}
