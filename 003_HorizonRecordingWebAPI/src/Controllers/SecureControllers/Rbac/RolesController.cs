/*
 * Serves role administration over HTTP for callers who meet the ROLE_MANAGEMENT policy: listing,
 * creating and deleting roles, reading or changing a role's privileges and permissions, and
 * looking up directory groups by name. Input checks run here in the controller and return 400 or
 * 409 before anything is stored, while the stored role changes themselves go through IRbacService.
 * AppDBContext serves the direct lookups those checks need and the audit trail. Each action that
 * passes its checks adds one AuditItem, naming the caller from the NameIdentifier claim, and saves
 * it. Every message shown to callers comes from the localizer.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Services.RBAC;
using Horizon.Recording.WebAPI.ViewModels;
using Horizon.Recording.WebAPI.ViewModels.rbac;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.OpenApi.Extensions;
using NLog;
using Orchestrator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers.Rbac
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "ROLE_MANAGEMENT")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public partial class RolesController : ControllerBase
    {
        /// <summary>
        /// Used directly for validation queries and audit rows; each action calls SaveChangesAsync
        /// itself after adding its audit item.
        /// </summary>
        private readonly AppDBContext _context;
        private readonly IRbacService _rbac;
        private readonly IStringLocalizer<Localize.Resource> _localize;
        /// <summary>
        /// NLog logger named after this class, taken from LogManager in the constructor rather than
        /// injected.
        /// </summary>
        private readonly Logger _logger;

        public RolesController(AppDBContext context, IRbacService rbac, IStringLocalizer<Localize.Resource> localize)
        {
            _context = context;
            _rbac = rbac;
            _localize = localize;
            _logger = NLog.LogManager.GetCurrentClassLogger();
        }

        [HttpGet]
        public async Task<IEnumerable<RoleDto>> Get()
        {
            // The audit row is added only after the roles are read, so a read that throws leaves
            // no audit entry.
            var rolesDtoList = await _rbac.GetRolesAsync();

            // Log the user rights
            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.ListRoles,
                AuditType = "AuditUserRetrievedManageAccess",
                UserName = User.FindFirstValue(ClaimTypes.NameIdentifier)!
            });
            await _context.SaveChangesAsync();

            return rolesDtoList;
        }

        [HttpGet]
        [Route("{roleId}")]
        public async Task<RoleDto> GetById(Guid roleId)
        {
            // The returned Role supplies its Name for the audit record and its RoleDto for the
            // response body.
            var role = await _rbac.GetRoleByIdAsync(roleId);

            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.RoleDetails,
                AuditType = "AuditRoleRequest",
                AffectedObject = role.Name,
                UserName = User.FindFirstValue(ClaimTypes.NameIdentifier)!
            });
            await _context.SaveChangesAsync();

            return role.RoleDto;
        }

        [HttpPost]
        public async Task<IActionResult> Add(RoleInputModel role)
        {
            // A null body or null name becomes an empty string, which the pattern rejects because
            // it needs at least one character, so role is non-null from here on. Example:
            // "Ops_Team-2" passes, while "Ops Team" fails on the space.
            if (!RoleNameRegEx().IsMatch(role?.Name ?? string.Empty))
            {
                return BadRequest(_localize["RoleNameInvalidCharacters"]);
            }

            // Only names that exist in the Privileges table survive this filter, so unknown names
            // in the request play no part in the check below.
            var privileges = _context.Privileges.Where(p => role.Privileges.Contains(p.Name)).ToList();

            // If the role is being assinged any privilege other than Video.View
            if (!privileges.Any(p => p.Name == PrivilegeCode.VIEW_RECORDING.GetDisplayName()))
            {
                // Any RECORDING-type privilege needs the view-recording privilege in the same
                // list. A list with a RECORDING-type privilege but without view-recording is
                // rejected. Adding view-recording, or choosing only non-recording privileges,
                // passes.
                if (privileges.Any(p => p.Type == PrivilegeType.RECORDING))
                {
                    return BadRequest(_localize["RecordingViewPrivilegeRequired"]);
                }
            }

            // Ensure role is unique
            Role? existingRole = await _context.Roles
                .Where(r => r.Name.ToLower() == role.Name.ToLower())
                .FirstOrDefaultAsync();

            // Both sides are lowered, so the match ignores case: "Auditors" conflicts with an
            // existing "auditors" and yields 409.
            if (existingRole != null)
            {
                return Conflict(_localize["RoleWithSameNameExists"]);
            }

            // Ensure permissions include valid entity references
            if (role.Permissions != null)
            {
                // One permission with a missing entity or a blank DN rejects the whole request
                // before the role is created.
                foreach (var permission in role.Permissions)
                {
                    if (permission?.Entity == null || string.IsNullOrWhiteSpace(permission.Entity.Dn))
                    {
                        return BadRequest(_localize["PermissionEntityRequired"]);
                    }
                }
            }

            // Every check has passed by now; the audit row is added after the service returns, so
            // a creation that throws writes no audit entry.
            var createdRole = await _rbac.AddRoleAsync(role);

            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.AddRoles,
                AuditType = "AuditUserAddedRole",
                AffectedObject = role.Name,
                UserName = User.FindFirstValue(ClaimTypes.NameIdentifier)!
            });
            await _context.SaveChangesAsync();

            // The location points at the created role, and the body carries it.
            return CreatedAtAction(nameof(GetById), new { roleId = createdRole.Uuid }, createdRole);
        }

        [HttpPost]
        [Route("delete")]
        public async Task<IActionResult> RemoveRoles([FromBody] List<Guid> roleIds)
        {

            // Deletion is all-or-nothing: each check below returns 400 before any role is removed.
            if (roleIds == null || roleIds.Count == 0)
            {
                return BadRequest(_localize["AtLeastOneRoleIdRequired"]);
            }

 
            // Roles are loaded by Uuid in one query, and these loaded entities are what the
            // service later removes.
            var roles = await _context.Roles
                .Where(r => roleIds.Contains(r.Uuid))
                .ToListAsync();

            // Any requested ID without a matching row ends up here. Example: a request for [A, B]
            // where only A exists gives [B], and the request fails with A left in place. Repeated
            // IDs don't count as missing, since Except yields distinct values.
            var missingRoleIds = roleIds.Except(roles.Select(r => r.Uuid)).ToList();

            // The guard skips both string.Join calls when debug logging is off.
            if (_logger.IsDebugEnabled)
            {
                _logger.Debug("Removing roles {RoleIds}, missing: {MissingRoleIds}", string.Join(", ", roleIds), string.Join(", ", missingRoleIds));
            }

            if (missingRoleIds.Count > 0)
            {
                // The localized text receives the comma-joined missing IDs as format argument 0.
                return BadRequest(string.Format(_localize["RoleNotFound"], string.Join(", ", missingRoleIds)));
            }


            // If even one requested role is built-in, none of the requested roles are removed.
            var builtInRoles = roles.Where(r => r.BuiltIn).ToList();

            if (builtInRoles.Count > 0)
            {
                string names = string.Join(", ", builtInRoles.Select(r => r.Name));

                // Also keep a culture-stable diagnostic log so admins see the exact names in the file
                string msg = _localize?["BuiltInRolesCannotBeDeleted"]?.Value
                             ?? "Built-in roles cannot be deleted.";
                _logger.Error("{Message} Offending role(s): {Names}",
                              msg, names);
                return BadRequest(msg);
            }


            // The list the service returns replaces the loaded one, and its names are what the
            // audit record reports as deleted.
            roles = await _rbac.RemoveRolesAsync(roles);

            string deletedRoleNames = string.Join(", ", roles.Select(r => r.Name));

            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.DeleteRoles,
                AuditType = "AuditUserDeletedRoles",
                AffectedObject = deletedRoleNames,
                UserName = User.FindFirstValue(ClaimTypes.NameIdentifier)!
            });
            await _context.SaveChangesAsync();

            return Ok();
        }

        [HttpGet]
        [Route("{roleId}/privileges")]
        public async Task<List<RolePrivilegeViewModel>> RolePrivileges(Guid roleId)
        {
            // The role is fetched only for its name in the audit record; the privileges are
            // fetched separately by ID.
            var role = await _rbac.GetRoleByIdAsync(roleId);

            var privileges = await _rbac.GetRolePrivilegesAsync(roleId);

            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.ListPrivileges,
                AuditType = "AuditPrivilegesRequest",
                AffectedObject = role.Name,
                UserName = User.FindFirstValue(ClaimTypes.NameIdentifier)!
            });
            await _context.SaveChangesAsync();

            foreach (var rpm in privileges)
            {
                // Descriptions are localized after the audit save, using each stored description
                // as the resource key.
                rpm.Description = _localize[rpm.Description];
            }
            return privileges;
        }

        [HttpPost]
        [Route("{roleId}/privileges")]
        public async Task<IActionResult> AddRolePrivilege(Guid roleId, List<string> privileges)
        {
            var role = await _rbac.GetRoleByIdAsync(roleId);

            // Built-in roles are turned away before the service is called, so their privileges
            // stay as they are.
            if (role.BuiltIn)
            {
                return BadRequest(_localize["BuiltInRoleImmutable"]);
            }

            await _rbac.AddRolePrivilegesAsync(role, privileges);

            // The audit records the privilege names taken straight from the request list, joined
            // with commas.
            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.AddPrivileges,
                AuditType = "AuditUserUpdatedPrivileges",
                AffectedObject = string.Join(", ", privileges),
                UserName = User.FindFirstValue(ClaimTypes.NameIdentifier)!
            });
            await _context.SaveChangesAsync();

            return Ok();
        }

        [HttpGet]
        [Route("{roleId}/permissions")]
        public async Task<List<PermissionViewModel>> RolePermissions(Guid roleId)
        {
            var role = await _rbac.GetRoleByIdAsync(roleId);

            var permissions = await _rbac.GetRolePermissionsAsync(role);

            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.ListPermissions,
                AuditType = "AuditPermissionsRequest",
                AffectedObject = role.Name,
                UserName = User.FindFirstValue(ClaimTypes.NameIdentifier)!
            });
            await _context.SaveChangesAsync();

            return permissions;
        }

        [HttpPost]
        [Route("{roleId}/permissions")]
        public async Task<IActionResult> AddRolePermissions(Guid roleId, [FromBody] List<PermissionViewModel> permissions)
        {
            // A missing or empty list is rejected, and a single permission without an entity DN
            // rejects all of them before anything is added.
            if (permissions == null || permissions.Count == 0)
            {
                return BadRequest(_localize["AtLeastOnePermissionRequired"]);
            }

            foreach (var permission in permissions)
            {
                if (permission?.Entity == null || string.IsNullOrWhiteSpace(permission.Entity.Dn))
                {
                    return BadRequest(_localize["PermissionEntityRequired"]);
                }
            }

            var added = await _rbac.AddRolePermissionsAsync(roleId, permissions);

            // The audit stores each permission's common name, extracted from its entity DN by
            // LDAPHelper and joined with commas.
            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.AddPermissions,
                AuditType = "AuditUserAddedPermissions",
                AffectedObject = string.Join(", ", permissions.Select(e => LDAPHelper.ExtractCommonName(e.Entity.Dn))),
                UserName = User.FindFirstValue(ClaimTypes.NameIdentifier)!
            });

            await _context.SaveChangesAsync();

            return Ok();
        }

        [HttpPost]
        [Route("{roleId}/permissions/delete")]
        public async Task<IActionResult> RemoveRolePermissions(Guid roleId, [FromBody] List<Guid> permissionIds)
        {
            if (permissionIds == null || permissionIds.Count == 0)
            {
                return BadRequest(_localize["AtLeastOnePermissionIdRequired"]);
            }

            Role role = await _rbac.GetRoleByIdAsync(roleId);

            // Both conditions must hold, so an ID that exists but belongs to another role counts
            // as missing. Example: IDs [P1, P2] where P2 sits on a different role give missing
            // [P2], and the request fails without removing P1.
            var permissions = await _context.Permissions
                .Where(p => p.RoleId == role.Id && permissionIds.Contains(p.Uuid))
                .ToListAsync();

            var missingPermissions = permissionIds.Except(permissions.Select(p => p.Uuid)).ToList();

            if (missingPermissions.Count > 0)
            {
                return BadRequest(_localize?["OneOrMorePermissionsNotFoundForRole"]);
            }

            // The audit reports the names of the entities the service returns, not the permission
            // IDs that were sent.
            var roleEntities = await _rbac.RemoveRolePermissionsAsync(role, permissions);

            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.RemovePermissions,
                AuditType = "AuditUserRemovedPermissions",
                AffectedObject = string.Join(", ", roleEntities.Select(e => e.Name)),
                UserName = User.FindFirstValue(ClaimTypes.NameIdentifier)!
            });
            await _context.SaveChangesAsync();

            return Ok();
        }

        [HttpPut]
        [Route("{roleId}/permissions/{permissionId}")]
        public async Task<ActionResult<PermissionViewModel>> UpdateRolePermission(Guid roleId, Guid permissionId, PermissionViewModel permission)
        {
            if (permission == null)
            {
                return BadRequest(_localize["PermissionPayloadRequired"]);
            }

            // The service receives both IDs and the payload; the view model it returns supplies
            // the entity name for the audit and the response body.
            var updated = await _rbac.UpdateRolePermissionAsync(roleId, permissionId, permission);

            // The update is logged under the AddPermissions event type, labelled
            // AuditUserUpdatedPermissions.
            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.AddPermissions,
                AuditType = "AuditUserUpdatedPermissions",
                AffectedObject = updated.Entity.Name,
                UserName = User.FindFirstValue(ClaimTypes.NameIdentifier)!
            });
            await _context.SaveChangesAsync();

            return Ok(updated);
        }

        [HttpGet("groups/{name}")]
        public async Task<List<ADGroup>> GetGroups(string name)
        {
            // An empty name returns an empty list, with no audit record and no directory lookup.
            if (name == null || name.Length == 0)
            {
                return new List<ADGroup>();
            }

            string userId = User.FindFirstValue(ClaimTypes.NameIdentifier)!;

            // Unlike the other actions, the audit row is saved before the lookup, so a lookup that
            // throws is still recorded.
            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.ADGroupLookup,
                AuditType = "AuditADGroupLookup",
                UserName = userId
            });
            await _context.SaveChangesAsync();

            var groups = await ADGroupHelpers.LookupADGroupByName(name, _localize);

            return groups;
        }

        /// <summary>
        /// Source-generated pattern of one or more ASCII letters, digits, underscores or hyphens,
        /// anchored at both ends, so spaces, dots and non-ASCII letters are rejected.
        /// </summary>
        [GeneratedRegex("^[a-zA-Z0-9_-]+$")]
        private static partial Regex RoleNameRegEx();
    }
}
