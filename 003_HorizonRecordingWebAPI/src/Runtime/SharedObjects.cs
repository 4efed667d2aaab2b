using Microsoft.Extensions.Hosting;

namespace Horizon.Recording.WebAPI.Runtime
{
    /// <summary>
    /// Process-wide state shared by the start code, the scheduler, the conversion worker and the
    /// setup controller.
    /// </summary>
    public static class SharedObjects
    {
        public static IHost HostingService { get; set; }
        public static bool RestartOnExit { get; set; }
        public static bool ServiceStopping { get; set; }
        public static Task ConversionManagerTask { get; set; }
        public static int ConversionThreadCount { get; set; }

        /// <summary>
        /// While a database switch runs, new contexts connect with MigrationString instead of the
        /// stored configuration.
        /// </summary>
        public static bool DatabaseMigrating { get; private set; }
        public static string MigrationString { get; private set; }

        public static void StartDatabaseMigration(string connectionString)
        {
            MigrationString = connectionString;
            DatabaseMigrating = true;
        }

        public static void StopDatabaseMigration()
        {
            DatabaseMigrating = false;
            MigrationString = null;
        }
    }
}
