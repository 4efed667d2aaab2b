using System;

namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    /// <summary>
    /// Key provisioning payload.
    /// Carries the local image's salt and (optionally) a cluster-shared salt.
    /// </summary>
    internal sealed class EncryptionKeysPayload
    {
        /// <summary>Schema version for the key provisioning payload.</summary>
        public const int CurrentVersion = 1;

        /// <summary>
        /// Payloads read back with a different version still pass validation; only field presence
        /// and lengths are checked.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;

        /// <summary>Base64 AES salt unique to this image, generated on first provisioning.</summary>
        public string LocalSalt { get; set; } = "";

        /// <summary>
        /// Base64 AES salt shared across all recording servers in the cluster. Null when this
        /// image is standalone.
        /// </summary>
        public string ClusterSalt { get; set; }

        /// <summary>Creates a fresh payload with a new random local salt. Used on first provisioning.</summary>
        internal static EncryptionKeysPayload CreateInitial()
        {
            // The salt is 32 random bytes, so its Base64 form is 44 characters.
            var localSalt = KeyDerivation.GenerateSalt();

            return new EncryptionKeysPayload
            {
                Version = CurrentVersion,
                LocalSalt = Convert.ToBase64String(localSalt),
                ClusterSalt = null,
            };
        }

        /// <summary>True if a cluster salt is present (this image is a cluster member).</summary>
        internal bool HasClusterSalt => !string.IsNullOrEmpty(ClusterSalt);

        /// <summary>Validates required fields and lengths; throws <see cref="InvalidOperationException"/> if malformed.</summary>
        internal void ValidateOrThrow()
        {
            // An empty local salt is rejected here rather than failing later inside key
            // derivation.
            if (string.IsNullOrEmpty(LocalSalt))
            {
                throw new InvalidOperationException("keys payload: LocalSalt is required.");
            }

            // Malformed Base64 throws FormatException, not InvalidOperationException, so callers
            // see either type.
            var localBytes = Convert.FromBase64String(LocalSalt);
            if (localBytes.Length != KeyDerivation.SaltLength)
            {
                throw new InvalidOperationException($"keys payload: LocalSalt must decode to {KeyDerivation.SaltLength} bytes.");
            }

            // An empty cluster salt is treated like null, meaning a standalone image.
            if (!string.IsNullOrEmpty(ClusterSalt))
            {
                var clusterBytes = Convert.FromBase64String(ClusterSalt);
                if (clusterBytes.Length != KeyDerivation.SaltLength)
                {
                    throw new InvalidOperationException($"keys payload: ClusterSalt must decode to {KeyDerivation.SaltLength} bytes.");
                }
            }
        }
    }
}
