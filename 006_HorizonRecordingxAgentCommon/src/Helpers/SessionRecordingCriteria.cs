/*
 * Decides whether a Linux session should be recorded by combining a group-membership check with
 * the machine configuration's local and remote recording flags. The single static method loads the
 * machine configuration from RuntimeObjects and, when recording groups are configured, compares
 * them with the user's groups from SessionRecorderAPI.Helper. It then applies recordLocalSessions
 * or recordRemoteSessions, depending on IsExternal. Any exception during evaluation is logged and
 * yields false, so a failed check means the session is not recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Horizon.Recording.xAgent.Common.Runtime;
using Horizon.Recording.xAgent.Common.SessionRecorderAPI;
using Newtonsoft.Json;

namespace Horizon.Recording.xAgent.Common.Helpers
{
    class SessionRecordingCriteria
    {
        public static bool ShouldLinuxSessionBeRecorded(bool IsExternal, int SessionID, string username, string domain, bool ignoreCriteria)
        {
            NLog.LogManager.GetCurrentClassLogger().Info("SessionID: {0} - Checking Recording Criteria for user: {1}", SessionID, username);

            Horizon.Recording.Common.Types.MachineConfiguration machineConfiguration;

            bool RecordingGroupMember;

            try
            {
                // This returns before the configuration is loaded, so the bypass still gives true
                // even if GetMachineConfiguration would throw.
                if (ignoreCriteria)
                {
                    NLog.LogManager.GetCurrentClassLogger().Info("SessionID: {0} - Recording Criteria has been ignored by request for: {1}", SessionID, username);
                    return true;
                }

                machineConfiguration = RuntimeObjects.GetMachineConfiguration();

                NLog.LogManager.GetCurrentClassLogger().Info("sessionID: {0} - Evaluating against recording criteria", SessionID);

                // Membership starts false and becomes true only on a group match or when no
                // recording groups are configured.
                RecordingGroupMember = false;
                // Check group membership
                if (machineConfiguration.recordingGroupNames?.Count > 0)
                {
                    NLog.LogManager.GetCurrentClassLogger().Debug(JsonConvert.SerializeObject(machineConfiguration, Formatting.None));
                    List<string> GroupMemberships = Horizon.Recording.xAgent.Common.SessionRecorderAPI.Helper.GetUserGroupMemberships(username, domain);

                    if (GroupMemberships.Count > 0)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Debug("Comparing recording groups against local groups");
                        // Only the configured names are lowercased, while memberships are compared
                        // exactly as returned. For example, configured "Recorders" becomes
                        // "recorders", which matches a membership of "recorders" but not
                        // "Recorders".
                        List<string> RecordingGroupsToLower = machineConfiguration.recordingGroupNames.Select(x => x.ToLower()).ToList();
                        foreach (string group in GroupMemberships)
                        {
                            NLog.LogManager.GetCurrentClassLogger().Debug("Checking {0} for membership", group);
                            if (RecordingGroupsToLower.Contains(group))
                            {
                                NLog.LogManager.GetCurrentClassLogger().Info("User: {0} is in group: {1} which flagged recording", username, group);
                                RecordingGroupMember = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // An empty membership list leaves RecordingGroupMember false, so the
                        // session is not recorded even when the location flag is on.
                        NLog.LogManager.GetCurrentClassLogger().Warn("SessionID: {0} - Group memberships returned an empty list", SessionID);
                    }
                }
                else
                {
                    NLog.LogManager.GetCurrentClassLogger().Debug("SessionID: {0} - Skipping Group Membership check due to no groups provided", SessionID);
                    // A null recordingGroupNames also lands here, because the lifted comparison
                    // null > 0 is false, so every user passes the group check.
                    RecordingGroupMember = true;
                }

                NLog.LogManager.GetCurrentClassLogger().Debug("SessionID: {0} - Session location is Remote?: {1}", SessionID, IsExternal);

                // IsExternal selects which configuration flag applies, and both branches also
                // require the group check to have passed.
                if (!IsExternal)
                {
                    // Local session - check recording criteria
                    if (machineConfiguration.recordLocalSessions && RecordingGroupMember)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Info("SessionID: {0} - This session is a local session and will be recorded", SessionID);
                        return true;
                    }
                }
                else
                {
                    // Remote Session - check recording criteria
                    if (machineConfiguration.recordRemoteSessions && RecordingGroupMember)
                    {
                        NLog.LogManager.GetCurrentClassLogger().Info("SessionID: {0} - This session is a remote session and will be recorded", SessionID);
                        return true;
                    }
                }
                // This is reached when the applicable location flag is off or the user matched no
                // recording group.
                return false;
            }
            catch (Exception ex)
            {
                // Errors from loading the configuration or looking up groups end here and are
                // treated as do-not-record.
                NLog.LogManager.GetCurrentClassLogger().Error("SessionID: {0} - Failed to evaluate a session for recording: {1}", SessionID, ex.ToString());
                return false;
            }
        }
    }
}
