/*
 * Returns the sorted list of distinct farm or pool names across all recorded sessions, to any
 * authenticated user.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Orchestrator;
using Orchestrator.Common;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize()]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class PoolListController : ControllerBase
    {
        private AppDBContext _context;

        public PoolListController(AppDBContext context)
        {
            _context = context;
        }

        // GET: api/PoolList
        /// <summary>
        /// Get list of unique farm / pool names
        /// </summary>
        /// <response code="200">OK - Farm list will be returned</response>
        [HttpGet]
        public async Task<List<string>> Get()
        {
            // The database runs Distinct and OrderBy. Null names are not filtered out here, unlike
            // the launch-ID list in ResourceListController. AsNoTracking keeps the results out of
            // the change tracker.
            return await _context.Sessions.Select(x => x.FarmOrPoolName).Distinct().OrderBy(x=>x).AsNoTracking().ToListAsync();

        }

    }
}
