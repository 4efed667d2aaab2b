/*
 * Lists every privilege row for callers who meet the ROLE_MANAGEMENT policy. Before returning
 * them, it replaces each row's display name, name and description with the localized text stored
 * under that value as the key.
 */
using Horizon.Recording.WebAPI.DB;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Orchestrator;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers.Rbac
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(Policy = "ROLE_MANAGEMENT")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class PrivilegesController : ControllerBase
    {
        private readonly AppDBContext _context;
        private readonly IStringLocalizer<Localize.Resource> _localize;


        public PrivilegesController(AppDBContext context, IStringLocalizer<Localize.Resource> localize)
        {
            _context = context;
            _localize = localize;
        }


        [HttpGet]
        public async Task<IEnumerable<Privilege>> Get()
        {
            // The whole table is loaded, and the rows are then changed in memory and returned;
            // this method never calls SaveChanges. A stored value with no resource entry comes
            // back unchanged, because the localizer returns the key itself when it finds nothing.
            var privileges = await _context.Privileges.ToListAsync();
            privileges.ForEach(p =>
            {
                p.DisplayName = _localize[p.DisplayName];
                p.Name = _localize[p.Name];
                p.Description = _localize[p.Description];
            });
            return privileges;
        }
    }
}
