/*
 * Data-transfer classes with no behaviour: group entries, an admin password change, dashboard
 * counts, database connection details, editable service settings, a success/error result and a
 * per-user access snapshot. Their mixed property casing reaches clients as camelCase through the
 * Newtonsoft contract resolver set up in Startup.
 */
using System.Collections.Generic;

namespace Horizon.Recording.WebAPI.ViewModels
{
    #region LDAP

    public class ADGroup
    {
        /// <summary>
        /// Serialized as sAMAccountName, since camelCase only lowers the first letter.
        /// </summary>
        public string sAMAccountName { get; set; }
        public string sid { get; set; }
        public string Dn { get; set; }
    }

    #endregion LDAP

    public class AdminPasswordChange
    {
        /// <summary>
        /// Identifies the account whose password is replaced by NewPassword.
        /// </summary>
        public int AccountID { get; set; }
        public string NewPassword { get; set; }
    }

    public class Dashboardview
    {
        public string StorageLocation { get; set; }
        public int ActiveRecordings { get; set; }
        public int FinishedRecordings { get; set; }
        public int TotalRecordings { get; set; }
        public int TotalSessions { get; set; }
        public int TotalSegments { get; set; }
        public int TotalUsers { get; set; }
        public int AppRecordings { get; set; }
        public string ServerName { get; set; }
        public string DatabaseType { get; set; }
        public int DesktopRecordings { get; set; }
        /// <summary>
        /// The totals and the daily, weekly and monthly sizes are long, so values beyond the int
        /// range fit.
        /// </summary>
        public long TotalStorageUsage { get; set; }
        /// <summary>
        /// Lets the dashboard report a storage location that cannot be reached.
        /// </summary>
        public bool StorageAccessible { get; set; }
        public long DailySize { get; set; }
        public long WeeklySize { get; set; }
        public long MonthlySize { get; set; }
    }
    public class DBConnection
    {
        public string ConnectionType { get; set; }
        public string ConnectionString { get; set; }
        /// <summary>
        /// Unless a converter is added, Newtonsoft writes this enum as its number: SQLite 0, MSSQL
        /// 1, PostgreSQL 2. Reordering the members changes those numbers.
        /// </summary>
        public connectionType dbType { get; set; }
        /// <summary>
        /// A flag that a password is set, carried alongside ConnectionString.
        /// </summary>
        public bool HasPassword { get; set; }
        public enum connectionType
        {
            SQLite,
            MSSQL,
            PostgreSQL,
        };
    }

    public class DBServiceSettingsView
    {
        /// <summary>
        /// The units are carried in the names: MB, minutes, seconds or days.
        /// </summary>
        public int chunkSizeMB { get; set; }
        public int uploadIntervalMinutes { get; set; }
        public int maxRecordingDurationMinutes { get; set; }
        public bool NotifyUsers { get; set; }
        public string UserNotificationMessage { get; set; }
        public int conversionWaitTimeSeconds { get; set; }
        public int conversionChunkSizeMB { get; set; }
        public bool deleteFinishedRecordingParts { get; set; }
        public bool splitRecordingsByDuration { get; set; }
        public int MaxSessionAge { get; set; }
        public bool recordLocalSessions { get; set; }
        public bool recordRemoteSessions { get; set; }
        public bool enableLDAP { get; set; }
        public int MaxWaitTimeForGroupMembershipsSeconds { get; set; }
        public int MaxAuditAge { get; set; }
        public Models.Authentication.LdapConfiguration ldapConfig { get; set; }
        public int jwtTokenLifeSpanMinutes { get; set; }
        public int jwtMachineRefreshTokenLifeSpanDays { get; set; }
        public int machineLifeSpanDays { get; set; }
        public bool encryptRecordings { get; set; }
        public int ConversionThreadCount { get; set; }
    }

    public class ActionResponse
    {
        /// <summary>
        /// Result reports success; ErrorReason holds the reason text when it is false.
        /// </summary>
        public bool Result { get; set; }
        public string ErrorReason { get; set; }
    }

    /// <summary>
    /// Per-user effective RBAC snapshot: the user's privilege label, the access levels and the
    /// pool names the user can reach.
    /// </summary>
    public class EffectiveAccessToken
    {
        /// <summary>Privilege chosen for display.</summary>
        public string Privilege { get; set; }
        /// <summary>Net access levels.</summary>
        public List<string> AccessLevels { get; set; } = new List<string>();
        /// <summary>Pool names the user can reach.</summary>
        public List<string> Pools { get; set; } = new List<string>();
    }
}
