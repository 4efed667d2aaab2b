/*
 * Declares asynchronous role-based access control operations: listing roles as DTOs, fetching one
 * role by id, adding and bulk-removing roles, and reading, adding, removing or updating a role's
 * privileges and permissions.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.ViewModels.rbac;

using System;
using System.Collections.Generic;
using System.Buffers.Text;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Services.RBAC
{
     public interface IRbacService
    {
        Task<IEnumerable<RoleDto>> GetRolesAsync();
        Task<Role> GetRoleByIdAsync(Guid roleId);
        Task<RoleDto> AddRoleAsync(RoleInputModel roleInput);
        Task<List<Role>> RemoveRolesAsync(List<Role> roles);
        Task<List<RolePrivilegeViewModel>> GetRolePrivilegesAsync(Guid roleId);
        /// <summary>
        /// Takes a loaded Role rather than an id, as the permission read and remove methods do;
        /// GetRoleByIdAsync can supply that Role.
        /// </summary>
        Task AddRolePrivilegesAsync(Role role, List<string> privileges);
        Task<List<PermissionViewModel>> GetRolePermissionsAsync(Role role);
        Task<List<Permission>> AddRolePermissionsAsync(Guid roleId, List<PermissionViewModel> permissions);
        Task<List<Entity>> RemoveRolePermissionsAsync(Role role, List<Permission> permissions);
        Task<PermissionViewModel> UpdateRolePermissionAsync(Guid roleId, Guid permissionId, PermissionViewModel updated);
    }
}
