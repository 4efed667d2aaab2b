/*
 * Runs the cryptographic part of database setup when a node moves to a shared SQL Server or
 * PostgreSQL database, or back to SQLite. Validation checks the chosen mode and recovery password.
 * The preflight opens the target database to confirm that its key recovery wrap and password fit
 * that mode. The apply step provisions or unwraps the cluster salt, installs it through
 * EncryptionInitializer and migrates V1 secrets. Results are ActionResponses whose ErrorReason
 * also carries success messages, and the known key-recovery exceptions become localized failures.
 */
using System;
using Horizon.Recording.Common;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers.Crypto;
using Horizon.Recording.WebAPI.Localize;
using static Horizon.Recording.WebAPI.Models.ServiceSettings;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.Extensions.Localization;

namespace Horizon.Recording.WebAPI.Helpers
{
    internal static class SetupClusterKeyHelper
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger(typeof(SetupClusterKeyHelper).FullName);

        /// <summary>
        /// Only MSSQL and PostgreSQL targets need these fields, and only when a migration is due or
        /// a connection string was given. For example, PostgreSQL with neither returns false.
        /// </summary>
        internal static bool RequiresSharedDatabaseSetupFields(SetupConfiguration value, DatabaseType targetDbType, bool databaseMigrationNeeded)
        {
            if (targetDbType != DatabaseType.MSSQL && targetDbType != DatabaseType.PostgreSQL)
                return false;
            return databaseMigrationNeeded || !string.IsNullOrEmpty(value.ConnectionString);
        }

        /// <summary>
        /// Returns null when the inputs are acceptable, as ValidateClusterKeyInputs does; a
        /// non-null response is the failure to report.
        /// </summary>
        internal static ActionResponse ValidateSharedDatabaseSetupMetadata(SetupConfiguration value, IStringLocalizer<Resource> localize)
        {
            if (!value.DatabaseMode.HasValue)
            {
                return new ActionResponse
                {
                    Result = false,
                    ErrorReason = localize["SetupDatabaseModeRequired"]
                };
            }

            return ValidateClusterKeyInputs(value, localize);
        }

        /// <summary>
        /// Checks the target database without writing key material, though schema migrations run
        /// first when applySchemaMigrations is set. A SQLite target succeeds at once with a
        /// not-applicable message.
        /// </summary>
        internal static ActionResponse PreflightSharedDatabaseClusterKey(SetupConfiguration value, DatabaseType targetDbType, IStringLocalizer<Resource> localize, bool applySchemaMigrations)
        {
            if (targetDbType == DatabaseType.SQLite)
            {
                return new ActionResponse
                {
                    Result = true,
                    ErrorReason = localize["MigrationClusterKeyNotApplicable"]
                };
            }

            if (!value.DatabaseMode.HasValue)
            {
                return new ActionResponse
                {
                    Result = false,
                    ErrorReason = localize["SetupDatabaseModeRequired"]
                };
            }

            ActionResponse modeValidation = ValidateClusterKeyInputs(value, localize);
            // A non-null result is a validation failure and is returned unchanged.
            if (modeValidation != null)
                return modeValidation;

            try
            {
                // Migrations run on the same context before the key recovery settings are read
                // from it.
                using (AppDBContext cryptoContext = DBHelpers.GetMigrationDBContext(targetDbType))
                {
                    if (applySchemaMigrations)
                        cryptoContext.DoDatabaseMigration();
                    return PreflightSharedDatabaseClusterKeyOnContext(value, cryptoContext, localize);
                }
            }
            catch (IncorrectDatabaseRecoveryPasswordException ex)
            {
                return MapClusterKeyException(ex, localize);
            }
            catch (MissingKeyRecoveryWrapException ex)
            {
                return MapClusterKeyException(ex, localize);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Database recovery password preflight failed.");
                return new ActionResponse { Result = false, ErrorReason = "Database setup failed." };
            }
        }

