/*
 * Manages roles, their privileges and their permissions through the EF Core context. A permission
 * links a role, a directory entity identified by Dn and an access level, and can carry pool
 * entitlements. Most public methods find the role by its Uuid with GetRoleByIdInternalAsync, which
 * throws when no role matches, and then hand off to a private helper. Writes that call SaveChanges
 * several times run inside an execution strategy with an explicit transaction, so a retry re-runs
 * the whole unit and a failure rolls back every step. Entities are created when permissions are
 * added and deleted once their last permission is gone. Pool names for POOL-level permissions are
 * checked against the distinct FarmOrPoolName values of Sessions, which are cached for two minutes
 * and refreshed once when a name is missing.
 */
using FluentScheduler;
using Horizon.Recording.MP4Parser;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.ViewModels.rbac;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.SqlServer.Query.Internal;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Services.RBAC
{
    /// <summary>
    /// Every operation shares one AppDBContext. Several methods call SaveChangesAsync on it more
    /// than once, so the entities it tracks build up over the lifetime of an instance.
    /// </summary>
    public class RbacService : IRbacService
    {
        /// <summary>
        /// A transaction started on _db.Database covers every SaveChanges made through this
        /// context. That is how AddRolePermissionsInternalAsync, which opens no transaction of its
        /// own, joins the transaction of the method that calls it.
        /// </summary>
        private readonly AppDBContext _db;
        private readonly IStringLocalizer<Resource> _localize;
        private readonly Logger _logger;
        /// <summary>
        /// The distinct pool list is stored here under PoolCacheKey, so any code holding the same
        /// IMemoryCache sees, and can evict, the same entry.
        /// </summary>
        private readonly IMemoryCache _cache;
        
        /// <summary>
        /// ValidatePoolsAsync and InvalidatePoolCache both remove the entry by this fixed key.
        /// </summary>
        private const string PoolCacheKey = "RbacService.DistinctPools";
        /// <summary>
        /// The expiry is absolute, so a pool that appears in Sessions after the list was cached
        /// stays hidden for up to two minutes, unless a validation miss forces a reload.
        /// </summary>
        private static readonly TimeSpan PoolCacheDuration = TimeSpan.FromMinutes(2);

        public RbacService(AppDBContext db, IStringLocalizer<Resource> localize, IMemoryCache cache)
        {
            _db = db;
            _localize = localize;
            // The NLog logger comes from LogManager for this class rather than through the
            // constructor.
            _logger = LogManager.GetCurrentClassLogger();
            _cache = cache;
        }

        /// <summary>
        /// Returns every role, each with the number of Permission rows that reference it.
        /// </summary>
        public async Task<IEnumerable<RoleDto>> GetRolesAsync()
        {
            var roles = await GetRolesInternalAsync();

            return roles;
        }

        /// <summary>
        /// Returns the tracked Role entity, or throws the localized RoleNotFound message when no
        /// role has this Uuid.
        /// </summary>
        public async Task<Role> GetRoleByIdAsync(Guid roleId)
        {
            var role = await GetRoleByIdInternalAsync(roleId);

            return role;
        }

        /// <summary>
        /// Name and Privileges must not be null. An empty privilege list passes this check and
        /// results in a role with no privileges, because the privilege helper returns early on an
        /// empty list.
        /// </summary>
        public async Task<RoleDto> AddRoleAsync(RoleInputModel roleInput)
        {
            if (roleInput?.Privileges == null || roleInput.Name == null )
            {
                throw new ArgumentException("Invalid role input");
            }

            // Prevent duplicate role names
            var nameExists = await _db.Roles.AnyAsync(r => r.Name == roleInput.Name);
            // The name check runs in the database before the transaction begins, so whether case
            // matters depends on the column collation.
            if (nameExists)
            {
                throw new InvalidOperationException(_localize["RoleWithSameNameExists"]);
            }

            // A retrying execution strategy does not allow transactions opened by user code unless
            // they run inside ExecuteAsync. The lambda below is therefore the unit that gets
            // re-run after a transient failure.
            var strategy = _db.Database.CreateExecutionStrategy();

            var roleDto = await strategy.ExecuteAsync(async () =>
            {
                // This transaction covers the role insert, the privilege rows and the permission
                // rows, so a failed privilege or permission also removes the new role.
                using var tx = await _db.Database.BeginTransactionAsync();
                try
                {
                    _logger.Debug("Creating new role {RoleName}", roleInput.Name);

                    // AddAsync returns the change-tracking entry. Its Entity is the tracked Role
                    // instance that receives the database Id.
                    var roleEntity = (await _db.Roles.AddAsync(new Role
                    {
                        Name = roleInput.Name,
                        Description = roleInput.Description,
                        Uuid = Guid.NewGuid()
                    })).Entity;

                    // The role is saved before anything else so that roleEntity.Id exists; the
                    // privilege and permission rows use it as their foreign key.
                    await _db.SaveChangesAsync();

                    // 1) Apply privileges
                    await AddRolePrivilegesInternalAsync(roleEntity, roleInput.Privileges.ToList());

                    // 2) Apply permissions (if any) using existing services
                    if (roleInput.Permissions != null && roleInput.Permissions.Count > 0)
                    {
                        // Any exception thrown here, such as an unknown access level or pool,
                        // reaches the catch below and undoes the role insert.
                        await AddRolePermissionsInternalAsync(roleEntity, roleInput.Permissions);
                    }

                    await tx.CommitAsync();

                    // RoleDto is read from the saved entity. In this path PermissionsCount is not
                    // set, unlike in GetRolesInternalAsync.
                    return roleEntity.RoleDto;
                }
                catch (Exception ex)
                {
                    // The error is logged, the transaction is rolled back and the exception is
                    // rethrown with its original stack, which lets the execution strategy decide
                    // whether to retry.
                    _logger.Error(ex, "Error creating role {RoleName}", roleInput.Name);
                    await tx.RollbackAsync();
                    throw;
                }
            });

            return roleDto;
        }

        /// <summary>
        /// The roles are passed to RemoveRange, so they must be entities this context can track.
        /// The same list is returned. An empty list finds no permissions, saves nothing and
        /// commits.
        /// </summary>
        public async Task<List<Role>> RemoveRolesAsync(List<Role> roles)
        {
            // The role Uuids are used only in the log messages.
            var roleIds = roles.Select(r => r.Uuid).ToList();

            var strategy = _db.Database.CreateExecutionStrategy();

            return await strategy.ExecuteAsync(async () =>
            {
                using var tx = await _db.Database.BeginTransactionAsync();
                try
                {
                    if (_logger.IsDebugEnabled)
                    {
                        _logger.Debug("Checking affected entities for roles {RoleIds}",
                            string.Join(", ", roleIds));
                    }

                    // The entity ids are collected before the delete, because the database cascade
                    // removes the permission rows that link roles to entities and those links
                    // would be lost.
                    var affectedEntityIds = await _db.Permissions
                        .Where(p => roles.Select(r => r.Id).Contains(p.RoleId))
                        .Select(p => p.EntityId)
                        .Distinct()
                        .ToListAsync();

                    if (_logger.IsDebugEnabled)
                    {
                        _logger.Debug("Affected entity IDs for roles {RoleIds}",
                            string.Join(", ", roleIds));
                    }

                    // Remove the roles
                    _db.Roles.RemoveRange(roles);

                    // DB cascades Role->Permission, which cascades Permission->PoolEntitlement.
                    await _db.SaveChangesAsync();

                    if (_logger.IsDebugEnabled)
                    {
                        _logger.Debug("Deleted roles {RoleIds}",
                            string.Join(", ", roleIds));
                    }

                    // This is a deferred query: entities that were linked to the deleted roles and
                    // no longer have a permission from any role.
                    var orphanEntities = _db.Entities
                        .Where(e => affectedEntityIds.Contains(e.Id) &&
                                   !_db.Permissions.Any(p => p.EntityId == e.Id));

                    if (_logger.IsDebugEnabled)
                    {
                        _logger.Debug("Checking for orphan entities after deleting roles {RoleIds}",
                            string.Join(", ", roleIds));
                    }

                    // Any() runs the orphan query once. RemoveRange then runs it again to load the
                    // entities it removes.
                    if (orphanEntities.Any())
                    {
                        // Remove any remaining orphan entities
                        _db.Entities.RemoveRange(orphanEntities);
                        await _db.SaveChangesAsync();
                    }

                    // The commit covers both the role deletion and the orphan cleanup, so either
                    // both take effect or neither does.
                    await tx.CommitAsync();

                    return roles;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error deleting roles");
                    await tx.RollbackAsync();
                    throw;
                }
            });
        }

        /// <summary>
        /// Throws when the role does not exist. The Description stored on each privilege is used as
        /// the resource key for its localized text.
        /// </summary>
        public async Task<List<RolePrivilegeViewModel>> GetRolePrivilegesAsync(Guid roleId)
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Getting privileges for role {RoleId}", roleId);
            }

            // Verify role exists and get role
            var role = await GetRoleByIdInternalAsync(roleId);

            var privileges = await GetRolePrivilegesInternalAsync(role);

            foreach (var p in privileges)
            {
                // The LocalizedString converts implicitly to string. If the resource has no entry
                // for the key, the localizer gives back the key itself.
                p.Description = _localize[p.Description]; // Localize description
            }

            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Found privileges for role {RoleId}, privileges: {Privileges}",
                    roleId, string.Join(", ", privileges.Select(p => p.Name)));
            }

            return privileges;
        }

        /// <summary>
        /// Makes the role's privileges match the given names, with one SaveChanges and no
        /// transaction of its own.
        /// </summary>
        public async Task AddRolePrivilegesAsync(Role role, List<string> privileges)
        {
            // Delegate to internal helper to perform add + removal logic
            await AddRolePrivilegesInternalAsync(role, privileges);
        }

        /// <summary>
        /// Looks the role up by its integer Id rather than its Uuid.
        /// </summary>
        public async Task<List<PermissionViewModel>> GetRolePermissionsAsync(Role role)
        {
            var permissions = await GetPermissionsInternalAsync(role.Id);

            return permissions;
        }

        /// <summary>
        /// Throws if the role is missing, before the transaction starts. The private helper does no
        /// transaction handling, so this wrapper provides it.
        /// </summary>
        public async Task<List<Permission>> AddRolePermissionsAsync(Guid roleId, List<PermissionViewModel> permissions)
        {
            var role = await GetRoleByIdInternalAsync(roleId);

            // Use an execution strategy to allow transient retries and user-initiated transactions
            var strategy = _db.Database.CreateExecutionStrategy();

            return await strategy.ExecuteAsync(async () =>
            {
                using var tx = await _db.Database.BeginTransactionAsync();
                try
                {
                    // Returns only the permissions that were newly created. Items whose role,
                    // entity and access level already exist are left out of the result.
                    var result = await AddRolePermissionsInternalAsync(role, permissions);
                    await tx.CommitAsync();
                    return result;
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            });
        }

        /// <summary>
        /// Returns every entity the removed permissions referred to, including any that were
        /// deleted as orphans.
        /// </summary>
        public async Task<List<Entity>> RemoveRolePermissionsAsync(Role role, List<Permission> permissions)
        {
            // Use internal helper to remove permissions and handle orphaned entities
            var result = await RemoveRolePermissionsInternalAsync(role, permissions);
            return result;
        }

        /// <summary>
        /// Only the access level and the pool entitlements of a permission can change. Its entity
        /// stays the same.
        /// </summary>
        public async Task<PermissionViewModel> UpdateRolePermissionAsync(Guid roleId, Guid permissionId,
            PermissionViewModel updated)
        {
            // role must exist
            var role = await GetRoleByIdInternalAsync(roleId);

            // Delegate to internal implementation
            var result = await UpdateRolePermissionInternalAsync(role, permissionId, updated);
            return result;
        }

        /// <summary>
        /// Brings the role's privileges in line with the requested set. For example, if the role
        /// has {A, B} and [B, C] is requested, C is added and A is removed. A null or empty list
        /// returns before any change, so it never clears the privileges.
        /// </summary>
        private async Task AddRolePrivilegesInternalAsync(Role role, List<string> privilegeNames)
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Adding privileges to role {RoleName}: {Privileges}",
                    role.Name, string.Join(", ", privilegeNames ?? new List<string>()));
            }
            if (privilegeNames == null || privilegeNames.Count == 0)
                return;

            var requestedPrivs = await _db.Privileges
                .Where(p => privilegeNames.Contains(p.Name))
                .ToListAsync();

            // Duplicate names also fail here. For example, ["A", "A"] finds one row, and 1 is not
            // equal to 2.
            if (requestedPrivs.Count != privilegeNames.Count)
            {
                throw new Exception(_localize?["PrivilegeNotFound"]?.Value ?? "Privilege not found");
            }

            var currentPrivs = await _db.RolePrivileges
                .Where(rp => rp.RoleId == role.Id)
                .ToListAsync();

            // Both lists are computed in memory from the two result sets loaded above.
            var privilegesToAdd = requestedPrivs
                .Where(p => !currentPrivs.Any(rp => rp.PrivilegeId == p.Id))
                .Select(p => new RolePrivilege
                {
                    RoleId = role.Id,
                    PrivilegeId = p.Id
                })
                .ToList();

            var privilegesToRemove = currentPrivs
                .Where(rp => !requestedPrivs.Any(p => p.Id == rp.PrivilegeId))
                .ToList();

            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Privileges to add: {Privileges}, to remove: {RemovedPrivileges}",
                    string.Join(", ", privilegesToAdd.Select(p => p.PrivilegeId)),
                    string.Join(", ", privilegesToRemove.Select(rp => rp.PrivilegeId)));
            }

            // Removals and additions are staged together and applied by the single SaveChanges
            // below.
            if (privilegesToRemove.Count > 0)
                _db.RolePrivileges.RemoveRange(privilegesToRemove);

            if (privilegesToAdd.Count > 0)
                await _db.RolePrivileges.AddRangeAsync(privilegesToAdd);

            await _db.SaveChangesAsync();
        }

        /// <summary>
        /// Opens no transaction but calls SaveChanges up to three times (entities, permissions,
        /// pools), so every caller wraps it in one. A null or empty input returns an empty list
        /// without touching the database.
        /// </summary>
        private async Task<List<Permission>> AddRolePermissionsInternalAsync(Role role, IEnumerable<PermissionViewModel> permissions)
        {
            if (permissions == null)
                return new List<Permission>();

            var items = permissions.ToList();
            if (items.Count == 0)
                return new List<Permission>();

            //
            // 1) ACCESS LEVELS (single bulk query)
            //
            // Every item needs a level; a blank one would otherwise pass the count check below.
            if (items.Any(p => string.IsNullOrWhiteSpace(p.AccessLevel)))
            {
                throw new Exception(_localize?["AccessLevelNotFound"]?.Value ?? "Access level not found.");
            }

            // Names are deduplicated without regard to case so the count check lines up with the
            // database rows. For example, "X" and "x" count as one name.
            var accessLevelNames = items
                .Select(p => p.AccessLevel)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The database match follows the column collation, while the checks after it compare
            // names case-insensitively.
            var accessLevels = await _db.Accesslevels
                .Where(a => accessLevelNames.Contains(a.Name))
                .ToListAsync();

            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Found {Count} access levels: {AccessLevels}",
                    accessLevels.Count,
                    string.Join(", ", accessLevels.Select(a => a.Name)));
            }

            // Lists exactly the names that had no row. For example, a request for [X, Y] where
            // only X exists reports Y.
            if (accessLevels.Count != accessLevelNames.Count)
            {
                var found = new HashSet<string>(accessLevels.Select(a => a.Name), StringComparer.OrdinalIgnoreCase);
                var missing = accessLevelNames.Where(n => !found.Contains(n)).ToList();
                // Keep existing error text but format missing list
                throw new Exception(string.Format(_localize?["AccessLevelsNotFound"]?.Value ?? "Access level(s) not found: {0}", string.Join(", ", missing)));
            }

            // Enforce: POOL access level must include pool(s)
            foreach (var pvm in items)
            {
                // Each POOL item is validated on its own. Items within the cache window reuse the
                // same cached pool list instead of querying Sessions again.
                if (pvm.AccessLevel.Equals(AccessLevelType.POOL.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    await ValidatePoolsAsync(pvm.Pools);
                }
            }

            // Map by name -> Accesslevel object for convenience
            var levelByName = accessLevels.ToDictionary(a => a.Name, a => a, StringComparer.OrdinalIgnoreCase);

            //
            // 2) ENTITIES: bulk lookup existing + bulk insert new
            //
            var requestedDns = items
                .Select(p => p.Entity?.Dn)
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Loads every existing entity for the requested Dns in one query, instead of one query
            // per item.
            var entitiesList = await _db.Entities
                .Where(e => requestedDns.Contains(e.Dn))
                .ToListAsync();

            // The map ignores case, so a Dn written in any casing in an item finds the same
            // entity.
            var entityByDn = entitiesList.ToDictionary(e => e.Dn, e => e, StringComparer.OrdinalIgnoreCase);

            var newEntities = new List<Entity>();
            // An entity is created for each Dn that is not yet stored. When several items share a
            // Dn, the first of them decides IsGroup.
            foreach (var dn in requestedDns)
            {
                if (!entityByDn.ContainsKey(dn))
                {
                    var pvm = items.First(p => string.Equals(p.Entity.Dn, dn, StringComparison.OrdinalIgnoreCase));
                    // The entity's Name is taken from its Dn by LDAPHelper.ExtractCommonName.
                    newEntities.Add(new Entity
                    {
                        Name = LDAPHelper.ExtractCommonName(dn),
                        Dn = dn,
                        IsGroup = pvm.IsGroup,
                        Uuid = Guid.NewGuid()
                    });
                }
            }

            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Number of new entities to add: {Count}, entities {Entities}",
                    newEntities.Count,
                    string.Join(", ", newEntities.Select(e => e.Dn)));
            }

            // New entities are saved before permissions are built, because every permission needs
            // its entity's generated Id.
            if (newEntities.Count > 0)
            {
                await _db.Entities.AddRangeAsync(newEntities);
                await _db.SaveChangesAsync(); // persist to get generated Ids

                // update map with persisted entities (they now have Ids)
                foreach (var e in newEntities)
                {
                    // Adds the newly saved entities to the map, so every requested Dn now resolves
                    // to an entity with an Id.
                    entityByDn[e.Dn] = e;
                }
            }

            //
            // 3) Build Permission entities
            //
            var permissionList = new List<Permission>();
            // Pool lists are keyed by the permission's Uuid because Permission.Id is generated by
            // the database and stays unknown until the SaveChanges below; after that save the
            // Uuid is mapped back to the stored Id.
            var poolsByPermissionUuid = new Dictionary<Guid, List<string>>();

            // Runs one existence query per item, checking against rows already saved in the
            // database.
            foreach (var pvm in items)
            {
                var level = levelByName[pvm.AccessLevel];
                var ent = entityByDn[pvm.Entity.Dn];
                // A Uuid is generated for every item, but it is used only when the permission is
                // actually created.
                var permissionUuid = Guid.NewGuid();

                var existingPermission = await _db.Permissions.AnyAsync(p =>
                    p.RoleId == role.Id && p.EntityId == ent.Id && p.AccessLevelId == level.Id);

                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("Checking if permission exists for role {RoleName}, entity {EntityDn}, access level {AccessLevel}, {existingPermission}",
                        role.Name, ent.Dn, level.Name, existingPermission ? "exists" : "does not exist");
                }

                // An item whose role, entity and access level already exist is skipped entirely,
                // so its pools are dropped rather than merged into the existing permission.
                if (!existingPermission)
                {
                    permissionList.Add(new Permission
                    {
                        AccessLevelId = level.Id,
                        RoleId = role.Id,
                        EntityId = ent.Id,
                        Uuid = permissionUuid
                    });

                    // Pools are stored for any access level here, not only POOL. They are trimmed,
                    // blanks are dropped and duplicates are removed ignoring case. For example, ["
                    // a", "A", "b", ""] becomes ["a", "b"].
                    if (pvm.Pools != null && pvm.Pools.Count > 0)
                    {
                        var pools = pvm.Pools
                            .Where(p => !string.IsNullOrWhiteSpace(p))
                            .Select(p => p.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        if (pools.Count > 0)
                        {
                            poolsByPermissionUuid[permissionUuid] = pools;
                        }
                    }
                }
            }

            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Number of permissions to add for role {RoleName}: {Count}",
                    role.Name, permissionList.Count);
            }

            // When every item already existed, nothing further is saved. Entities created above
            // still stay inside the caller's transaction.
            if (permissionList.Count == 0)
            {
                return new List<Permission>();
            }

            // Bulk add all permission rows (will include entity FK ids)
            await _db.Permissions.AddRangeAsync(permissionList);
            // After this save, EF Core fills in the generated Id on each Permission in
            // permissionList.
            await _db.SaveChangesAsync();

            if (poolsByPermissionUuid.Count > 0)
            {
                // Maps each Uuid to its new Id so the pool lists gathered in the loop can be
                // attached to the stored rows.
                var permissionIdByUuid = permissionList.ToDictionary(p => p.Uuid, p => p.Id);

                var poolRows = new List<PoolEntitlement>();
                foreach (var kv in poolsByPermissionUuid)
                {
                    var permissionDbId = permissionIdByUuid[kv.Key];

                    foreach (var pool in kv.Value)
                    {
                        poolRows.Add(new PoolEntitlement
                        {
                            PermissionId = permissionDbId,
                            Pool = pool
                        });
                    }
                }

                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("Number of pool entitlements to add: {Count}",
                        poolRows.Count);
                }

                if (poolRows.Count > 0)
                {
                    await _db.PoolEntitlements.AddRangeAsync(poolRows);
                    await _db.SaveChangesAsync();
                }
            }

            // The returned entities are tracked and carry their database Ids.
            return permissionList;
        }

        /// <summary>
        /// Opens its own transaction, unlike the add helper. A null or empty list returns an empty
        /// result without touching the database.
        /// </summary>
        private async Task<List<Entity>> RemoveRolePermissionsInternalAsync(Role role, List<Permission> permissions)
        {
            if (permissions == null || permissions.Count == 0)
                return new List<Entity>();

            var strategy = _db.Database.CreateExecutionStrategy();

            return await strategy.ExecuteAsync(async () =>
            {
                using var tx = await _db.Database.BeginTransactionAsync();
                try
                {
                    // remember the entity ids to optionally check for orphans afterwards
                    var affectedEntityIds = permissions.Select(p => p.EntityId).Distinct().ToList();
                    // The entities are loaded before the delete so they can be returned even if
                    // they are removed as orphans below.
                    var affectedEntities = await _db.Entities.Where(e => affectedEntityIds.Contains(e.Id)).ToListAsync();

                    if (_logger.IsDebugEnabled)
                    {
                        _logger.Debug("Removing {Count} permissions from role {RoleName}. Affected entities: {Entities}",
                            permissions.Count, role.Name, string.Join(", ", affectedEntities.Select(e => e.Dn)));
                    }

                    _db.Permissions.RemoveRange(permissions);

                    // This save comes first so the permission checks below see the removals.
                    await _db.SaveChangesAsync();

                    // find entities that no longer have any permissions and remove them (they are created by AddRolePermissionsAsync)
                    var orphanEntityIds = affectedEntityIds.Where(entityId => !_db.Permissions.Any(p => p.EntityId == entityId)).ToList();
                    var orphanEntities = await _db.Entities.Where(e => orphanEntityIds.Contains(e.Id)).ToListAsync();

                    if (_logger.IsDebugEnabled)
                    {
                        _logger.Debug("Removing {Count} orphan entities: {Entities}",
                            orphanEntities.Count, string.Join(", ", orphanEntities.Select(e => e.Dn)));
                    }

                    // Remove any remaining orphan entities
                    _db.Entities.RemoveRange(orphanEntities);
                    // Saving with an empty orphan list makes no changes. The commit then covers
                    // the permission and entity deletions together.
                    await _db.SaveChangesAsync();

                    await tx.CommitAsync();

                    return affectedEntities;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error removing role permissions");
                    await tx.RollbackAsync();
                    throw;
                }
            });
        }

        /// <summary>
        /// A null or blank AccessLevel keeps the current level. If the final level is POOL, Pools
        /// must name existing pools and replaces the stored set. Any other level deletes every pool
        /// entitlement and ignores Pools. For example, moving a permission with pools [p1] to a
        /// non-POOL level removes p1.
        /// </summary>
        private async Task<PermissionViewModel> UpdateRolePermissionInternalAsync(Role role, Guid permissionUuid, PermissionViewModel updated)
        {
            if (updated == null) throw new ArgumentNullException(nameof(updated));

            var strategy = _db.Database.CreateExecutionStrategy();

            return await strategy.ExecuteAsync(async () =>
            {
                using var tx = await _db.Database.BeginTransactionAsync();
                try
                {
                    // The permission is found by Uuid across all roles. The check below rejects a
                    // permission that belongs to a different role.
                    var permission = await _db.Permissions.FirstOrDefaultAsync(r => r.Uuid == permissionUuid);
                    if (permission == null)
                    {
                        throw new Exception(_localize?["PermissionNotFound"]?.Value ?? "Permission not found.");
                    }

                    if (permission.RoleId != role.Id)
                    {
                        throw new Exception(_localize?["PermissionNotFoundForRole"]?.Value ?? "Permission does not belong to the specified role.");
                    }

                    // Update Access level
                    if (!string.IsNullOrWhiteSpace(updated.AccessLevel))
                    {
                        var al = await _db.Accesslevels.FirstOrDefaultAsync(a => a.Name == updated.AccessLevel);
                        if (al == null)
                        {
                            throw new Exception(_localize?["AccessLevelNotFound"]?.Value ?? "Access level not found.");
                        }
                        permission.AccessLevelId = al.Id;
                    }

                    // The level change is saved before pool validation. If validation throws, the
                    // rollback undoes the change.
                    await _db.SaveChangesAsync();

                    // The level is read again by Id, so the POOL check uses the final level
                    // whether or not it was changed in this call.
                    var finalLevel = await _db.Accesslevels.FirstOrDefaultAsync(a => a.Id == permission.AccessLevelId);
                    
                    // Enforce POOL must include pool(s)
                    var isPoolLevel = string.Equals(finalLevel?.Name, AccessLevelType.POOL.ToString(), StringComparison.OrdinalIgnoreCase);
                    if (isPoolLevel)
                    {
                        await ValidatePoolsAsync(updated.Pools);
                    }

                    
                    var existingEntitlements = await _db.PoolEntitlements
                        .Where(pe => pe.PermissionId == permission.Id)
                        .ToListAsync();

                    // Pool is not applicable to this permission anymore, remove all pool entitlements for this permission
                    if (!isPoolLevel)
                    {
                        if (existingEntitlements.Count > 0)
                        {
                            _db.PoolEntitlements.RemoveRange(existingEntitlements);
                            await _db.SaveChangesAsync();
                        }
                    }
                    else if (updated.Pools != null)
                    {
                        // Replace set of pool entitlements
                        if (existingEntitlements.Count > 0)
                        {
                            // The old rows are removed and the new ones added in the same
                            // SaveChanges below, which replaces the whole set.
                            _db.PoolEntitlements.RemoveRange(existingEntitlements);
                        }

                        var pools = updated.Pools
                            .Where(p => !string.IsNullOrWhiteSpace(p))
                            .Select(p => p.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        if (pools.Count > 0)
                        {
                            var newRows = pools.Select(pool => new PoolEntitlement
                            {
                                Pool = pool,
                                PermissionId = permission.Id
                            });

                            // newRows is a lazy Select. AddRange enumerates it once to stage the
                            // rows.
                            _db.PoolEntitlements.AddRange(newRows);
                        }

                        await _db.SaveChangesAsync();
                    }

                    var accessLevelName = finalLevel?.Name;
                    // FirstAsync throws if the permission's entity row does not exist.
                    var entityFinal = await _db.Entities.FirstAsync(e => e.Id == permission.EntityId);
                    // The pools are read back from the database, so the result shows what was
                    // stored after trimming and deduplication.
                    var poolsFinal = await _db.PoolEntitlements
                        .Where(pe => pe.PermissionId == permission.Id)
                        .Select(pe => pe.Pool)
                        .ToListAsync();

                    if (_logger.IsDebugEnabled)
                    {
                        _logger.Debug("Updated permission {PermissionUuid} for role {RoleName}: AccessLevel={AccessLevel}, Entity={EntityDn}, Pools=[{Pools}]",
                            permission.Uuid, role.Name, accessLevelName, entityFinal.Dn, string.Join(", ", poolsFinal));
                    }

                    await tx.CommitAsync();

                    // Build PermissionViewModel to return persisted view
                    var result = new PermissionViewModel
                    {
                        Uuid = permission.Uuid,
                        Entity = new AdEntity { Dn = entityFinal.Dn, Name = entityFinal.Name },
                        AccessLevel = accessLevelName,
                        IsGroup = entityFinal.IsGroup,
                        Pools = poolsFinal
                    };

                    // Every value in the result was read before the commit, so building it needs
                    // no further queries.
                    return result;
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            });
        }

        /// <summary>
        /// The inner joins drop any permission whose entity or access level row is missing. Pools
        /// are loaded through a correlated subquery for each permission. The entity's Uuid is
        /// returned as a string.
        /// </summary>
        private async Task<List<PermissionViewModel>> GetPermissionsInternalAsync(int roleId)
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Retrieving permissions for role ID {RoleId}", roleId);
            }

            var permissions = await _db.Permissions
                .Where(p => p.RoleId == roleId)
                .Join(
                    _db.Entities,
                    p => p.EntityId,
                    e => e.Id,
                    (p, e) => new { p, e }
                )
                .Join(
                    _db.Accesslevels,
                    pe => pe.p.AccessLevelId,
                    al => al.Id,
                    (pe, al) => new
                    {
                        Permission = pe.p,
                        Entity = pe.e,
                        AccessLevelName = al.Name
                    }
                )
                .Select(x => new PermissionViewModel
                {
                    Uuid = x.Permission.Uuid,
                    Entity = new AdEntity
                    {
                        Dn = x.Entity.Dn,
                        Name = x.Entity.Name,
                        Uuid = x.Entity.Uuid.ToString()
                    },
                    AccessLevel = x.AccessLevelName,
                    IsGroup = x.Entity.IsGroup,
                    Pools = _db.PoolEntitlements
                        .Where(pe => pe.PermissionId == x.Permission.Id)
                        .Select(pe => pe.Pool)
                        .ToList()
                })
                .ToListAsync();

            return permissions;
        }

        private async Task<List<RolePrivilegeViewModel>> GetRolePrivilegesInternalAsync(Role role)
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Retrieving privileges for role {RoleName}", role.Name);
            }

            // The inner join drops RolePrivilege rows that point to a privilege that no longer
            // exists.
            var privileges = await _db.RolePrivileges
                .Where(rp => rp.RoleId == role.Id)
                .Join(
                    _db.Privileges,
                    rp => rp.PrivilegeId,
                    p => p.Id,
                    (rp, p) => new RolePrivilegeViewModel
                    {
                        Name = p.Name,
                        DisplayName = p.DisplayName,
                        Description = p.Description,
                        Type = p.Type
                    })
                .ToListAsync();
            return privileges;
        }

        private async Task<IEnumerable<RoleDto>> GetRolesInternalAsync()
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Retrieving all roles with permission counts");
            }

            // The GroupJoin with Count becomes a left join, so a role with no permissions still
            // appears with a count of 0. AsNoTracking means the Role objects are not attached to
            // the context.
            var rolesWithPermCounts = await _db.Roles
                .AsNoTracking()
                .GroupJoin(
                    _db.Permissions,
                    role => role.Id,
                    rp => rp.RoleId,
                    (role, rps) => new
                    {
                        Role = role,
                        PermissionsCount = rps.Count()
                    })
                .ToListAsync();

            var roles = new List<RoleDto>();
            foreach (var o in rolesWithPermCounts)
            {
                var roleDto = o.Role.RoleDto;
                // Add the number of permissions the role has
                roleDto.PermissionsCount = o.PermissionsCount;
                roles.Add(roleDto);
            }

            return roles; // Direct mapping to DTO            
        }

        /// <summary>
        /// Looks roles up by Uuid. Every caller relies on the plain Exception thrown here, with its
        /// localized RoleNotFound text, when no role matches.
        /// </summary>
        private async Task<Role> GetRoleByIdInternalAsync(Guid roleId)
        {
            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Retrieving role by ID {RoleId}", roleId);
            }

            var role = await _db.Roles
                .FirstOrDefaultAsync(r => r.Uuid == roleId);

            if (role == null)
            {
                throw new Exception(_localize?["RoleNotFound"]?.Value ?? "Role not found.");
            }

            return role;
        }

        /// <summary>
        /// Returns the cached list itself rather than a copy, so callers must only read it; the
        /// callers shown here only read it. On a miss, the list is loaded from Sessions and cached.
        /// </summary>
        private async Task<List<string>> GetDistinctPoolsAsync()
        {
            // Check cache first
            if (_cache.TryGetValue(PoolCacheKey, out List<string>? cachedPools) && cachedPools != null)
            {
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("Pool cache hit with {Count} pools", cachedPools.Count);
                }
                return cachedPools;
            }

            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Pool cache miss - querying distinct pools from Sessions");
            }

            // Query and cache
            var pools = await _db.Sessions
                .Where(s => s.FarmOrPoolName != null)
                .Select(s => s.FarmOrPoolName!)
                .Distinct()
                .ToListAsync();

            // The entry's Size is the number of pools. A cache configured with a SizeLimit
            // requires every entry to declare a size, and an empty list counts as 0.
            _cache.Set(PoolCacheKey, pools, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = PoolCacheDuration,
                Size = pools.Count
            });

            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Cached {Count} distinct pools for {DurationMinutes} minutes", 
                    pools.Count, PoolCacheDuration.TotalMinutes);
            }

            return pools;
        }

        /// <summary>
        /// A null, empty or all-blank list throws the same localized message. Names are trimmed and
        /// compared ignoring case. On a miss, the cache is reloaded once. For example, if ["a",
        /// "b"] is requested and the cache holds ["a"], Sessions is queried again; the request
        /// passes if "b" now exists and otherwise throws, listing "b".
        /// </summary>
        private async Task ValidatePoolsAsync(ICollection<string> pools)
        {
            if (pools == null || pools.Count == 0)
            {
                throw new Exception(_localize?["AccessLevelPoolRequiresPool"]?.Value ?? "Access level type 'POOL' must include at least one pool.");
            }

            var requestedPools = pools
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (requestedPools.Count == 0)
            {
                throw new Exception(_localize?["AccessLevelPoolRequiresPool"]?.Value ?? "Access level type 'POOL' must include at least one pool.");
            }

            // May return a list up to two minutes old. That is why a miss below forces a reload
            // before the request is rejected.
            var existingPools = await GetDistinctPoolsAsync();
            var existingSet = new HashSet<string>(existingPools, StringComparer.OrdinalIgnoreCase);

            var missingPools = requestedPools.Where(rp => !existingSet.Contains(rp)).ToList();
            if (missingPools.Count > 0)
            {
                // Inline retry pattern: One cache refresh attempt on validation miss
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("Pool validation miss detected for {MissingCount} pools. Refreshing cache once.", 
                        missingPools.Count);
                }
                
                // Invalidate cache to fetch fresh data
                _cache.Remove(PoolCacheKey);
                
                // Re-fetch (will now query DB)
                var refreshedPools = await GetDistinctPoolsAsync();
                // Builds the set again from the freshly queried list, with the same
                // case-insensitive comparer as the first check.
                existingSet = new HashSet<string>(refreshedPools, StringComparer.OrdinalIgnoreCase);
                
                // Re-check missing pools
                missingPools = requestedPools.Where(rp => !existingSet.Contains(rp)).ToList();
                
                if (missingPools.Count > 0)
                {
                    // Still missing after refresh - genuine validation failure
                    _logger.Warn("Pool validation failed. Missing pools after refresh: {Pools}", 
                        string.Join(", ", missingPools));
                    // The message lists only the pools still missing after the reload.
                    throw new Exception(string.Format(_localize?["PoolsNotFound"]?.Value ?? "Pool(s) not found: {0}", string.Join(", ", missingPools)));
                }
            }
            else if (_logger.IsDebugEnabled)
            {
                _logger.Debug("All {Count} requested pools validated successfully", requestedPools.Count);
            }
        }

        /// <summary>
        /// Invalidates the pool cache, forcing a fresh query on the next pool lookup.
        /// </summary>
        public void InvalidatePoolCache()
        {
            // The key is a fixed constant, so this also evicts the list for every other
            // RbacService that shares this IMemoryCache.
            _cache.Remove(PoolCacheKey);
        }
    }
}
