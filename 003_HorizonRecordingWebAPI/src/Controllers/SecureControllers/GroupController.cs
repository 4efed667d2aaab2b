/*
 * Manages the recording groups table, which is keyed by AD group SID, for callers that pass the
 * SERVICE_SETTINGS policy. GET looks up AD groups by name through ADGroupHelpers and returns the
 * matches. DELETE removes every stored row with a given SID, and POST adds a SID only if it is not
 * already stored. Every lookup, removal and addition writes an audit entry under the caller's
 * NameIdentifier.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Orchestrator;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "SERVICE_SETTINGS")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class GroupController : ControllerBase
    {

        #region Constructors

        /// <summary>
        /// Constructor for AD Group lookup/manipulation Controller
        /// </summary>
        public GroupController(AppDBContext context, IStringLocalizer<Resource> localize)
        {
            _context = context;
            _localize = localize;
        }

        #endregion

        #region Variables

        // Application Context 
        AppDBContext _context;
        // Localization
        IStringLocalizer<Horizon.Recording.WebAPI.Localize.Resource> _localize;
        #endregion
        #region  Public Methods
        /// <summary>
        /// Endpoint to get Single AD Group
        /// </summary>
        [HttpGet("{id}", Name = "GetAdGroup")]
        public async Task<List<ADGroup>> Get(string id)
        {
            //Get user id from token
            string userid = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            // The lookup is audited and saved before the AD query runs, so it is recorded even if
            // the lookup fails.
            await _context.AuditTrail.AddAsync(new AuditItem() { Time = DateTime.UtcNow, EventType = AuditType.ADGroupLookup, AuditType = "AuditADGroupLookup", UserName = userid });
            await _context.SaveChangesAsync();
            // The route id is passed as the group name to search for, not as a SID.
            List<ADGroup> ret = await ADGroupHelpers.LookupADGroupByName(id, _localize);
            return ret;
        }
        /// <summary>
        /// Delete the usergroup by SID
        /// </summary>
        [HttpDelete("{id}")]
        public async Task<IActionResult> Delete(string id)
        {
            string userid = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);

            // Every row with this SID is collected, so duplicate rows are all removed together,
            // and the returned count says how many there were.
            var groups = await _context.RecordingGroups.Where(x => x.SID == id).ToListAsync();
            if (groups.Count() > 0)
            {
                await _context.AuditTrail.AddAsync(new AuditItem() { Time = DateTime.UtcNow, EventType = AuditType.ADGroupRemoval, AuditType = "AuditADGroupRemoval", UserName = userid });
                // The audit is committed in its own save before the removal, so it stands even if
                // the second save fails.
                await _context.SaveChangesAsync();
                _context.RecordingGroups.RemoveRange(groups);
                await _context.SaveChangesAsync();
                return Ok(groups.Count());
            }
            // When no row has this SID, nothing is audited or removed and a 400 response with a
            // localized message is returned.
            return BadRequest(_localize["GroupLookupNoGroupFound"]);
        }

        /// <summary>
        /// Add the provided user group by SID
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] ADGroup group)
        {
            string userid = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            RecordingGroup? existing = await _context.RecordingGroups.Where(x => x.SID == group.sid).FirstOrDefaultAsync();
            if (existing != null)
            {
                // A SID that is already stored gets a 400 response with no audit entry.
                return BadRequest(_localize["GroupLookupAlreadyMember"]);
            }
            // The audit entry and the new group are committed by the single save below, so they
            // are stored together.
            await _context.AuditTrail.AddAsync(new AuditItem() { Time = DateTime.UtcNow, EventType = AuditType.ADGroupAdd, AuditType = "AuditADGroupAdd", UserName = userid });
            // Only the SID from the posted group is kept in the table.
            RecordingGroup newGroup = new RecordingGroup() { SID = group.sid };
            await _context.RecordingGroups.AddAsync(newGroup);
            await _context.SaveChangesAsync();
            return Ok();
        }

        #endregion





    }
}
