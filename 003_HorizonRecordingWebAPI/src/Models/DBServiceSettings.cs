using Horizon.Recording.WebAPI.Models.Authentication;

namespace Horizon.Recording.WebAPI.Models
{
    /// <summary>
    /// The settings shared by every server on one database, stored as JSON in
    /// DB.ServiceSettings.ServiceConfigJson. The initial values are the seeded defaults.
    /// </summary>
    public class DBServiceSettings
    {
        public string RecordingsFolder { get; set; }
        public LdapConfiguration LDAPConfig { get; set; } = new LdapConfiguration();
        public bool enableLDAPAuthentication { get; set; }
        public bool EncryptRecordings { get; set; } = true;
        public int JWTTokenLifeSpanMinutes { get; set; } = 60;
        public int JWTMachineRefreshTokenLifeSpanDays { get; set; } = 30;
        public int MachineLifeSpanDays { get; set; } = 90;
        public int MaxSessionAge { get; set; } = 365;
        public int maxAuditEventAge { get; set; } = 365;
        public int ConversionThreadCount { get; set; } = 2;
        public int MaxWaitTimeForGroupMembershipsSeconds { get; set; } = 30;
        public bool NotifyUsers { get; set; }
        public string UserNotificationMessage { get; set; } = "";
        public int chunkSizeMB { get; set; } = 10;
        public int uploadIntervalMinutes { get; set; } = 1;
        public int conversionChunkSizeMB { get; set; } = 10;
        public int conversionWaitTimeSeconds { get; set; } = 30;
        public bool deleteFinishedRecordingParts { get; set; } = true;
        public bool splitRecordingsByDuration { get; set; }
        public int maxRecordingDurationMinutes { get; set; } = 60;
        public bool recordLocalSessions { get; set; } = true;
        public bool recordRemoteSessions { get; set; } = true;
    }
}