        /// <summary>
        /// Uses a context owned by the caller and does not dispose it. NewDatabase fails if a wrap
        /// already exists. ExistingDatabase needs a wrap and proves the password by unwrapping it.
        /// NewDatabase on a database with no wrap passes without writing anything.
        /// </summary>
        internal static ActionResponse PreflightSharedDatabaseClusterKeyOnContext(SetupConfiguration value, AppDBContext cryptoContext, IStringLocalizer<Resource> localize)
        {
            try
            {
                if (value.DatabaseMode == DatabaseSetupMode.NewDatabase && KeyRecoverySettingsHelper.HasWrappedKeySalt(cryptoContext))
                {
                    Log.Warn("Setup preflight rejected: target database already has key recovery data; NewDatabase mode is not allowed.");
                    return new ActionResponse
                    {
                        Result = false,
                        ErrorReason = localize["SetupNewDatabaseRequiresExistingDatabase"]
                    };
                }

                if (value.DatabaseMode == DatabaseSetupMode.ExistingDatabase)
                {
                    if (!KeyRecoverySettingsHelper.HasWrappedKeySalt(cryptoContext))
                    {
                        Log.Warn("Setup preflight rejected: target database has no key recovery wrap for ExistingDatabase mode.");
                        return new ActionResponse
                        {
                            Result = false,
                            ErrorReason = localize["SetupMissingKeyRecoveryWrap"]
                        };
                    }

                    Log.Info("Setup preflight: validating database recovery password against existing wrap.");
                    // The unwrapped salt is discarded; only the exceptions this call may throw
                    // matter here.
                    KeyRecoverySettingsHelper.UnwrapKeySaltFromSettings(cryptoContext, value.DatabaseRecoveryPassword);
                }

                return new ActionResponse { Result = true };
            }
            catch (IncorrectDatabaseRecoveryPasswordException ex)
            {
                return MapClusterKeyException(ex, localize);
            }
            catch (MissingKeyRecoveryWrapException ex)
            {
                return MapClusterKeyException(ex, localize);
            }
        }

