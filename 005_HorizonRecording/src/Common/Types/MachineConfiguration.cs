using System.Collections.Generic;

namespace Horizon.Recording.Common.Types
{
    /// <summary>The recording settings the server hands to each agent.</summary>
    public class MachineConfiguration
    {
        public int chunkSizeMB { get; set; }
        public int uploadIntervalMinutes { get; set; }
        public bool deleteFinishedRecordingParts { get; set; }
        public bool NotifyUsers { get; set; }
        public string UserNotificationMessage { get; set; }
        public bool recordLocalSessions { get; set; }
        public bool recordRemoteSessions { get; set; }
        public int maxRecordingDurationMinutes { get; set; }
        public bool splitRecordingsByDuration { get; set; }
        /// <summary>Group SIDs whose members are recorded.</summary>
        public List<string> recordingGroups { get; set; }
        /// <summary>The same groups by account name, for agents that match by name.</summary>
        public List<string> recordingGroupNames { get; set; }
        public int MaxWaitTimeForGroupMembershipsSeconds { get; set; }
        public int version { get; set; }
        public string guid { get; set; }
    }
}
