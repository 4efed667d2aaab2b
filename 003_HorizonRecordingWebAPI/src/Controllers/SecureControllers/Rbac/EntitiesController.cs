/*
 * Serves two read-only endpoints, limited by the ROLE_MANAGEMENT policy, that report which roles
 * hold permissions on which entities. Both join Permissions to Roles and Accesslevels and
 * materialize the rows. They then fetch pool entitlements in one extra query keyed by permission
 * id and merge them in memory. The list endpoint nests results by entity and then role. The
 * single-entity endpoint also loads each role's privileges and returns one row per permission. Any
 * exception is logged and turned into a 500 with a localized message.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Localize;
using Orchestrator;
using Horizon.Recording.WebAPI.ViewModels.rbac;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.EntityFrameworkCore;
using NLog;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers.Rbac
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "ROLE_MANAGEMENT")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class EntitiesController : ControllerBase
    {
        /// <summary>
        /// Used by both actions only for queries; neither action calls SaveChanges.
        /// </summary>
        private readonly AppDBContext _context;
        private readonly IStringLocalizer<Resource> _localize;
        private readonly NLog.Logger _logger;

        public EntitiesController(AppDBContext context, IStringLocalizer<Resource> localize)
        {
            _context = context;
            _localize = localize;
            _logger = LogManager.GetCurrentClassLogger();
        }

        [HttpGet("tokens")]
        public async Task<ActionResult<IEnumerable<object>>> GetEffectiveTokens()
        {
            try
            {
                // These are inner joins, so a permission whose entity, role or access level row is
                // missing drops out. EntityId carries the entity's Uuid as text, not its numeric
                // key.
                var records = await _context.Permissions
                    .Join(_context.Entities, perm => perm.EntityId, entity => entity.Id, (perm, entity) => new { perm, entity })
                    .Join(_context.Roles, h => h.perm.RoleId, role => role.Id, (h, role) => new { h.perm, h.entity, role })
                    .Join(_context.Accesslevels, h => h.perm.AccessLevelId, al => al.Id, (h, al) => new PermissionRoleRecord
                    {
                        EntityId = h.entity.Uuid.ToString(),
                        EntityName = h.entity.Name,
                        RoleId = h.role.Id,
                        RoleName = h.role.Name,
                        AccessLevel = al.Name,
                        PermissionId = h.perm.Id
                    })
                    .ToListAsync();

                // Collecting the ids lets pools for every record load in one query, where Contains
                // becomes an IN list, instead of one query per record.
                var permIds = records.Select(r => r.PermissionId).Distinct().ToList();
                // Maps each permission id to its distinct pool names. A permission with no
                // entitlements gets no key at all, which the TryGetValue fallbacks below cover.
                var poolsLookup = await _context.PoolEntitlements
                    .Where(pe => permIds.Contains(pe.PermissionId))
                    .GroupBy(pe => pe.PermissionId)
                    .ToDictionaryAsync(g => g.Key, g => g.Select(pe => pe.Pool).Distinct().ToList());

                // Example: entity "A" has two permissions for role "Admin", one with access level
                // Write and pools {p2, p1}, one with Read and pools {p1}. They become one entity
                // entry with one role entry: accessLevels [Read, Write] and pools [p1, p2]. Roles
                // are grouped by id and name, so two roles that share a name show up as two
                // entries with the same label.
                var entityGroups = records
                    .GroupBy(r => new { r.EntityId, r.EntityName })
                    .Select(entityGroup => new
                    {
                        entityId = entityGroup.Key.EntityId,
                        entityName = entityGroup.Key.EntityName,
                        roles = entityGroup
                            .GroupBy(r => new { r.RoleId, r.RoleName })
                            .Select(roleGroup => new
                            {
                                role = roleGroup.Key.RoleName,
                                accessLevels = roleGroup.Select(r => r.AccessLevel).Distinct().OrderBy(s => s).ToList(),
                                pools = roleGroup
                                    .SelectMany(r => poolsLookup.TryGetValue(r.PermissionId, out var list) ? list : new List<string>())
                                    .Distinct()
                                    .OrderBy(s => s)
                                    .ToList()
                            })
                            .OrderBy(p => p.role)
                            .ToList()
                    })
                    .OrderBy(e => e.entityName)
                    .ToList();

                // With no permission rows this returns an empty array with status 200.
                return Ok(entityGroups);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error building effective tokens list");
                // The English fallback is used only when no localizer was injected.
                return StatusCode(500, _localize?["Entities_EffectiveTokens_Error"] ?? "Failed to build effective tokens.");
            }
        }

        /// <summary>
        /// One flattened row of the four-way join, one per permission, used only inside
        /// GetEffectiveTokens for in-memory grouping.
        /// </summary>
        private class PermissionRoleRecord
        {
            public string EntityId { get; set; }
            public string EntityName { get; set; }
            public int RoleId { get; set; }
            public string RoleName { get; set; }
            public string AccessLevel { get; set; }
            public int PermissionId { get; set; }
        }

        [HttpGet("tokens/{entityId}")]
        public async Task<ActionResult<IEnumerable<object>>> GetEntityAccess(Guid entityId)
        {
            try
            {
                // The route value is matched against Uuid, not the numeric Id. The numeric Id
                // found here is what filters Permissions below.
                var entity = await _context.Entities.AsNoTracking().FirstOrDefaultAsync(e => e.Uuid == entityId);
                if (entity == null)
                {
                    return NotFound($"Entity with id {entityId} not found.");
                }

                // As in the list endpoint, the inner joins drop a permission whose role or access
                // level row is missing.
                var permRoles = await _context.Permissions
                    .Where(perm => perm.EntityId == entity.Id)
                    .Join(_context.Roles, perm => perm.RoleId, role => role.Id, (perm, role) => new { perm, role })
                    .Join(_context.Accesslevels, h => h.perm.AccessLevelId, al => al.Id, (h, al) => new
                    {
                        PermissionId = h.perm.Id,
                        RoleId = h.role.Id,
                        RoleUuid = h.role.Uuid,
                        RoleName = h.role.Name,
                        AccessLevel = al.Name
                    })
                    .ToListAsync();

                // A found entity without permissions gets the same { entity, roles } shape, with no roles.
                if (permRoles.Count == 0)
                {
                    return Ok(new { entity = entity.Name, roles = new List<object>() });
                }

                var permIds = permRoles.Select(r => r.PermissionId).Distinct().ToList();
                var poolsLookup = await _context.PoolEntitlements
                    .Where(pe => permIds.Contains(pe.PermissionId))
                    .GroupBy(pe => pe.PermissionId)
                    .ToDictionaryAsync(g => g.Key, g => g.Select(pe => pe.Pool).Distinct().ToList());

                // Privileges hang off roles, not permissions, so every permission row with the
                // same role gets the same privilege list.
                var roleIds = permRoles.Select(r => r.RoleId).Distinct().ToList();
                var rolePrivileges = await _context.RolePrivileges
                    .Where(rp => roleIds.Contains(rp.RoleId))
                    .Join(_context.Privileges, rp => rp.PrivilegeId, p => p.Id, (rp, p) => new { rp.RoleId, p.Name, p.DisplayName, p.Description, p.Type })
                    .ToListAsync();

                // Within a role, rows with the same privilege Name collapse to the first one's
                // display name, description and type. A non-empty description is used as a
                // localization key, and a key the localizer cannot resolve comes back as the key
                // text itself. The list is sorted by DisplayName, or by Name when DisplayName is
                // null.
                var privilegesLookup = rolePrivileges
                    .GroupBy(x => x.RoleId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.GroupBy(v => v.Name)
                              .Select(v =>
                              {
                                  var first = v.First();
                                  var description = first.Description;
                                  var localized = _localize != null && !string.IsNullOrEmpty(description) ? _localize[description].Value : description;

                                  return new RolePrivilegeViewModel
                                  {
                                      Name = v.Key,
                                      DisplayName = first.DisplayName,
                                      Description = localized,
                                      Type = first.Type
                                  };
                              })
                              .OrderBy(vm => vm.DisplayName ?? vm.Name)
                              .ToList());

                // Rows are not grouped here. A role holding Read and Write on this entity yields
                // two entries, ordered by role name and then access level, each with its own pool
                // list and the role's shared privileges.
                var result = permRoles
                    .Select(r => new
                    {
                        roleName = r.RoleName,
                        roleUuid = r.RoleUuid,
                        accessLevel = r.AccessLevel,
                        privileges = privilegesLookup.TryGetValue(r.RoleId, out var list) ? list : new List<RolePrivilegeViewModel>(),
                        PoolList = poolsLookup.TryGetValue(r.PermissionId, out var p) ? p : new List<string>()
                    })
                    .OrderBy(x => x.roleName)
                    .ThenBy(x => x.accessLevel)
                    .ToList();

                // Same { entity, roles } shape as the empty case above, so callers can read one
                // format.
                return Ok(new { entity = entity.Name, roles = result });
            }
            catch (Exception ex)
            {
                // The requested Uuid goes into the log line so a failure can be traced to one
                // entity.
                _logger.Error(ex, $"Error building entity access for entity {entityId}");
                return StatusCode(500, _localize?["Entities_EffectiveTokens_Error"] ?? "Failed to build effective tokens.");
            }
        }
    }
}