        /// <summary>
        /// clusterKeyChanged is always true after a fresh salt is set on a migrated new database.
        /// On the other paths it is true only if no cluster key was loaded on entry and one is
        /// loaded afterwards.
        /// </summary>
        internal static ActionResponse ApplySharedDatabaseClusterKey(SetupConfiguration value, DatabaseType targetDbType, IStringLocalizer<Resource> localize, bool databaseMigrationOccurred, out bool clusterKeyChanged)
        {
            clusterKeyChanged = false;
            if (targetDbType == DatabaseType.SQLite)
            {
                return new ActionResponse
                {
                    Result = true,
                    ErrorReason = localize["MigrationClusterKeyNotApplicable"]
                };
            }

            if (!value.DatabaseMode.HasValue)
            {
                return new ActionResponse
                {
                    Result = false,
                    ErrorReason = localize["SetupDatabaseModeRequired"]
                };
            }

            ActionResponse modeValidation = ValidateClusterKeyInputs(value, localize);
            if (modeValidation != null)
                return modeValidation;

            // Captured before any initialization, so the outcome can be compared with the state on
            // entry.
            bool wasConfiguredBeforeProvisioning = EncryptionInitializer.HasClusterKey;

            try
            {
                // A separate migration context for the target type is used for every read and
                // write of the wrap and is disposed when the block ends.
                using (AppDBContext cryptoContext = DBHelpers.GetMigrationDBContext(targetDbType))
                {
                    if (value.DatabaseMode == DatabaseSetupMode.NewDatabase && KeyRecoverySettingsHelper.HasWrappedKeySalt(cryptoContext))
                    {
                        Log.Warn("Setup rejected: target database already has key recovery data; NewDatabase mode is not allowed.");
                        return new ActionResponse
                        {
                            Result = false,
                            ErrorReason = localize["SetupNewDatabaseRequiresExistingDatabase"]
                        };
                    }

                    if (value.DatabaseMode == DatabaseSetupMode.ExistingDatabase)
                    {
                        Log.Info("Existing database: unwrapping key salt from database");
                        byte[] salt = KeyRecoverySettingsHelper.UnwrapKeySaltFromSettings(cryptoContext, value.DatabaseRecoveryPassword);
                        EncryptionInitializer.InitializeFromSalt(System.Convert.ToBase64String(salt));
                        // Runs after InitializeFromSalt, so the cluster key and its local fallback
                        // are already installed when V1 secrets are migrated.
                        V1SecretMigrationHelper.MigrateLocalSaltCiphertextToClusterKey(cryptoContext);
                        clusterKeyChanged = !wasConfiguredBeforeProvisioning && EncryptionInitializer.HasClusterKey;
                    }
                    else if (databaseMigrationOccurred)
                    {
                        Log.Info("New shared database migration: provisioning new cluster salt and re-encrypting v1 secrets.");
                        // This path needs the running EncryptionService for its active key; any
                        // other implementation is treated as not initialized.
                        if (!(Encryption.CryptoService is EncryptionService service))
                            throw new InvalidOperationException("Encryption service is not initialized.");
                        // The active V1 key is read before the new salt replaces it, because
                        // existing secrets are re-encrypted from it.
                        byte[] oldAesKeyV1 = service.ActiveAesKeyV1;
                        byte[] salt = KeyDerivation.GenerateSalt();
                        // overwriteExisting replaces any wrap the migrated database already held,
                        // so the stored wrap matches the new salt and this password.
                        KeyRecoverySettingsHelper.WriteWrappedKeySalt(cryptoContext, salt, value.DatabaseRecoveryPassword, overwriteExisting: true);
                        byte[] newAesKeyV1 = KeyDerivation.DeriveAesKey(salt);
                        // Secrets move from the old key to the new one before InitializeFromSalt
                        // switches the active service.
                        V1SecretMigrationHelper.MigrateClusterSaltCiphertextToNewClusterKey(cryptoContext, oldAesKeyV1, newAesKeyV1);
                        EncryptionInitializer.InitializeFromSalt(System.Convert.ToBase64String(salt));
                        clusterKeyChanged = true;
                    }
                    else
                    {
                        Log.Info("New database: generating cluster salt and disaster-recovery wrap");
                        // The wrap is written only when none exists. The salt used afterwards is
                        // always the one unwrapped from the database, so the stored wrap, not the
                        // salt generated here, decides the key.
                        if (!KeyRecoverySettingsHelper.HasWrappedKeySalt(cryptoContext))
                        {
                            byte[] salt = KeyDerivation.GenerateSalt();
                            KeyRecoverySettingsHelper.TryWriteWrappedKeySaltIfAbsent(cryptoContext, salt, value.DatabaseRecoveryPassword);
                        }
                        else
                        {
                            Log.Debug("Target database already has a key recovery wrap; skipping write.");
                        }
                        byte[] saltFromStore = KeyRecoverySettingsHelper.UnwrapKeySaltFromSettings(cryptoContext, value.DatabaseRecoveryPassword);
                        EncryptionInitializer.InitializeFromSalt(System.Convert.ToBase64String(saltFromStore));
                        V1SecretMigrationHelper.MigrateLocalSaltCiphertextToClusterKey(cryptoContext);
                        clusterKeyChanged = !wasConfiguredBeforeProvisioning && EncryptionInitializer.HasClusterKey;
                    }

                    // Success messages go in ErrorReason. A node that already had a cluster key
                    // and did not change it gets AlreadyConfigured; every other success gets the
                    // success message.
                    return new ActionResponse
                    {
                        Result = true,
                        ErrorReason = clusterKeyChanged
                            ? localize["MigrationClusterKeySuccess"]
                            : (wasConfiguredBeforeProvisioning ? localize["MigrationClusterKeyAlreadyConfigured"] : localize["MigrationClusterKeySuccess"])
                    };
                }
            }
            catch (IncorrectDatabaseRecoveryPasswordException ex)
            {
                return MapClusterKeyException(ex, localize);
            }
            catch (MissingKeyRecoveryWrapException ex)
            {
                return MapClusterKeyException(ex, localize);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Database setup cryptography step failed.");
                return new ActionResponse { Result = false, ErrorReason = "Database setup failed." };
            }
        }

