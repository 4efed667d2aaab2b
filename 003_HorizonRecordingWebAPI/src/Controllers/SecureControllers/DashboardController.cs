/*
 * Serves the dashboard summary for the signed-in user. It reduces the NameIdentifier claim to a
 * lower-case short name and requires an EffectiveAccessToken claim. It then passes both, together
 * with the localizer and database context, to ControllerHelpers.GetDashboardSummary.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.ViewModels;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;

using Orchestrator;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;


namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class DashboardController : ControllerBase
    {

        #region Constructors
        /// <summary>
        /// Constructor for dashboard controller
        /// </summary>
        public DashboardController(AppDBContext context, IStringLocalizer<Horizon.Recording.WebAPI.Localize.Resource> localize)
        {
            _context = context;
            _localize = localize;
        }

        #endregion

        #region Variables

        AppDBContext _context;
        IStringLocalizer<Horizon.Recording.WebAPI.Localize.Resource> _localize;

        #endregion

        #region Public Methods

        /// <summary>
        /// Authorization for this controller is set only on this action, with the VIEW_DASHBOARD
        /// policy.
        /// </summary>
        [HttpGet]
        [Authorize(Policy = "VIEW_DASHBOARD")]
        public async Task<Dashboardview> Get( )
        {

            string userid = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            string username = System.Web.HttpUtility.UrlDecode(userid).Split('@')[0].ToLowerInvariant();

            Claim? userClaim = User.Claims.FirstOrDefault(c => c.Type == ClaimType.EffectiveAccessToken);
            if (userClaim == null)
            {
                // A caller without the EffectiveAccessToken claim gets an exception here, and no
                // summary is built.
                throw new UnauthorizedAccessException("User does not have any permissions.");
            }

            Dashboardview summary = await ControllerHelpers.GetDashboardSummary(userClaim, username, _localize, _context);
            return summary;
        }

        #endregion
    }
}
