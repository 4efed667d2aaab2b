using System.Data.Common;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.Runtime;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;

namespace Horizon.Recording.WebAPI.Helpers
{
    /// <summary>
    /// Reads and writes the shared settings (DBServiceSettings) kept as JSON in the single
    /// ServiceSettings row.
    /// </summary>
    public class DBConfiguration
    {
        private readonly AppDBContext _context;

        public DBConfiguration(AppDBContext context)
        {
            _context = context;
        }

        public async Task<DBServiceSettings> GetDbConfig()
        {
            // Only the first row is read, whatever else the table holds. It is untracked because
            // it is only parsed.
            var row = await _context.ServiceSettings.AsNoTracking().FirstOrDefaultAsync();
            return Parse(row);
        }

        public DBServiceSettings GetDbConfigSync()
        {
            return Parse(_context.ServiceSettings.AsNoTracking().FirstOrDefault());
        }

        private static DBServiceSettings Parse(DB.ServiceSettings row)
        {
            // A missing row or empty JSON throws rather than yielding defaults, so callers never
            // work with a blank configuration.
            if (row == null || string.IsNullOrEmpty(row.ServiceConfigJson))
            {
                throw new InvalidOperationException("The database holds no service settings.");
            }
            return JsonConvert.DeserializeObject<DBServiceSettings>(row.ServiceConfigJson);
        }

        /// <summary>
        /// Returns the number of rows written, as SaveChanges does.
        /// </summary>
        public async Task<int> SaveDbConfig(DBServiceSettings settings)
        {
            // Tracked (no AsNoTracking) so that the changes below are saved. Throws the same way
            // as Parse when the row is absent.
            var row = await _context.ServiceSettings.FirstOrDefaultAsync()
                ?? throw new InvalidOperationException("The database holds no service settings.");
            // The whole JSON document is replaced, so every field of settings is written,
            // including ones the caller did not change.
            row.ServiceConfigJson = JsonConvert.SerializeObject(settings);
            // The version goes up by one on every save of the settings.
            row.version++;
            return await _context.SaveChangesAsync();
        }

        public async Task<ServiceSettingsViewModel> ConvertSettingsToViewModel(IStringLocalizer<Resource> localize)
        {
            // Combines the shared settings from the database with the machine-local settings file
            // that is read below.
            DBServiceSettings s = await GetDbConfig();
            Models.ServiceSettings service = ServiceConfiguration.GetConfig();
            var model = new ServiceSettingsViewModel
            {
                RecordingFolder = s.RecordingsFolder,
                ServiceSettings = new DBServiceSettingsView
                {
                    chunkSizeMB = s.chunkSizeMB,
                    uploadIntervalMinutes = s.uploadIntervalMinutes,
                    maxRecordingDurationMinutes = s.maxRecordingDurationMinutes,
                    NotifyUsers = s.NotifyUsers,
                    UserNotificationMessage = s.UserNotificationMessage,
                    conversionWaitTimeSeconds = s.conversionWaitTimeSeconds,
                    conversionChunkSizeMB = s.conversionChunkSizeMB,
                    deleteFinishedRecordingParts = s.deleteFinishedRecordingParts,
                    splitRecordingsByDuration = s.splitRecordingsByDuration,
                    MaxSessionAge = s.MaxSessionAge,
                    recordLocalSessions = s.recordLocalSessions,
                    recordRemoteSessions = s.recordRemoteSessions,
                    enableLDAP = s.enableLDAPAuthentication,
                    MaxWaitTimeForGroupMembershipsSeconds = s.MaxWaitTimeForGroupMembershipsSeconds,
                    MaxAuditAge = s.maxAuditEventAge,
                    ldapConfig = s.LDAPConfig,
                    jwtTokenLifeSpanMinutes = s.JWTTokenLifeSpanMinutes,
                    jwtMachineRefreshTokenLifeSpanDays = s.JWTMachineRefreshTokenLifeSpanDays,
                    machineLifeSpanDays = s.MachineLifeSpanDays,
                    encryptRecordings = s.EncryptRecordings,
                    ConversionThreadCount = s.ConversionThreadCount
                },
                dbConnection = GetConnectionView(service),
                PortSettings = new PortSettingsViewModel
                {
                    MultiPortEnabled = service.MultiPortEnabled,
                    AgentPort = service.AgentPort,
                    AdminPort = service.AdminPort,
                    InternalPort = service.InternalPort
                }
            };
            // A non-empty password posted back to api/Settings is taken as a new plain one, so the
            // stored (encrypted) one is not handed out.
            if (model.ServiceSettings.ldapConfig != null)
            {
                // The settings were deserialised from an untracked row, so clearing the password
                // here changes only the returned model, never the database.
                model.ServiceSettings.ldapConfig.EncryptedPassword = string.Empty;
            }
            // Only the SID is filled; names are left empty here.
            model.RecordingGroups = await _context.RecordingGroups.AsNoTracking().Select(g => new ADGroup { sid = g.SID }).ToListAsync();
            // Only these columns are copied into the view model.
            model.LocalUsers = await _context.LocalUsers.AsNoTracking()
                .Select(u => new LocalUser { ID = u.ID, UserName = u.UserName, Description = u.Description, IsAdmin = u.IsAdmin, BuiltIn = u.BuiltIn })
                .ToListAsync();
            return model;
        }

        /// <summary>
        /// The connection string is shown without its password; HasPassword tells whether one is
        /// stored.
        /// </summary>
        private static DBConnection GetConnectionView(Models.ServiceSettings service)
        {
            // The keys are matched ignoring case, so "password" and "PWD" are found too.
            var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionStringProtection.GetPlainConnectionString(service) };
            bool hasPassword = false;
            // Both spellings are stripped. For example, "Host=db;Password=x" comes back without
            // its Password pair, and HasPassword is true.
            foreach (string key in new[] { "Password", "Pwd" })
            {
                // The |= does not short-circuit, so Remove still runs for "Pwd" after "Password"
                // was found.
                hasPassword |= builder.Remove(key);
            }
            return new DBConnection
            {
                ConnectionType = service.DBType.ToString(),
                ConnectionString = builder.ConnectionString,
                HasPassword = hasPassword,
                dbType = service.DBType switch
                {
                    Models.ServiceSettings.DatabaseType.MSSQL => DBConnection.connectionType.MSSQL,
                    Models.ServiceSettings.DatabaseType.PostgreSQL => DBConnection.connectionType.PostgreSQL,
                    _ => DBConnection.connectionType.SQLite
                }
            };
        }
    }
}
