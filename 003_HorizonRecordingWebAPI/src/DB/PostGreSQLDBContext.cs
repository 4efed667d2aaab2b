using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Runtime;
using Microsoft.EntityFrameworkCore;

namespace Horizon.Recording.WebAPI.DB
{
    /// <summary>
    /// AppDBContext on PostgreSQL.
    /// </summary>
    public class PostGreSQLDBContext : AppDBContext
    {
        static PostGreSQLDBContext()
        {
            // The code stores local and unspecified DateTime values, which Npgsql refuses for
            // timestamp with time zone columns unless the legacy behaviour is on.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(SharedObjects.DatabaseMigrating
                ? SharedObjects.MigrationString
                : ConnectionStringProtection.GetPlainConnectionString(ServiceConfiguration.GetConfig()));
        }
    }
}
