/*
 * Supplies the option lists for the search screen. It returns every distinct hosting parent (farm
 * or pool) name and every distinct launch ID found in the Sessions table, each list sorted, in one
 * SearchParameters object.
 */
using Orchestrator;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Horizon.Recording.WebAPI.DB;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class SearchParameterController : ControllerBase
    {
        private AppDBContext _context;

        public SearchParameterController(AppDBContext context)
        {
            _context = context;
        }

        [HttpGet]
        [Authorize(Policy = "VIEW_RECORDING")]
        public async Task<SearchParameters> Get()
        {
            var sp = new SearchParameters();

            // Distinct runs before OrderBy, so the database sorts only the unique names. A null
            // name present in the table stays in the list as a single entry.
            sp.HostingParent = await _context.Sessions.Select(x => x.FarmOrPoolName).Distinct().OrderBy(x => x).ToListAsync();
            sp.LaunchResources = await _context.Sessions.Select(x => x.LaunchID).Distinct().OrderBy(x => x).ToListAsync();

            return sp;
        }
    }
}
