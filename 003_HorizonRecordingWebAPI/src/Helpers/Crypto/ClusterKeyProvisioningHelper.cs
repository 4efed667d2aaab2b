/*
 * Decides whether a node uses a shared server database and, if so, whether it still needs a
 * cluster key. IsSharedDatabase checks a test override first, then the live context's provider,
 * then the configured database type. RequiresProvisioning builds on it, checking the key recovery
 * wrap stored in the database and the cluster salt held by EncryptionInitializer.
 */
using Horizon.Recording.WebAPI.DB;
using static Horizon.Recording.WebAPI.Models.ServiceSettings;
using Horizon.Recording.WebAPI.Runtime;
using Microsoft.EntityFrameworkCore;

namespace Horizon.Recording.WebAPI.Helpers.Crypto
{
    public static class ClusterKeyProvisioningHelper
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger(typeof(ClusterKeyProvisioningHelper).FullName);

        internal static bool? TestIsSharedDatabaseOverride { get; set; }

        /// <summary>
        /// A null context, or a provider that is none of the three checked, falls through to the
        /// configuration. A null config counts as SQLite, so the result is then false.
        /// </summary>
        public static bool IsSharedDatabase(AppDBContext context = null)
        {
            if (TestIsSharedDatabaseOverride.HasValue)
                return TestIsSharedDatabaseOverride.Value;

            if (context != null)
            {
                if (context.Database.IsSqlServer() || context.Database.IsNpgsql())
                    return true;
                if (context.Database.IsSqlite())
                    return false;
            }

            Models.ServiceSettings config = ServiceConfiguration.GetConfig();
            DatabaseType dbType = config?.DBType ?? DatabaseType.SQLite;
            return dbType != DatabaseType.SQLite;
        }

        public static bool RequiresProvisioning(AppDBContext context)
        {
            if (!IsSharedDatabase(context))
            {
                var cfg = ServiceConfiguration.GetConfig();
                Log.Debug("Cluster key provisioning not required: configured DbType={0}, provider={1}.", cfg?.DBType ?? DatabaseType.SQLite, context.Database.ProviderName);
                return false;
            }
            if (!KeyRecoverySettingsHelper.HasWrappedKeySalt(context))
            {
                Log.Info("Cluster key provisioning required: shared database has no key recovery wrap.");
                return true;
            }
            // The database already holds a wrap, but EncryptionInitializer has no cluster salt, so
            // this node has not yet unwrapped it.
            if (!EncryptionInitializer.HasClusterKey)
            {
                Log.Info("Cluster key provisioning required: cluster salt not loaded on this node.");
                return true;
            }

            return false;
        }
    }
}
