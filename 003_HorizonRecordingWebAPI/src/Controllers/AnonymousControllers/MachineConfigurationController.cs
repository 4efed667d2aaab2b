/*
 * Serves the recording configuration to callers that pass the MachineOnly policy. A GET first
 * looks in the in-memory cache under one fixed key. On a miss it reads the first ServiceSettings
 * row and deserializes that row's JSON into DBServiceSettings. It copies those values, together
 * with the SIDs of every recording group, into a MachineConfiguration, and resolves the SIDs to
 * account names when LDAP authentication is enabled. The result is then cached. An exception with
 * a DbException anywhere in its inner-exception chain becomes a 503, and any other exception
 * becomes a 500.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using NLog;
using Orchestrator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Horizon.Recording.WebAPI.Localize;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Caching.Memory;
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.Helpers;
using System.Runtime;
using System.Data.Common;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy =  "MachineOnly")]
    [ProxyTarget(ProxyTarget.Agent)]
    public class MachineConfigurationController : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        private AppDBContext _context;
        private readonly IMemoryCache _memoryCache;
        private IStringLocalizer<Resource> _localize;

        /// <summary>
        /// All three dependencies are injected per request. The cache is shared across requests,
        /// while the database context serves only this request.
        /// </summary>
        public MachineConfigurationController(AppDBContext context, IMemoryCache memoryCache, IStringLocalizer<Localize.Resource> localize)
        {
            _memoryCache = memoryCache;
            _context = context;
            _localize = localize;
        }


        // GET: api/MachineConfiguration
        [HttpGet]
        public async Task<IActionResult> Get()
        {
            // Every request and every calling machine shares this one key, so all callers get the
            // same cached object until it expires.
            string cacheKey = "MachineSettings";
            try
            {


                // Look for cache key.
                if (!_memoryCache.TryGetValue(cacheKey, out MachineConfiguration MachineConfig))
                {
                    LogManager.GetCurrentClassLogger().Trace("Machine Settings Cache Miss");
                    // If the table has no rows this is null, and the dereference on the next line
                    // throws. That exception is not a DbException, so the general handler returns
                    // a 500.
                    var currentSettings =
                        await _context.ServiceSettings.FirstOrDefaultAsync();

                    // Most settings live as a JSON string in ServiceConfigJson. The version and
                    // guid assigned below come from columns of the row itself, not from that JSON.
                    DBServiceSettings DBSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<DBServiceSettings>(currentSettings.ServiceConfigJson);

                    // recordingGroups holds the SID of every RecordingGroups row. AsNoTracking
                    // suits this because the rows are only read.
                    MachineConfig = new MachineConfiguration
                    {
                        chunkSizeMB = DBSettings.chunkSizeMB,
                        uploadIntervalMinutes = DBSettings.uploadIntervalMinutes,
                        deleteFinishedRecordingParts = DBSettings.deleteFinishedRecordingParts,
                        NotifyUsers = DBSettings.NotifyUsers,
                        recordLocalSessions = DBSettings.recordLocalSessions,
                        maxRecordingDurationMinutes = DBSettings.maxRecordingDurationMinutes,
                        splitRecordingsByDuration = DBSettings.splitRecordingsByDuration,
                        recordRemoteSessions = DBSettings.recordRemoteSessions,
                        UserNotificationMessage = DBSettings.UserNotificationMessage,
                        recordingGroups = await _context.RecordingGroups.Select(x => x.SID).AsNoTracking().ToListAsync(),
                        version = currentSettings.version,
                        guid = currentSettings.ConfigGuid,
                        MaxWaitTimeForGroupMembershipsSeconds = DBSettings.MaxWaitTimeForGroupMembershipsSeconds
                    };

                    // recordingGroupNames is assigned only inside this branch. With LDAP disabled,
                    // or when the lookup below fails, this method leaves it unset.
                    if (DBSettings.enableLDAPAuthentication)
                    {
                        // The using block disposes the LDAP helper once the lookup is done,
                        // whether or not it succeeded.
                        using (var ldap = new LDAPHelper(DBSettings.LDAPConfig, _localize))
                        {
                            try
                            {
                                string Error_Message = "";
                                // OpenConnection signals failure by returning false and filling
                                // Error_Message, rather than by throwing.
                                if (ldap.OpenConnection(out Error_Message))
                                {
                                    // The SIDs are queried from the database again here instead of
                                    // reusing the list already stored in recordingGroups.
                                    var Groups = ldap.GetGroupBySID(await _context.RecordingGroups.Select(x => x.SID).AsNoTracking().ToListAsync());
                                    MachineConfig.recordingGroupNames = Groups.Select(x => x.sAMAccountName).ToList();
                                }
                                else
                                {
                                    // Bind failures are only logged. The configuration is still
                                    // returned and cached without group names.
                                    LogManager.GetCurrentClassLogger().Error("Failed to bind to ldap: {0}", Error_Message);
                                }

                            }
                            catch (Exception ex)
                            {
                                // Exceptions from the connection or the search are logged and
                                // swallowed. Because the result is still cached, names stay
                                // missing until the entry expires.
                                LogManager.GetCurrentClassLogger().Error("Failed to bind to ldap or search: {0}", ex.ToString());
                            }
                        }
                    }

                    // The entry expires after 450 seconds without a read, or after 10 minutes in
                    // any case. Read every minute, it lasts the full 10 minutes; read once and
                    // then left alone, it drops at 7.5 minutes. High priority makes eviction under
                    // memory pressure less likely.
                    var cacheEntryOptions = new MemoryCacheEntryOptions()
                        .SetAbsoluteExpiration(DateTime.Now.AddMinutes(10))
                        .SetPriority(CacheItemPriority.High)
                        .SetSlidingExpiration(TimeSpan.FromSeconds(450));

                    // Save data in cache.
                    _memoryCache.Set(cacheKey, MachineConfig, cacheEntryOptions);
                }

                // A hit returns the cached object as-is; a miss returns the object that was just
                // built and stored.
                return Ok(MachineConfig);
            }
            catch (Exception ex) when (IsDbUnavailableException(ex))
            {
                LogManager.GetCurrentClassLogger().Error(ex, "Database unavailable while retrieving machine configuration");
                // The body carries a fixed message, so database details reach only the log and not
                // the caller.
                return StatusCode(503, new { error = "Database unavailable. Please try again later." });
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex, "Unexpected error while retrieving machine configuration");
                // Any other failure, including an LDAP helper failing to construct, ends here with
                // a generic 500 body.
                return StatusCode(500, new { error = "An error occurred processing your request." });
            }
        }

        /// <summary>
        /// Walks the exception and each InnerException in turn, so a DbException wrapped one or
        /// more levels down still counts as the database being unavailable.
        /// </summary>
        private static bool IsDbUnavailableException(Exception ex)
        {
            for (Exception? t = ex; t != null; t = t.InnerException)
            {
                if (t is DbException) return true;
            }
            return false;
        }
    }
}
