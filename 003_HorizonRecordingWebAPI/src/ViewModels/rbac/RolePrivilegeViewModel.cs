/*
 * Describes one privilege a role can hold: its name, display name, description and privilege type.
 */
using System;
using Horizon.Recording.WebAPI.DB;

namespace Horizon.Recording.WebAPI.ViewModels.rbac
{
	public class RolePrivilegeViewModel
	{
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }

		public PrivilegeType Type { get; set; }
	}
}
