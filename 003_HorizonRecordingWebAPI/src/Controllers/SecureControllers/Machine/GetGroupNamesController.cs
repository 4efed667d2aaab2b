/*
 * Returns the directory groups that match the configured recording-group SIDs to callers that pass
 * the MachineOnly policy. Results are cached in memory under a fixed key. On a miss it loads the
 * service settings through DBConfiguration and, when LDAP authentication is enabled, opens an LDAP
 * connection and resolves the SIDs. When LDAP is disabled, cannot bind or throws, the list stays
 * empty, and that empty list is cached and returned like any other result.
 */
using System;
using System.Collections.Generic;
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

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy ="MachineOnly")]
    [ProxyTarget(ProxyTarget.Agent)]
    public class GetGroupNamesController : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        private AppDBContext _context;
        private readonly IMemoryCache _memoryCache;
        private IStringLocalizer<Localize.Resource> _localize;
        public GetGroupNamesController(AppDBContext context, IMemoryCache memoryCache, IStringLocalizer<Localize.Resource> localize)
        {
            _memoryCache = memoryCache;
            _context = context;
            _localize = localize;
        }

        // GET: api/GetGroupNames
        [HttpGet]
        public async Task<List<ADGroup>> Get()
        {
            // This key differs from the one MachineConfiguration uses, so group names resolved
            // here and there are cached and expire independently.
            string cacheKey = "GroupNames";
            List<ADGroup> Groups;

            if (!_memoryCache.TryGetValue(cacheKey, out Groups))
            {
                // Starting from an empty list means a disabled or failed LDAP lookup still yields
                // an empty list rather than no value.
                Groups = new List<ADGroup>();
                LogManager.GetCurrentClassLogger().Trace("Group Names Cache Miss");
                // The settings come through the DBConfiguration wrapper around the same context,
                // not from reading ServiceSettings directly.
                DBConfiguration db = new DBConfiguration(_context);
                DBServiceSettings DBSettings = await db.GetDbConfig();


                if (DBSettings.enableLDAPAuthentication)
                {
                    using (var ldap = new LDAPHelper(DBSettings.LDAPConfig, _localize))
                    {
                        try
                        {
                            string Error_Message = "";
                            // On a failed bind, OpenConnection returns false with a message, and
                            // Groups keeps the empty list it started with.
                            if (ldap.OpenConnection(out Error_Message))
                            {
                                Groups = ldap.GetGroupBySID(await _context.RecordingGroups.Select(x=>x.SID).AsNoTracking().ToListAsync());
                            }
                            else
                            {
                                LogManager.GetCurrentClassLogger().Error("Failed to bind to ldap: {0}", Error_Message);
                            }

                        }
                        catch (Exception ex)
                        {
                            // Errors are logged and swallowed, so the caller gets the empty list
                            // instead of an error status.
                            LogManager.GetCurrentClassLogger().Error("Failed to bind to ldap or search: {0}", ex.ToString());
                        }
                    }
                }

                // The entry lasts at most 5 minutes and drops after 180 seconds without a read. An
                // empty list cached after an LDAP failure is therefore served for up to 5 minutes.
                var cacheEntryOptions = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(DateTime.Now.AddMinutes(5))
                .SetPriority(CacheItemPriority.High)
                .SetSlidingExpiration(TimeSpan.FromSeconds(180));

                // Save data in cache.
                _memoryCache.Set(cacheKey, Groups, cacheEntryOptions);
            }

            // A hit returns the cached list without touching the database or LDAP.
            return Groups;
        }
    }
}
