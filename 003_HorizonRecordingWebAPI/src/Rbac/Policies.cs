/*
 * Defines a fixed set of privilege policies, one for each listed privilege code, each named after
 * its code's enum name and carrying the codes attached to it.
 */
using Horizon.Recording.WebAPI.DB;

namespace Horizon.Recording.WebAPI.Rbac
{
    public class PrivilegePolicy
    {
        /// <summary>
        /// Names come from ToString on the enum, so renaming an enum member renames its policy.
        /// </summary>
        public string Name { get; set; }
        public PrivilegeCode[] Privileges { get; set; }
    }

    public class PolicyDefinitions
    {
        /// <summary>
        /// There are ten policies. VIEW_DASHBOARD and the lock, unlock, download and delete
        /// policies also carry VIEW_RECORDING, so each attaches viewing alongside its own code; the
        /// audit, agent, settings and role policies carry only their own code.
        /// </summary>
        public static readonly PrivilegePolicy[] All = {
            new PrivilegePolicy() { Name = PrivilegeCode.VIEW_RECORDING.ToString(), Privileges = new [] { PrivilegeCode.VIEW_RECORDING } },
            new PrivilegePolicy() { Name = PrivilegeCode.VIEW_DASHBOARD.ToString(), Privileges = new [] { PrivilegeCode.VIEW_RECORDING,PrivilegeCode.VIEW_DASHBOARD } },
            new PrivilegePolicy() { Name = PrivilegeCode.LOCK_RECORDING.ToString(), Privileges = new [] { PrivilegeCode.VIEW_RECORDING,PrivilegeCode.LOCK_RECORDING } },
            new PrivilegePolicy() { Name = PrivilegeCode.UNLOCK_RECORDING.ToString(), Privileges = new [] { PrivilegeCode.VIEW_RECORDING, PrivilegeCode.UNLOCK_RECORDING  } },
            new PrivilegePolicy() { Name = PrivilegeCode.DOWNLOAD_RECORDING.ToString(), Privileges = new [] { PrivilegeCode.VIEW_RECORDING,PrivilegeCode.DOWNLOAD_RECORDING } },
            new PrivilegePolicy() { Name = PrivilegeCode.DELETE_RECORDING.ToString(), Privileges = new [] { PrivilegeCode.VIEW_RECORDING, PrivilegeCode.DELETE_RECORDING } },
            new PrivilegePolicy() { Name = PrivilegeCode.AUDIT_TRAIL.ToString(), Privileges = new [] { PrivilegeCode.AUDIT_TRAIL} },
            new PrivilegePolicy() { Name = PrivilegeCode.MANAGE_AGENTS.ToString(), Privileges = new [] { PrivilegeCode.MANAGE_AGENTS} },
            new PrivilegePolicy() { Name = PrivilegeCode.SERVICE_SETTINGS.ToString(), Privileges = new [] { PrivilegeCode.SERVICE_SETTINGS} },
            new PrivilegePolicy() { Name = PrivilegeCode.ROLE_MANAGEMENT.ToString(), Privileges = new [] { PrivilegeCode.ROLE_MANAGEMENT} },
        };
    }
}
