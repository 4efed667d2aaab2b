/*
 * Keeps the node's key material in one file protected with DPAPI at machine scope: a JSON payload
 * holding a legacy data key, a local salt and an optional cluster salt. The constructor loads the
 * file, creating an initial payload when it is absent, and exposes the three values read-only.
 * UpdateClusterSalt and ClearClusterSalt rewrite that same file. Payloads are validated before
 * they are written or used, and every write goes through WriteProtected, which replaces the file
 * only after the new copy has its restricted ACL.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;

namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    internal sealed class DpapiEncryptionKeyStore
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger(typeof(DpapiEncryptionKeyStore).FullName);

        private readonly byte[] _legacyDataKey;
        private readonly string _localSaltBase64;
        private readonly string _clusterSaltBase64;

        /// <summary>
        /// Access checks run before the existence test, so a file the process cannot reach fails
        /// here rather than partway through a read. Only an existing file gets its ACL reapplied
        /// here; a new one already received it in WriteProtected.
        /// </summary>
        internal DpapiEncryptionKeyStore(string keysFilePath)
        {
            EnsureKeysDirectoryExists(keysFilePath);
            EnsureCurrentServiceIdentityCanAccess(keysFilePath);
            EncryptionKeysPayload payload;
            if (!File.Exists(keysFilePath))
            {
                Log.Debug("DPAPI keys file missing; generating initial local salt at {0}", keysFilePath);
                payload = EncryptionKeysPayload.CreateInitial();
                payload.ValidateOrThrow();
                WriteProtected(keysFilePath, payload);
                Log.Debug("Initial DPAPI keys written; payload Version={0}", payload.Version);
            }
            else
            {
                Log.Debug("Reading DPAPI keys from {0}", keysFilePath);
                payload = ReadProtected(keysFilePath);
                payload.ValidateOrThrow();
                Log.Trace("DPAPI keys payload Version={0} validated", payload.Version);
                ApplyRestrictedAcls(keysFilePath);
            }

            EncryptionKeyStoreBase.ApplyPayload(payload, out _legacyDataKey, out _localSaltBase64, out _clusterSaltBase64);
        }

        /// <summary>
        /// Returns a fresh instance loaded from the file just written, so the caller sees exactly
        /// what is on disk. An existing file keeps its legacy key and local salt, and only the
        /// cluster salt changes. A missing file first gets a new initial payload.
        /// </summary>
        internal static DpapiEncryptionKeyStore UpdateClusterSalt(string keysFilePath, string clusterSaltBase64)
        {
            Log.Debug("Updating cluster salt in DPAPI keys file at {0}", keysFilePath);
            EnsureKeysDirectoryExists(keysFilePath);
            EnsureCurrentServiceIdentityCanAccess(keysFilePath);
            EncryptionKeysPayload payload;
            if (File.Exists(keysFilePath))
            {
                payload = ReadProtected(keysFilePath);
                payload.ValidateOrThrow();
            }
            else
            {
                Log.Debug("keys.dat absent; creating with new LocalSalt before setting ClusterSalt");
                payload = EncryptionKeysPayload.CreateInitial();
            }

            payload.ClusterSalt = clusterSaltBase64;
            payload.ValidateOrThrow();
            WriteProtected(keysFilePath, payload);
            Log.Debug("Cluster salt written to DPAPI keys file");
            return new DpapiEncryptionKeyStore(keysFilePath);
        }

        /// <summary>
        /// Returns early when the file or its cluster salt is absent, so calling it again after a
        /// successful clear changes nothing.
        /// </summary>
        internal static void ClearClusterSalt(string keysFilePath)
        {
            if (!File.Exists(keysFilePath))
            {
                Log.Debug("ClearClusterSalt: keys file absent at {0}; nothing to clear", keysFilePath);
                return;
            }

            EnsureCurrentServiceIdentityCanAccess(keysFilePath);
            EncryptionKeysPayload payload = ReadProtected(keysFilePath);
            if (!payload.HasClusterSalt)
            {
                Log.Debug("ClearClusterSalt: cluster salt already absent at {0}", keysFilePath);
                return;
            }

            Log.Info("ClearClusterSalt: removing cluster salt from {0} (SQLite revert)", keysFilePath);
            payload.ClusterSalt = null;
            payload.ValidateOrThrow();
            WriteProtected(keysFilePath, payload);
        }

        /// <summary>
        /// Unprotect uses LocalMachine scope with no entropy, matching Protect in WriteProtected. A
        /// blob that DPAPI cannot unprotect is rethrown as InvalidOperationException, with the
        /// DPAPI exception kept as the inner exception.
        /// </summary>
        private static EncryptionKeysPayload ReadProtected(string keysFilePath)
        {
            byte[] encryptedBlob = File.ReadAllBytes(keysFilePath);
            Log.Trace("DPAPI keys file size={0} bytes", encryptedBlob.Length);
            byte[] jsonBytes;
            try
            {
                jsonBytes = ProtectedData.Unprotect(encryptedBlob, null, DataProtectionScope.LocalMachine);
            }
            catch (CryptographicException ex)
            {
                Log.Error(ex, "DPAPI Unprotect failed for {0}; keys may be from another machine or corrupted", keysFilePath);
                throw new InvalidOperationException("Unable to read encryption keys from '" + keysFilePath + "'. Restore from backup or reinstall on this machine.", ex);
            }

            string json = Encoding.UTF8.GetString(jsonBytes);
            // A JSON literal null deserializes to null and becomes an error here. Checking the
            // individual fields is left to the caller's ValidateOrThrow.
            return JsonConvert.DeserializeObject<EncryptionKeysPayload>(json)
                ?? throw new InvalidOperationException("keys file '" + keysFilePath + "' contained invalid JSON.");
        }

        private static void EnsureKeysDirectoryExists(string keysFilePath)
        {
            string? directory = Path.GetDirectoryName(keysFilePath);
            Directory.CreateDirectory(directory!);
        }

        /// <summary>
        /// The directory needs write access because WriteProtected creates a sibling file there;
        /// the existing file only needs to be readable.
        /// </summary>
        private static void EnsureCurrentServiceIdentityCanAccess(string keysFilePath)
        {
            string? directory = Path.GetDirectoryName(keysFilePath);
            Common.Bootstrap.ServerPathSecurity.EnsureCurrentProcessCanAccess(directory!, requireWrite: true);
            if (File.Exists(keysFilePath))
                Common.Bootstrap.ServerPathSecurity.EnsureCurrentProcessCanAccess(keysFilePath, requireWrite: false);
        }

        private static void ApplyRestrictedAcls(string keysFilePath)
        {
            Log.Debug("Applying restricted ACL on keys file {0} (service identity={1})", keysFilePath, TryGetCurrentIdentityName() ?? "unknown");
            Common.Bootstrap.ServerPathSecurity.RestrictFileToAdministratorsAndSystem(keysFilePath);
        }

        private static void WriteProtected(string keysFilePath, EncryptionKeysPayload payload)
        {
            EnsureKeysDirectoryExists(keysFilePath);
            string json = JsonConvert.SerializeObject(payload, Formatting.None);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
            byte[] encryptedBlob = ProtectedData.Protect(jsonBytes, null, DataProtectionScope.LocalMachine);
            // Written beside the keys file and moved over it once restricted, so a failure leaves
            // the existing file, the only copy of its salts and legacy key, as it was.
            string pendingPath = keysFilePath + ".new";
            File.WriteAllBytes(pendingPath, encryptedBlob);

            try
            {
                // If the ACL cannot be applied, the pending file is deleted on a best-effort basis
                // and the exception is rethrown, leaving keysFilePath untouched.
                ApplyRestrictedAcls(pendingPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to restrict ACLs on keys file at {0}.", pendingPath);
                TryDelete(pendingPath);
                throw;
            }
            // Overwrite is true, so the existing keys file is replaced; the restricted ACL was
            // applied to the pending file before this move.
            File.Move(pendingPath, keysFilePath, true);
        }

        /// <summary>
        /// Used only in a log message; any failure yields null, which is logged as unknown.
        /// </summary>
        private static string? TryGetCurrentIdentityName()
        {
            try
            {
                return WindowsIdentity.GetCurrent().Name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Swallows every error, so cleanup cannot replace the exception the caller is about to
        /// rethrow.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        internal byte[] LegacyDataKey => _legacyDataKey;

        internal string LocalSaltBase64 => _localSaltBase64;

        internal string ClusterSaltBase64 => _clusterSaltBase64;
    }
}
