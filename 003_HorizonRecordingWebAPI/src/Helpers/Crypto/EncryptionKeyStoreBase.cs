using Horizon.Recording.Common.Bootstrap;

namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    /// <summary>Shared helpers for key stores that load an <see cref="EncryptionKeysPayload"/>.</summary>
    internal static class EncryptionKeyStoreBase
    {
        /// <summary>
        /// Validates the payload and hands back the legacy data key together with the stored
        /// local and cluster salts.
        /// </summary>
        internal static void ApplyPayload(EncryptionKeysPayload payload, out byte[] legacyDataKey, out string localSaltBase64, out string clusterSaltBase64)
        {
            // Validation runs first so that none of the out values is assigned from a malformed
            // payload.
            payload.ValidateOrThrow();
            // The legacy key is the same for every payload; only the salts come from the stored
            // payload.
            legacyDataKey = LegacyKeyMaterial.LegacyKeyBytes;
            localSaltBase64 = payload.LocalSalt;
            clusterSaltBase64 = payload.ClusterSalt;
        }
    }
}
