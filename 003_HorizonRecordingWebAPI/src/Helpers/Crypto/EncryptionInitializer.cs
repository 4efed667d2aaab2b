/*
 * Builds the process-wide encryption service from stored key material and remembers which salt it
 * used. Each initialize path derives a V1 AES key from a salt. SetFromStore then installs a new
 * EncryptionService through Encryption.SetService and records the salt; in cluster mode the
 * local-salt key is also passed as a fallback. Initialize reads the DPAPI store and picks cluster
 * or local mode, InitializeFromSalt first saves a given cluster salt, and legacy-only mode is used
 * until a cluster key is provisioned.
 */
using System;

namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    public static class EncryptionInitializer
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger(typeof(EncryptionInitializer).FullName);

        private static string _keySaltBase64 = "";
        private static string _clusterSaltBase64 = "";

        internal static bool? TestHasClusterKeyOverride { get; set; }

        public static string KeySaltBase64 => _keySaltBase64;

        /// <summary>
        /// True only when the last SetFromStore ran in cluster mode with a non-empty salt, unless a
        /// test override is set.
        /// </summary>
        public static bool HasClusterKey => TestHasClusterKeyOverride ?? !string.IsNullOrEmpty(_clusterSaltBase64);

        public static void InitializeLegacyOnly()
        {
            Log.Warn("Initializing encryption in legacy-only mode pending cluster key provisioning");
            byte[] legacyKey = Common.Bootstrap.LegacyKeyMaterial.LegacyKeyBytes;
            byte[] emptySalt = new byte[32];
            byte[] legacyAesKeyV1 = KeyDerivation.DeriveAesKey(emptySalt);
            // An empty salt string with isCluster false leaves HasClusterKey false until a cluster
            // salt is installed.
            SetFromStore(legacyKey, legacyAesKeyV1, string.Empty, false);
        }

        public static void Initialize()
        {
            string keysFilePath = EncryptionKeyPaths.WindowsProtectedKeysFilePath;
            Log.Debug("Initializing encryption from DPAPI store: {0}", keysFilePath);
            var store = new DpapiEncryptionKeyStore(keysFilePath);

            // Called without a context, so the mode comes from the configured database type or the
            // test override.
            bool isSharedDatabase = ClusterKeyProvisioningHelper.IsSharedDatabase();
            if (isSharedDatabase)
            {
                // For a shared database the local salt is never used as the main key; without a
                // stored cluster salt the node stays in legacy-only mode.
                if (store.ClusterSaltBase64 == null)
                {
                    Log.Warn("Shared database mode but keys.dat has no cluster salt; falling back to legacy-only mode pending provisioning.");
                    InitializeLegacyOnly();
                    return;
                }

                byte[] clusterAesKeyV1 = KeyDerivation.DeriveAesKey(Convert.FromBase64String(store.ClusterSaltBase64));
                byte[] localAesKeyFallback = KeyDerivation.DeriveAesKey(Convert.FromBase64String(store.LocalSaltBase64));
                SetFromStore(store.LegacyDataKey, clusterAesKeyV1, store.ClusterSaltBase64, true, localAesKeyFallback);
            }
            else
            {
                byte[] localAesKeyV1 = KeyDerivation.DeriveAesKey(Convert.FromBase64String(store.LocalSaltBase64));
                SetFromStore(store.LegacyDataKey, localAesKeyV1, store.LocalSaltBase64, false);
            }

            Log.Debug("Encryption facade initialized");
        }

        public static void InitializeFromSalt(string clusterSaltBase64)
        {
            if (string.IsNullOrWhiteSpace(clusterSaltBase64))
                throw new ArgumentException("Cluster salt is required.", nameof(clusterSaltBase64));

            string keysFilePath = EncryptionKeyPaths.WindowsProtectedKeysFilePath;
            Log.Debug("Writing cluster salt to DPAPI store: {0}", keysFilePath);
            // The salt is written to the keys file before the service is replaced, so a failed
            // write leaves the current service in place.
            var store = DpapiEncryptionKeyStore.UpdateClusterSalt(keysFilePath, clusterSaltBase64);

            byte[] clusterAesKeyV1 = KeyDerivation.DeriveAesKey(Convert.FromBase64String(clusterSaltBase64));
            byte[] localAesKeyFallback = KeyDerivation.DeriveAesKey(Convert.FromBase64String(store.LocalSaltBase64));

            SetFromStore(store.LegacyDataKey, clusterAesKeyV1, clusterSaltBase64, true, localAesKeyFallback);
            Log.Debug("Encryption facade initialized from cluster salt");
        }

        public static void InitializeForUnitTests()
        {
            Log.Debug("Initializing encryption for unit tests");
            byte[] testSalt = new byte[32];
            // The salt bytes are 0, 1, … 31 because the array has 32 entries, giving the same key
            // on every test run.
            for (int i = 0; i < testSalt.Length; i++)
                testSalt[i] = (byte)(i % 256);

            byte[] testAesKeyV1 = KeyDerivation.DeriveAesKey(testSalt);
            byte[] legacyKey = Common.Bootstrap.LegacyKeyMaterial.LegacyKeyBytes;

            SetFromStore(legacyKey, testAesKeyV1, Convert.ToBase64String(testSalt), false);
            Log.Trace("Unit test encryption facade ready");
        }

        private static void SetFromStore(byte[] legacyKey, byte[] aesKeyV1, string saltBase64, bool isCluster, byte[] localAesKeyFallback = null)
        {
            // The fallback is passed only in cluster mode; local and legacy modes get null even if
            // a fallback was supplied.
            var service = new EncryptionService(legacyKey, aesKeyV1, isCluster ? localAesKeyFallback : null);
            Encryption.SetService(service);
            _keySaltBase64 = saltBase64;
            _clusterSaltBase64 = isCluster ? saltBase64 : "";
        }
    }
}
