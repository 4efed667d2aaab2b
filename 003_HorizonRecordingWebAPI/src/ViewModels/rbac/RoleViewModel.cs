/*
 * RoleInputModel carries a role with its privilege names and full permission entries. RoleDto is a
 * lighter summary with a UUID, a built-in flag and only a count of permissions.
 */
using System;
using System.Collections.Generic;

namespace Horizon.Recording.WebAPI.ViewModels.rbac
{
	public class RoleInputModel
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string[] Privileges { get; set; }
		public List<PermissionViewModel> Permissions { get; set; }
	}
	

	public class RoleDto
	{
		public Guid Uuid { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public bool BuiltIn { get; set; }
		public int PermissionsCount { get; set; }
	}
}
