/*
 * Reads and replaces the service's stored settings through an authorized HTTP endpoint. Both
 * actions first write an audit entry naming the caller and save it. They then use a
 * DBConfiguration helper built over the same injected context. GET returns a localized view model.
 * POST builds a fresh DBServiceSettings from the request body and saves it. POST reads the
 * existing settings JSON only to keep the stored LDAP password when none is sent and to keep the
 * recordings folder unchanged.
 */
using System.Security.Claims;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using NLog;
using Horizon.Recording.WebAPI.Models;
using Newtonsoft.Json;
using Orchestrator;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    /// <summary>
    /// Every action is reached under api/Settings and requires the SERVICE_SETTINGS authorization
    /// policy.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "SERVICE_SETTINGS")]
    [ProxyTarget(Orchestrator.ProxyTarget.Frontend)]
    public class SettingsController : ControllerBase
    {
        static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared with the DBConfiguration helper each action creates, so audit rows and settings
        /// changes go through one context.
        /// </summary>
        private AppDBContext _context;
        private IStringLocalizer<Resource> _localize;

        public SettingsController(AppDBContext context, IStringLocalizer<Resource> localize)
        {
            _context = context;
            _localize = localize;
        }

        // GET: api/Settings
        [HttpGet]
        public async Task<ServiceSettingsViewModel> Get()
        {
            // FindFirstValue returns null when the name identifier claim is missing, and that null
            // is stored in the audit entry as it is.
            string userName = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            await _context.AuditTrail.AddAsync(new AuditItem()
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.SettingsRequest,
                AuditType = "AuditSettingsRequest",
                UserName = userName
            });
            // Saved before the settings are read, so the request is recorded even if building the
            // view model fails.
            await _context.SaveChangesAsync();

            DBConfiguration dbHelper = new DBConfiguration(_context);
            ServiceSettingsViewModel settings = await dbHelper.ConvertSettingsToViewModel(_localize);


            return settings;
        }

        /// <summary>
        /// Replaces the whole settings object: a field left out of the body takes its default
        /// instead of the stored value, except for the LDAP password and recordings folder.
        /// NotifyUsers is set to true whatever the request holds.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] DBServiceSettingsView value)
        {

            try
            {
                string userName = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
                await _context.AuditTrail.AddAsync(new AuditItem()
                {
                    Time = DateTime.UtcNow,
                    EventType = AuditType.SettingsChange,
                    AuditType = "AuditSettingsChange",
                    UserName = userName
                });
                // Committed on its own, so the change attempt stays in the audit trail even when
                // the update below throws.
                await _context.SaveChangesAsync();

                DBConfiguration dbHelper = new DBConfiguration(_context);

                // If no settings row exists this is null, the deserialization that follows throws,
                // and the catch turns that into a BadRequest.
                DB.ServiceSettings dbServiceSettings = await _context.ServiceSettings.FirstOrDefaultAsync();

                // Stored settings are read only to carry over the LDAP password and recordings
                // folder; every other field comes from the request.
                var splitRecordingSettings = JsonConvert.DeserializeObject<DBServiceSettings>(dbServiceSettings.ServiceConfigJson);

                var dbSettings = new DBServiceSettings()
                {
                    chunkSizeMB = value.chunkSizeMB,
                    UserNotificationMessage = value.UserNotificationMessage,
                    conversionChunkSizeMB = value.conversionChunkSizeMB,
                    conversionWaitTimeSeconds = value.conversionWaitTimeSeconds,
                    deleteFinishedRecordingParts = value.deleteFinishedRecordingParts,
                    MaxSessionAge = value.MaxSessionAge,
                    NotifyUsers = true,
                    splitRecordingsByDuration = value.splitRecordingsByDuration,
                    maxRecordingDurationMinutes = value.maxRecordingDurationMinutes,
                    recordLocalSessions = value.recordLocalSessions,
                    recordRemoteSessions = value.recordRemoteSessions,
                    uploadIntervalMinutes = value.uploadIntervalMinutes,
                    enableLDAPAuthentication = value.enableLDAP,
                    MaxWaitTimeForGroupMembershipsSeconds = value.MaxWaitTimeForGroupMembershipsSeconds,
                    maxAuditEventAge = value.MaxAuditAge,
                    ConversionThreadCount = value.ConversionThreadCount,
                    JWTMachineRefreshTokenLifeSpanDays = value.jwtMachineRefreshTokenLifeSpanDays,
                    JWTTokenLifeSpanMinutes = value.jwtTokenLifeSpanMinutes,
                    MachineLifeSpanDays = value.machineLifeSpanDays,
                    EncryptRecordings = value.encryptRecordings
                };

                // A non-empty password from the request is treated as a new plaintext password to
                // encrypt; an empty one (the settings GET hands out none) keeps the stored password,
                // while the other LDAP fields come from the request.
                if (value.ldapConfig.EncryptedPassword.Length > 0)
                {
                    // Take the new password from the GUI and encrypt it
                    dbSettings.LDAPConfig = value.ldapConfig;
                    // Example: a request password "abc" reaches SaveDbConfig only in its encrypted
                    // Base64 form. The request's ldapConfig object is the same instance, so it now
                    // holds the encrypted text too.
                    dbSettings.LDAPConfig.EncryptedPassword = Encryption.EncryptStringToBase64String(value.ldapConfig.EncryptedPassword, null);
                }
                else
                {
                    // Keep the old password
                    dbSettings.LDAPConfig = value.ldapConfig;
                    // The null-conditional makes a stored configuration without an LDAP section
                    // yield a null password instead of throwing.
                    dbSettings.LDAPConfig.EncryptedPassword = splitRecordingSettings.LDAPConfig?.EncryptedPassword;
                }

                // The request cannot change the recordings folder, because it is always copied
                // from the stored settings.
                dbSettings.RecordingsFolder = splitRecordingSettings.RecordingsFolder;

                // The integer returned by SaveDbConfig is passed back unchanged as the 200
                // response body.
                int result = await dbHelper.SaveDbConfig(dbSettings);
                return Ok(result);

            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, is inserted into the localized
                // failure message and sent as the 400 body.
                string json = String.Format(_localize["SettingsChangeFailureMessage"], ex.ToString());
                return BadRequest(json);
            }
        }      
    }
}
