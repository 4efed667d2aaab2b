/*
 * Defines the role-based access tables and an Entity Framework Core context that stores them, with
 * the service's other records, in SQLite. OnConfiguring picks the connection string each time a
 * context is configured: the migration string while SharedObjects.DatabaseMigrating is set,
 * otherwise the decrypted string from the stored service settings, or a placeholder when no
 * settings exist yet. OnModelCreating adds the composite key, foreign keys and unique indexes the
 * attribute annotations cannot express. Seeding and migration are handed to DBHelpers with this
 * context or its Database facade.
 */
using Microsoft.EntityFrameworkCore;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.Runtime;
using System;
using System.ComponentModel.DataAnnotations;

namespace Horizon.Recording.WebAPI.DB
{

    /// <summary>
    /// Access level lookup row; its Name is unique through an index set in OnModelCreating, and
    /// Permission rows point at it by AccessLevelId.
    /// </summary>
    public class Accesslevel
    {
        [Key]
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    public class Role
    {
        [Key]
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool BuiltIn { get; set; }
        public Guid Uuid { get; set; }
        /// <summary>
        /// Builds a new DTO on every read, copying Uuid, Name, Description and BuiltIn but not the
        /// integer Id.
        /// </summary>
        public ViewModels.rbac.RoleDto RoleDto
            => new ViewModels.rbac.RoleDto { Uuid = Uuid, Name = Name, Description = Description, BuiltIn = BuiltIn };
    }

    /// <summary>
    /// Join row with no [Key] attribute; OnModelCreating gives it the composite key (RoleId,
    /// PrivilegeId), so a role holds a given privilege at most once.
    /// </summary>
    public class RolePrivilege
    {
        public int RoleId { get; set; }
        public int PrivilegeId { get; set; }
    }

    /// <summary>
    /// Ties one role to one entity at one access level; the unique index on all three ids allows a
    /// single row per combination.
    /// </summary>
    public class Permission
    {
        [Key]
        public int Id { get; set; }
        public int RoleId { get; set; }
        public int EntityId { get; set; }
        public int AccessLevelId { get; set; }
        public Guid Uuid { get; set; }
    }

    /// <summary>
    /// Attaches a pool name to a permission; many rows may share a PermissionId.
    /// </summary>
    public class PoolEntitlement
    {
        [Key]
        public int Id { get; set; }
        public int PermissionId { get; set; }
        public string? Pool { get; set; }
    }

    /// <summary>
    /// Dn carries a unique index, but Dn is nullable and SQLite lets several NULLs coexist in a
    /// unique index.
    /// </summary>
    public class Entity
    {
        [Key]
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Dn { get; set; }
        public bool IsGroup { get; set; }
        public Guid Uuid { get; set; }
    }

    public class AppDBContext : DbContext
    {
        // Instance Properties
        // List each one of your database tables here as a DbSet with a the table name, and its properties
        // Use this named table in your code to retrieve data, add new records, etc.

        public DbSet<User> LocalUsers { get; set; }
        public DbSet<ServiceSettings> ServiceSettings { get; set; }
        public DbSet<RecordingGroup> RecordingGroups { get; set; }
        public DbSet<Recording> Recordings { get; set; }
        public DbSet<Segment> Segments { get; set; }
        public DbSet<Session> Sessions { get; set; }
        public DbSet<AuditItem> AuditTrail { get; set; }
        public DbSet<TokenObject> AuthTokens { get; set; }

        // Machines for Agent communication.
        public DbSet<Machine> Machines { get; set; }

        // RBAC managements.
        public DbSet<Role> Roles { get; set; }
        public DbSet<Entity> Entities { get; set; }
        public DbSet<Permission> Permissions { get; set; }
        public DbSet<Privilege> Privileges { get; set; }
        public DbSet<Accesslevel> Accesslevels { get; set; }
        public DbSet<RolePrivilege> RolePrivileges { get; set; }
        public DbSet<PoolEntitlement> PoolEntitlements { get; set; }

        /// <summary>
        /// Takes no options, so all provider setup happens in OnConfiguring.
        /// </summary>
        public AppDBContext() : base()
        {

        }

        public void SeedDatabase()
        {
            DBHelpers.SeedDatabase(this);
        }

        public bool DoDatabaseMigration()
        {
            // actually migrate
            return DBHelpers.DoDatabaseMigrations(this.Database);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Migration mode is checked first so no service configuration has to be read or
            // decrypted while migrating.
            if (SharedObjects.DatabaseMigrating)
            {
                // When doing a migration, we need no config other than a connection string.
                optionsBuilder.UseSqlite(SharedObjects.MigrationString);
            }
            else
            {
                // A null result means settings have not been stored yet, which leads to the
                // placeholder connection string below.
                Models.ServiceSettings? config = ServiceConfiguration.GetConfig();

                if (config != null)
                {
                    // Read the configuration from service configuration settings, but decrypt first.
                    string connstring = ConnectionStringProtection.GetPlainConnectionString(config);
                    optionsBuilder.UseSqlite(connstring);
                }
                else
                {
                    // Database has not been initialized yet.
                    optionsBuilder.UseSqlite("examplestring");
                }
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Entity<RolePrivilege>(b =>
            {
                // The composite key replaces an Id column, so saving a duplicate role and
                // privilege pair fails.
                b.HasKey(x => new { x.RoleId, x.PrivilegeId });
                b.HasOne<Role>().WithMany().HasForeignKey(x => x.RoleId);
                b.HasOne<Privilege>().WithMany().HasForeignKey(x => x.PrivilegeId);
                b.HasIndex(x => x.RoleId);
                b.HasIndex(x => x.PrivilegeId);
            });

            modelBuilder.Entity<Permission>(b =>
            {
                b.HasKey(x => x.Id);
                b.HasOne<Role>().WithMany().HasForeignKey(p => p.RoleId);
                b.HasOne<Entity>().WithMany().HasForeignKey(p => p.EntityId);
                b.HasOne<Accesslevel>().WithMany().HasForeignKey(p => p.AccessLevelId);
                b.HasIndex(p => p.RoleId);
                b.HasIndex(p => p.EntityId);
                b.HasIndex(p => p.AccessLevelId);
                // Besides the three single-column indexes, this combined index rejects a second
                // permission with the same role, entity and access level.
                b.HasIndex(p => new { p.RoleId, p.EntityId, p.AccessLevelId }).IsUnique();
            });

            modelBuilder.Entity<PoolEntitlement>(b =>
            {
                // PoolEntitlement already has its key from [Key], so only the permission foreign
                // key and its index are added.
                b.HasOne<Permission>().WithMany().HasForeignKey(pe => pe.PermissionId);
                b.HasIndex(pe => pe.PermissionId);
            });

            // Saving two privileges with the same Name fails because of this unique index.
            modelBuilder.Entity<Privilege>().HasIndex(p => p.Name).IsUnique();
            modelBuilder.Entity<Accesslevel>().HasIndex(a => a.Name).IsUnique();
            modelBuilder.Entity<Entity>().HasIndex(e => e.Dn).IsUnique();
        }

    }
}
