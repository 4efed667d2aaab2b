/*
 * Returns every access level stored in the database to callers that satisfy the ROLE_MANAGEMENT
 * policy. It reads them through the database context that ASP.NET Core passes to the constructor.
 */
using Horizon.Recording.WebAPI.DB;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Orchestrator;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers.Rbac
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(Policy = "ROLE_MANAGEMENT")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class AccessLevelsController : ControllerBase
    {
        private readonly AppDBContext _context;

        public AccessLevelsController(AppDBContext context)
        {
            _context = context;
        }

        // GET: api/AccessLevels
        [HttpGet]
        public async Task<IEnumerable<Accesslevel>> Get()
        {
            // Loads the whole table with no filter or ordering, so the response order is whatever
            // the database returns. An empty table yields an empty JSON array.
            var accesslevels = await _context.Accesslevels.ToListAsync();
            return accesslevels;
        }
    }
}
