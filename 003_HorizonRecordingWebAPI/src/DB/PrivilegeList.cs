/*
 * Holds the fixed catalogue of ten privileges, six of type RECORDING and four of type CONFIG. Each
 * entry takes its Name from the text of a PrivilegeCode enum member. It also carries a readable
 * DisplayName and a Description that holds an identifier-style string rather than a sentence.
 */
using System;
using Horizon.Recording.Common;
using Horizon.Recording.WebAPI.Models;



namespace Horizon.Recording.WebAPI.DB
{
    public class PrivilegeList {
        /// <summary>
        /// The field is readonly but the array and its Privilege objects stay mutable. Renaming a
        /// PrivilegeCode member changes the Name produced here. Names must stay distinct, since
        /// AppDBContext puts a unique index on Privilege.Name.
        /// </summary>
        public static readonly Privilege [] All = new Privilege []
        {
            new Privilege { Name = PrivilegeCode.VIEW_RECORDING.ToString (), DisplayName = "View Recording", Description = "PrivilegeDescriptionViewRecording", Type = PrivilegeType.RECORDING },
            new Privilege { Name = PrivilegeCode.VIEW_DASHBOARD.ToString (), DisplayName = "View Dashboard", Description = "PrivilegeDescriptionViewDashboard", Type = PrivilegeType.RECORDING },
            new Privilege { Name = PrivilegeCode.LOCK_RECORDING.ToString (), DisplayName = "Lock Recording", Description = "PrivilegeDescriptionLockRecording", Type = PrivilegeType.RECORDING },
            new Privilege { Name = PrivilegeCode.UNLOCK_RECORDING.ToString (), DisplayName = "Unlock Recording", Description = "PrivilegeDescriptionUnlockRecording", Type = PrivilegeType.RECORDING },
            new Privilege { Name = PrivilegeCode.DOWNLOAD_RECORDING.ToString (), DisplayName = "Download Recording", Description = "PrivilegeDescriptionDownloadRecording", Type = PrivilegeType.RECORDING },
            new Privilege { Name = PrivilegeCode.DELETE_RECORDING.ToString (), DisplayName = "Delete Recording", Description = "PrivilegeDescriptionDeleteRecording", Type = PrivilegeType.RECORDING },
            new Privilege { Name = PrivilegeCode.AUDIT_TRAIL.ToString (), DisplayName = "Audit Trail", Description = "PrivilegeDescriptionAuditTrail", Type = PrivilegeType.CONFIG },
            new Privilege { Name = PrivilegeCode.ROLE_MANAGEMENT.ToString (), DisplayName = "Manage Roles", Description = "PrivilegeDescriptionManageRole", Type = PrivilegeType.CONFIG },
            new Privilege { Name = PrivilegeCode.MANAGE_AGENTS.ToString (), DisplayName = "Manage Agents", Description = "PrivilegeDescriptionManageAgents", Type = PrivilegeType.CONFIG },
            new Privilege { Name = PrivilegeCode.SERVICE_SETTINGS.ToString (), DisplayName = "Service Settings", Description = "PrivilegeDescriptionServiceSettings", Type = PrivilegeType.CONFIG },
        };
    }
}
