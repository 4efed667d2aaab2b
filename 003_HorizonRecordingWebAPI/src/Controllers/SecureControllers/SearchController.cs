using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.ViewModels;
using Orchestrator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Horizon.Recording.WebAPI.DB;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Horizon.Recording.WebAPI.Authorization;
using System.Security.Claims;
using Microsoft.Extensions.Localization;
using NLog;
using System.Linq;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    /// <summary>
    /// This is a controller which performs searches based on a list of search parameters
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "VIEW_RECORDING")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class SearchController(AppDBContext context, IStringLocalizer<Localize.Resource> localizer) : ControllerBase
    {
        private Horizon.Recording.WebAPI.DB.AppDBContext _context = context;
        private readonly IStringLocalizer<Localize.Resource> _localizer = localizer;

        #region POST

        /// <summary>
        /// Perform a search based on a supplied search request
        /// </summary>
        /// <param name="value">A search request object which contains a date range query,
        ///   and two internal/external flags, along with a list of search filters</param>
        /// <returns>A list of Session objects which match the search query</returns>
        [HttpPost]
        public async Task<List<ViewModels.Session>> Post([FromBody] SearchQuery value)
        {
            // The audit row is saved before the search runs, so a search is recorded even if the
            // query later fails.
            var userName = User.FindFirstValue(ClaimTypes.NameIdentifier);

            // Audit the search request
            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.Search,
                AuditType = "AuditSearch",
                UserName = userName
            });

            await _context.SaveChangesAsync();
            // The end date is widened to 23:59:59 of its day so the whole last day is included,
            // e.g. an end of 10 March 00:00 becomes 10 March 23:59:59. Both bounds are strict, so
            // a session starting exactly at either bound is left out.
            var endTime = new DateTime(value.EndTime.Year, value.EndTime.Month, value.EndTime.Day, 23, 59, 59);

            var ReturnObject = new List<ViewModels.Session>();
            // Only the date range is applied in the database; every filter below runs in memory on
            // the loaded list, so a wide range loads all matching sessions first.
            var SessionList = await ControllerHelpers.GetSessionsQuery(_context, User)
                        .Where(x => x.StartTime > value.StartTime && x.StartTime < endTime).AsNoTracking().ToListAsync();

            // Apply the search filters
            foreach (var filter in value.Filter)
            {
                // Username is a case-insensitive substring match and "*" means any user. Pool and
                // launch filters need an exact case-insensitive match and have no wildcard.
                if (filter.FilterType == SearchFilterType.User && filter.Value != "*")
                    SessionList = SessionList.Where(x => x.UserName.ToLower().Contains(filter.Value.ToLower())).ToList();

                if (filter.FilterType == SearchFilterType.Pool)
                    SessionList = SessionList.Where(x => x.FarmOrPoolName?.ToLower() == filter.Value.ToLower()).ToList();

                if (filter.FilterType == SearchFilterType.Launch)
                    SessionList = SessionList.Where(x => x.LaunchID?.ToLower() == filter.Value.ToLower()).ToList();
            }

            // Handling for the internal and external flags. 
            if (!value.External)
            {
                // With both flags false, these two filters remove every session and the result is
                // empty.
                SessionList = SessionList.Where(x => x.IsExternal == false).ToList();
            }
            if (!value.Internal)
            {
                SessionList = SessionList.Where(x => x.IsExternal == true).ToList();
            }

            foreach (DB.Session session in SessionList)
            {
                ReturnObject.Add(ControllerHelpers.GetSession(_localizer, session));

            }
            // Sorting happens after mapping, on the view model's StartTime, so newest sessions
            // come first.
            return ReturnObject.OrderByDescending(x => x.StartTime).ToList();
        }

        #endregion
    }
}
