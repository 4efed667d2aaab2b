using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Runtime;
using Microsoft.EntityFrameworkCore;

namespace Horizon.Recording.WebAPI.DB
{
    /// <summary>
    /// AppDBContext on SQL Server.
    /// </summary>
    public class MSSQLDBContext : AppDBContext
    {
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // While migrating, the migration string is used. Otherwise the configured connection
            // string is first turned into plain text.
            optionsBuilder.UseSqlServer(SharedObjects.DatabaseMigrating
                ? SharedObjects.MigrationString
                : ConnectionStringProtection.GetPlainConnectionString(ServiceConfiguration.GetConfig()));
        }
    }
}
