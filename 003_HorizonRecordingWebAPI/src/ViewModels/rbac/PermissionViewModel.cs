/*
 * Grants an access level to one directory user or group, told apart by IsGroup, together with a
 * list of pool names.
 */
using System;
using System.Collections.Generic;

namespace Horizon.Recording.WebAPI.ViewModels.rbac
{
	public class PermissionViewModel
	{
		public Guid Uuid { get; set; }
		public AdEntity Entity { get; set; }
		public string AccessLevel { get; set; }
		public bool IsGroup { get; set; }
		public List<string> Pools { get; set; }
	}
}
