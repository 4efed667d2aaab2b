/*
 * Returns the sorted, distinct launch IDs recorded across all sessions, to any authenticated user.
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
    public class ResourceListController : ControllerBase
    {
        private AppDBContext _context;

        public ResourceListController(AppDBContext context)
        {
            _context = context;
        }


        // GET: api/ResourceList
        /// <summary>
        /// Get list of unique resource names
        /// </summary>
        /// <response code="200">OK - Resource list will be returned</response>
        [HttpGet]
        public async Task<List<string>> Get()
        {
            // Null and empty launch IDs are dropped after Distinct, so the list never has a blank
            // entry. The whole chain runs as one database query without change tracking.
            List<string> result = await _context.Sessions.Select(x => x.LaunchID).Distinct().Where(x => !string.IsNullOrEmpty(x)).OrderBy(x=>x).AsNoTracking().ToListAsync();
            return result;

        }

    }
}
