/*
 * Gives this server its cluster encryption key at startup from the recovery password in a
 * bootstrap credential file. TryProvisionFromBootstrap opens a database context, applies
 * migrations when the database is shared, then calls ProvisionCore, turning a wrong recovery
 * password into an InvalidOperationException with guidance and rethrowing other failures after
 * logging them. ProvisionCore returns at once when provisioning is not required, and returns with
 * a warning when the bootstrap file or its password is missing. Otherwise it creates a wrapped
 * salt on the first server or reuses the stored one, unwraps it, initializes encryption, seeds the
 * database, deletes the bootstrap file and moves old ciphertext to the cluster key.
 */
using Horizon.Recording.Common;
using Horizon.Recording.Common.Bootstrap;
using Horizon.Recording.WebAPI.DB;

namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    internal static class StartupProvisioner
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger(typeof(StartupProvisioner).FullName);

        internal static void TryProvisionFromBootstrap()
        {
            try
            {
                using AppDBContext context = DBHelpers.GetDBContext();
                // Migrations run only for a shared database, and before ProvisionCore reads the
                // settings.
                if (ClusterKeyProvisioningHelper.IsSharedDatabase(context) && DBHelpers.DoDatabaseMigrations(context.Database))
                {
                    Log.Info("Startup provisioning: applied pending database migrations.");
                }
                ProvisionCore(context);
            }
            catch (IncorrectDatabaseRecoveryPasswordException ex)
            {
                string msg = "Startup provisioning failed: the recovery password entered during installation does not match the one stored in the database. "
                    + "If another server has already been configured for this cluster, re-run the installer and enter the recovery password used on the first server.";
                Log.Error(ex, msg);
                throw new InvalidOperationException(msg, ex);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Startup provisioning failed.");
                // throw; rethrows the same exception with its original stack trace after it is
                // logged.
                throw;
            }
        }

        internal static void ProvisionCore(AppDBContext context)
        {
            if (!ClusterKeyProvisioningHelper.RequiresProvisioning(context))
            {
                Log.Debug("Startup provisioning: not required, skipping.");
                return;
            }

            // Makes sure a ServiceSettings row exists before the key-salt helpers read or write
            // it.
            DBHelpers.EnsureServiceSettingsRow(context);

            // Only the recovery password is used; the first two outputs are discarded.
            if (!BootstrapCredentialStore.TryReadBootstrapCredentials(
                out _,
                out _,
                out string? recoveryPassword,
                out string bootstrapReadError))
            {
                Log.Warn("Startup provisioning: bootstrap unavailable ({0}); service starts without cluster key.", bootstrapReadError);
                return;
            }

            if (string.IsNullOrEmpty(recoveryPassword))
            {
                Log.Warn("Startup provisioning: bootstrap has no recovery password; service starts without cluster key.");
                return;
            }

            // An existing wrapped salt is reused, not replaced; only the branch with no salt
            // checks the password policy and creates a new salt.
            if (KeyRecoverySettingsHelper.HasWrappedKeySalt(context))
            {
                Log.Info("Startup provisioning: joining existing cluster (unwrapping key salt).");
            }
            else
            {
                Log.Info("Startup provisioning: creating cluster key wrap (first server).");
                if (!LocalPasswordPolicy.IsValid(recoveryPassword))
                {
                    throw new InvalidOperationException(
                        "Startup provisioning failed: the recovery password in the bootstrap file does not meet password policy requirements.");
                }
                byte[] salt = KeyDerivation.GenerateSalt();
                // The unwrap below reads the salt back from the settings instead of using salt
                // directly, so both branches share one path.
                KeyRecoverySettingsHelper.TryWriteWrappedKeySaltIfAbsent(context, salt, recoveryPassword!);
            }

            byte[] unwrappedSalt = KeyRecoverySettingsHelper.UnwrapKeySaltFromSettings(context, recoveryPassword!);
            EncryptionInitializer.InitializeFromSalt(Convert.ToBase64String(unwrappedSalt));
            // The bootstrap file holding the recovery password is removed only after the key has
            // been initialized from it, and after the built-in accounts it also holds are seeded.
            DBHelpers.SeedDatabase(context);
            BootstrapCredentialStore.TryDeleteBootstrapFileIfPresent(includeRecoveryOnly: true);
            V1SecretMigrationHelper.MigrateLocalSaltCiphertextToClusterKey(context);
            Log.Info("Startup provisioning completed successfully.");
        }
    }
}
