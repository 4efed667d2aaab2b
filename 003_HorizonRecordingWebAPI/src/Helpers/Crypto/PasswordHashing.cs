/*
 * Hashes passwords with Argon2 at fixed cost settings and checks a password against either an
 * Argon2 hash or an older format handled by Encryption.VerifyPassword. NeedsRehash reports when a
 * stored hash is not argon2id, so a caller can replace it after a successful check.
 */
using Isopoh.Cryptography.Argon2;

namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    public static class PasswordHashing
    {
        /// <summary>
        /// The memory cost is in KiB: 19456 KiB is 19 MiB.
        /// </summary>
        private const int MemoryCostKiB = 19456;
        private const int TimeCost = 2;
        private const int Parallelism = 1;
        private const string Argon2idPrefix = "$argon2id$";

        public static string HashPassword(string plainText)
        {
            if (plainText == null)
            {
                throw new ArgumentNullException(nameof(plainText));
            }
            return Argon2.Hash(plainText, TimeCost, MemoryCostKiB, Parallelism);
        }

        public static bool VerifyPassword(string plainText, string? storedHash)
        {
            if (plainText == null || string.IsNullOrEmpty(storedHash)) return false;
            // Any $argon2 variant goes to Argon2.Verify, and a malformed hash that makes it throw
            // counts as a mismatch.
            if (storedHash.StartsWith("$argon2", StringComparison.Ordinal))
            {
                try
                {
                    return Argon2.Verify(storedHash, plainText);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return Encryption.VerifyPassword(plainText, storedHash);
        }

        /// <summary>
        /// Null, empty, or any prefix other than $argon2id$, including $argon2i$ and the older
        /// format, returns true.
        /// </summary>
        public static bool NeedsRehash(string? storedHash)
        {
            return string.IsNullOrEmpty(storedHash) || !storedHash.StartsWith(Argon2idPrefix, StringComparison.Ordinal);
        }
    }
}