        /// <summary>
        /// Turns the two key-recovery exceptions into localized failures; any other exception gets
        /// the generic message.
        /// </summary>
        private static ActionResponse MapClusterKeyException(Exception ex, IStringLocalizer<Resource> localize)
        {
            if (ex is IncorrectDatabaseRecoveryPasswordException)
            {
                return new ActionResponse
                {
                    Result = false,
                    ErrorReason = localize["SetupIncorrectDatabaseRecoveryPassword"]
                };
            }

            return ex is MissingKeyRecoveryWrapException
                ? new ActionResponse
                {
                    Result = false,
                    ErrorReason = localize["SetupMissingKeyRecoveryWrap"]
                }
                : new ActionResponse { Result = false, ErrorReason = "Database setup failed." };
        }

        /// <summary>
        /// Returns the node to its per-machine key when SQLite is chosen. Secrets are re-encrypted
        /// under the local key before the cluster salt is removed, because afterwards the cluster
        /// key cannot be derived; if that fails, nothing is removed and the result is a failure.
        /// </summary>
        internal static ActionResponse RevertToLocalClusterKey(IStringLocalizer<Resource> localize)
        {
            try
            {
                using (AppDBContext cryptoContext = DBHelpers.GetMigrationDBContext(DatabaseType.SQLite))
                    V1SecretMigrationHelper.MigrateClusterSaltCiphertextToLocalKey(cryptoContext);
            }
            catch (Exception ex)
            {
                // A failed migration stops the revert: the cluster salt stays, so the secrets still
                // under the cluster key remain readable.
                Log.Warn(ex, "V1 secret migration before SQLite revert failed.");
                return new ActionResponse { Result = false, ErrorReason = "Database setup failed." };
            }

            // Reached only after the migration succeeded. Initialize then reloads the cleared file
            // and, if the configuration now says SQLite, installs the local-salt key.
            Log.Info("SQLite database selected: clearing cluster salt from local keys store");
            DpapiEncryptionKeyStore.ClearClusterSalt(EncryptionKeyPaths.WindowsProtectedKeysFilePath);
            EncryptionInitializer.Initialize();
            // The revert message is returned in ErrorReason on success.
            return new ActionResponse
            {
                Result = true,
                ErrorReason = localize["MigrationClusterKeyRevertedToLocal"]
            };
        }

        /// <summary>
        /// Returns null when the inputs are valid. ExistingDatabase needs any non-blank password.
        /// NewDatabase also requires the password to pass LocalPasswordPolicy, because that
        /// password protects the new wrap. A null mode passes here, so callers check HasValue
        /// first.
        /// </summary>
        private static ActionResponse ValidateClusterKeyInputs(SetupConfiguration value, IStringLocalizer<Resource> localize)
        {
            if (value.DatabaseMode == DatabaseSetupMode.ExistingDatabase && string.IsNullOrWhiteSpace(value.DatabaseRecoveryPassword))
            {
                return new ActionResponse
                {
                    Result = false,
                    ErrorReason = localize["SetupDatabaseRecoveryPasswordRequiredForExistingDatabase"]
                };
            }

            if (value.DatabaseMode == DatabaseSetupMode.NewDatabase)
            {
                if (string.IsNullOrWhiteSpace(value.DatabaseRecoveryPassword))
                {
                    return new ActionResponse
                    {
                        Result = false,
                        ErrorReason = localize["SetupDatabaseRecoveryPasswordRequired"]
                    };
                }

                if (!LocalPasswordPolicy.IsValid(value.DatabaseRecoveryPassword))
                {
                    return new ActionResponse
                    {
                        Result = false,
                        ErrorReason = localize["SetupDatabaseRecoveryPasswordPolicy"]
                    };
                }
            }

            return null;
        }
    }
}
