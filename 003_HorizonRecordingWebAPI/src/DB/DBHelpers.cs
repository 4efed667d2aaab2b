using System.Security.Cryptography;
using Horizon.Recording.Common.Bootstrap;
using Horizon.Recording.WebAPI.Helpers.Crypto;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.Runtime;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Newtonsoft.Json;

namespace Horizon.Recording.WebAPI.DB
{
    /// <summary>
    /// Creates the context of the configured database type, applies migrations and seeds what the
    /// server needs before it can be used.
    /// </summary>
    public static class DBHelpers
    {
        /// <summary>
        /// Each call returns a new context, which the caller owns and must dispose.
        /// </summary>
        public static AppDBContext GetDBContext()
        {
            return GetMigrationDBContext(ServiceConfiguration.GetConfig().DBType);
        }

        /// <summary>
        /// A context of the given type; while SharedObjects.DatabaseMigrating is set it connects
        /// with the migration string.
        /// </summary>
        public static AppDBContext GetMigrationDBContext(Models.ServiceSettings.DatabaseType dbType)
        {
            switch (dbType)
            {
                case Models.ServiceSettings.DatabaseType.PostgreSQL:
                    return new PostGreSQLDBContext();
                case Models.ServiceSettings.DatabaseType.MSSQL:
                    return new MSSQLDBContext();
                default:
                    // Any database type not listed gets the base AppDBContext.
                    return new AppDBContext();
            }
        }

        /// <summary>
        /// Returns true when pending migrations were applied.
        /// </summary>
        public static bool DoDatabaseMigrations(DatabaseFacade database)
        {
            // Checking first lets the caller know whether anything was applied.
            if (!database.GetPendingMigrations().Any())
            {
                return false;
            }
            database.Migrate();
            return true;
        }

        public static void EnsureServiceSettingsRow(AppDBContext context)
        {
            // At most one settings row is created. An existing row is kept whatever it holds.
            if (context.ServiceSettings.Any())
            {
                return;
            }
            var settings = new DBServiceSettings
            {
                RecordingsFolder = Path.Combine(Directory.GetCurrentDirectory(), "Recordings")
            };
            context.ServiceSettings.Add(new ServiceSettings
            {
                ServiceConfigJson = JsonConvert.SerializeObject(settings),
                version = 1,
                ConfigGuid = Guid.NewGuid().ToString(),
                JWTTokenKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)),
                RecordingKey = RandomNumberGenerator.GetBytes(32)
            });
            context.SaveChanges();
        }

        /// <summary>
        /// Adds whatever is missing: the settings row, the privilege catalogue, the access levels,
        /// the built-in roles and, while there are no local users, the built-in accounts whose
        /// passwords the installer left in the bootstrap file.
        /// </summary>
        public static void SeedDatabase(AppDBContext context)
        {
            EnsureServiceSettingsRow(context);

            // Each privilege is looked up by name, so a rerun adds only the ones not yet present.
            foreach (Privilege privilege in PrivilegeList.All)
            {
                if (!context.Privileges.Any(p => p.Name == privilege.Name))
                {
                    context.Privileges.Add(new Privilege { Name = privilege.Name, DisplayName = privilege.DisplayName, Description = privilege.Description, Type = privilege.Type });
                }
            }
            foreach (string level in Enum.GetNames<AccessLevelType>())
            {
                if (!context.Accesslevels.Any(a => a.Name == level))
                {
                    context.Accesslevels.Add(new Accesslevel { Name = level });
                }
            }
            // The privileges are saved before the roles are seeded, so SeedBuiltInRole can find
            // their ids.
            context.SaveChanges();

            SeedBuiltInRole(context, "Administrators", "All privileges", PrivilegeList.All.Select(p => p.Name).ToArray());
            SeedBuiltInRole(context, "Viewers", "View recordings and the dashboard", PrivilegeCode.VIEW_RECORDING.ToString(), PrivilegeCode.VIEW_DASHBOARD.ToString());

            // The built-in accounts are added only while the user table is empty. The bootstrap
            // file is deleted when it is read.
            if (!context.LocalUsers.Any())
            {
                if (BootstrapCredentialStore.TryReadAndDeleteBootstrapCredentials(out string adminPassword, out string viewerPassword, out string error) && !string.IsNullOrEmpty(adminPassword))
                {
                    context.LocalUsers.Add(new User { UserName = "admin", Description = "Built-in administrator", IsAdmin = true, BuiltIn = true, Password = PasswordHashing.HashPassword(adminPassword) });
                    // The viewer account is optional. The admin account alone is enough to
                    // continue.
                    if (!string.IsNullOrEmpty(viewerPassword))
                    {
                        context.LocalUsers.Add(new User { UserName = "viewer", Description = "Built-in viewer", IsAdmin = false, BuiltIn = true, Password = PasswordHashing.HashPassword(viewerPassword) });
                    }
                    context.SaveChanges();
                }
                else
                {
                    NLog.LogManager.GetCurrentClassLogger().Warn("No local users and no bootstrap credentials ({0}); run the installer to set the administrator password.", error);
                }
            }
        }

        private static void SeedBuiltInRole(AppDBContext context, string name, string description, params string[] privileges)
        {
            // A role that already exists is left as it is, including its privilege links.
            if (context.Roles.Any(r => r.Name == name))
            {
                return;
            }
            var role = new Role { Name = name, Description = description, BuiltIn = true, Uuid = Guid.NewGuid() };
            context.Roles.Add(role);
            // The role is saved first so that role.Id is assigned before the RolePrivilege rows
            // refer to it.
            context.SaveChanges();
            // Names with no matching Privileges row are skipped without error.
            foreach (var privilege in context.Privileges.Where(p => privileges.Contains(p.Name)).ToList())
            {
                context.RolePrivileges.Add(new RolePrivilege { RoleId = role.Id, PrivilegeId = privilege.Id });
            }
            context.SaveChanges();
        }
    }
}
