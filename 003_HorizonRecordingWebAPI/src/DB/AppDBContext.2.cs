/*
 * Enumerations for the stored states, session types, audit event types, privileges, access levels
 * and token types. Explicit numbers fix each member's integer value, so reordering members does
 * not change it. For PrivilegeCode and AccessLevelType, the member names matter too: the
 * authorization code compares ToString() of these members with strings taken from the access
 * token. Renaming a member therefore changes which token text it matches.
 */
namespace Horizon.Recording.WebAPI.DB
{
    public enum SessionState
    {
        Active = 0,
        ActiveWithPartialSegments = 1,
        ActiveWithFinishedRecordings = 2,
        Finished = 3
    }

    public enum SessionType
    {
        Desktop = 0,
        Application = 1
    }

    public enum SegmentState
    {
        Active = 0,
        ActiveWithPartialSegments = 1,
        ActiveWithFinishedRecordings = 2,
        Finished = 3
    }

    public enum RecordingState
    {
        Active = 0,
        ActiveWithChunks = 1,
        Finished = 2,
        Finalised = 3,
        LockedToFinalise = 4
    }

    public enum AuditType
    {
        Delete = 0,
        Download = 1,
        Play = 2,
        Details = 3,
        SettingsRequest = 4,
        SettingsChange = 5,
        SettingsMigration = 6,

        ADGroupLookup = 7,
        ADGroupRemoval = 8,
        ADGroupAdd = 9,
        AccountPasswordChange = 10,

        SessionLock = 11,
        SessionUnlock = 12,

        Search = 13,
        Logon = 14,
        AuditTrail = 15,
        LDAPVerification = 16,
        RegisterMachine = 17,
        ListMachines = 18,
        DeleteMachines = 19,
        ListRoles = 20,
        DeleteRoles = 21,
        RoleDetails = 22,
        AddRoles = 23,
        RegisterPrivileges = 24,
        ListPrivileges = 25,
        AddPrivileges = 26,
        RemovePrivileges = 27,
        RemovePermissions = 28,
        AddPermissions = 29,
        ListPermissions = 30,
        UnauthorizedRequest = 31
    }

    public enum PrivilegeType
    {
        RECORDING,
        CONFIG,
    }

    /// <summary>
    /// Authorization matches tokens by these names, case-insensitively in HasSessionAccessFilter
    /// but case-sensitively in PrivilegeHandler.
    /// </summary>
    public enum PrivilegeCode
    {
        VIEW_DASHBOARD = 0,
        VIEW_RECORDING = 1,
        LOCK_RECORDING = 2,
        UNLOCK_RECORDING = 3,
        DOWNLOAD_RECORDING = 4,
        DELETE_RECORDING = 5,
        AUDIT_TRAIL = 6, // view audit trail
        ROLE_MANAGEMENT = 7,
        MANAGE_AGENTS = 8,
        SERVICE_SETTINGS = 9
    }

    /// <summary>
    /// Matched by exact name against a token's AccessLevels in CheckAuthorization.
    /// </summary>
    public enum AccessLevelType
    {
        GLOBAL,
        POOL,
        SELF
    }

    public enum TokenType
    {
        machine,
        user,
        Template
    }
}
