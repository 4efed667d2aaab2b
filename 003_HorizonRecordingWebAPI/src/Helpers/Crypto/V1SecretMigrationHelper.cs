/*
 * Moves v1-encrypted secrets stored in the database from one AES key to another: the LDAP bind
 * password inside the settings JSON and each token's UserJWT. Three entry points each choose a
 * direction (local to cluster, cluster to local, or one cluster key to another) and pass a field
 * migrator to MigrateSecrets, which applies it to every field and saves once if anything changed.
 * Each migrator skips a field that already decrypts under the target key or under neither key, so
 * a second run changes nothing. Local and cluster AES keys are derived from salts in the
 * DPAPI-protected keys file.
 */
using System;
using System.IO;
using System.Linq;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Models;
using Newtonsoft.Json;
using NLog;

namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    /// <summary>
    /// Re-encrypts v1 secrets between the LocalSalt key (keys.dat) and cluster keys.
    /// </summary>
    internal static class V1SecretMigrationHelper
    {
        private static readonly Logger Log = LogManager.GetLogger(typeof(V1SecretMigrationHelper).FullName);

        /// <summary>
        /// Returns the new ciphertext, or null to leave the field unchanged.
        /// </summary>
        private delegate string? FieldMigrator(EncryptionService service, byte[] localAesKey, string cipherText);

        internal static bool MigrateLocalSaltCiphertextToClusterKey(AppDBContext context)
        {
            // Needs an active cluster key, since MigrateLocalToClusterField encrypts with the
            // service's active key.
            if (!EncryptionInitializer.HasClusterKey) return false;
            if (Encryption.CryptoService is not EncryptionService service) return false;
            byte[]? localKey = TryLoadLocalSaltAesKey();
            if (localKey == null) return false;
            return MigrateSecrets(context, service, localKey, MigrateLocalToClusterField, "cluster key");
        }

        internal static bool MigrateClusterSaltCiphertextToLocalKey(AppDBContext context)
        {
            if (Encryption.CryptoService is not EncryptionService service) return false;
            // Prefers the cluster salt from the keys file; if there is none and a cluster key is
            // active, the service's active AES key serves as the source.
            byte[]? clusterKey = TryLoadClusterSaltAesKey() ?? (EncryptionInitializer.HasClusterKey ? service.ActiveAesKeyV1 : null);
            if (clusterKey == null) return false;
            byte[]? localKey = TryLoadLocalSaltAesKey();
            if (localKey == null) return false;
            // The lambda captures clusterKey to fit the three-key migrator into the FieldMigrator
            // shape.
            return MigrateSecrets(context, service, localKey,
                (svc, local, cipher) => MigrateClusterToLocalField(svc, clusterKey, local, cipher),
                "LocalSalt key");
        }

        internal static bool MigrateClusterSaltCiphertextToNewClusterKey(AppDBContext context, byte[] sourceAesKey, byte[] targetAesKey)
        {
            if (Encryption.CryptoService is not EncryptionService service) return false;
            // targetAesKey fills the delegate's local-key slot, which this migrator ignores in
            // favour of its captured keys.
            return MigrateSecrets(context, service, targetAesKey,
                (svc, _, cipher) => MigrateBetweenClusterKeysField(svc, sourceAesKey, targetAesKey, cipher),
                "new cluster key");
        }

        /// <summary>
        /// For example, ciphertext that already decrypts with the target key returns null; one
        /// readable only with the source key returns new target ciphertext; one readable with
        /// neither returns null and stays as it is.
        /// </summary>
        private static string? MigrateBetweenClusterKeysField(EncryptionService service, byte[] sourceAesKey, byte[] targetAesKey, string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return null;
            if (service.TryDecryptV1(cipherText, targetAesKey, out _)) return null;
            if (!service.TryDecryptV1(cipherText, sourceAesKey, out string plain)) return null;
            return service.EncryptV1WithKey(plain, targetAesKey);
        }

        private static bool MigrateSecrets(
            AppDBContext context,
            EncryptionService service,
            byte[] localAesKey,
            FieldMigrator tryMigrateField,
            string targetKeyLabel)
        {
            bool changed = false;

            // Only the first settings row is read.
            DB.ServiceSettings? settings = context.ServiceSettings.FirstOrDefault();
            if (settings != null && !string.IsNullOrEmpty(settings.ServiceConfigJson))
            {
                DBServiceSettings? config = JsonConvert.DeserializeObject<DBServiceSettings>(settings.ServiceConfigJson);
                if (config?.LDAPConfig != null)
                {
                    string? cipher = config.LDAPConfig.EncryptedPassword;
                    // A null password reaches the migrator and comes back as null through its
                    // IsNullOrEmpty check.
                    string? migrated = tryMigrateField(service, localAesKey, cipher!);
                    if (migrated != null)
                    {
                        config.LDAPConfig.EncryptedPassword = migrated;
                        // The whole config is serialized again with indentation, so the row's JSON
                        // formatting can change along with the password.
                        settings.ServiceConfigJson = JsonConvert.SerializeObject(config, Formatting.Indented);
                        changed = true;
                        Log.Info("V1 secret migration: re-encrypted LDAP bind password with {0}.", targetKeyLabel);
                    }
                }
            }

            // Every token row is loaded; a null or empty UserJWT passes through as no change.
            foreach (TokenObject token in context.AuthTokens.ToList())
            {
                string? migrated = tryMigrateField(service, localAesKey, token.UserJWT!);
                if (migrated != null)
                {
                    token.UserJWT = migrated;
                    changed = true;
                }
            }

            // One SaveChanges stores both the settings JSON and all token edits.
            if (changed)
            {
                context.SaveChanges();
                Log.Info("V1 secret migration: persisted {0} ciphertext to the database.", targetKeyLabel);
            }

            return changed;
        }

        private static string? MigrateLocalToClusterField(EncryptionService service, byte[] localAesKey, string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return null;
            // Unlike the other two migrators, this one encrypts through
            // EncryptStringToBase64String rather than with an explicit key.
            if (service.TryDecryptV1(cipherText, service.ActiveAesKeyV1, out _)) return null;
            if (!service.TryDecryptV1(cipherText, localAesKey, out string plain)) return null;
            return service.EncryptStringToBase64String(plain);
        }

        private static string? MigrateClusterToLocalField(
            EncryptionService service,
            byte[] clusterAesKey,
            byte[] localAesKey,
            string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return null;
            if (service.TryDecryptV1(cipherText, localAesKey, out _)) return null;
            if (!service.TryDecryptV1(cipherText, clusterAesKey, out string plain)) return null;
            return service.EncryptV1WithKey(plain, localAesKey);
        }

        /// <summary>
        /// A failure reading the keys file is logged and treated as no key, which makes the entry
        /// points return false.
        /// </summary>
        private static byte[]? TryLoadLocalSaltAesKey()
        {
            try
            {
                return TryLoadSaltAesKey(store => store.LocalSaltBase64);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "V1 secret migration: could not load LocalSalt from keys.dat.");
                return null;
            }
        }

        private static byte[]? TryLoadClusterSaltAesKey()
        {
            try
            {
                return TryLoadSaltAesKey(store => store.ClusterSaltBase64);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "V1 secret migration: could not load ClusterSalt from keys.dat.");
                return null;
            }
        }

        /// <summary>
        /// Returns null when the file is missing or the chosen salt is empty; otherwise the base64
        /// salt is decoded and passed through KeyDerivation.DeriveAesKey.
        /// </summary>
        private static byte[]? TryLoadSaltAesKey(Func<DpapiEncryptionKeyStore, string?> getSaltBase64)
        {
            string keysPath = EncryptionKeyPaths.WindowsProtectedKeysFilePath;
            if (!File.Exists(keysPath)) return null;
            DpapiEncryptionKeyStore store = new DpapiEncryptionKeyStore(keysPath);
            string? saltBase64 = getSaltBase64(store);
            if (string.IsNullOrEmpty(saltBase64)) return null;
            return KeyDerivation.DeriveAesKey(Convert.FromBase64String(saltBase64));
        }
    }
}
