/*
 * Serves the session endpoints: a list of the newest sessions, one session's detail with its
 * recordings, bulk lock, unlock and delete by ID list, and a single delete by ID. Each action adds
 * an AuditItem to AuditTrail, and the bulk actions add one per session their callback handles.
 * Bulk actions hand the ID list and a per-session callback to
 * ControllerHelpers.HandleSessionTasks, which yields the response list. Each callback audits, then
 * calls LockOrUnlockSession or DeleteSession for that session's result. Access is set per action
 * through Authorize policies and HasSessionAccess; the class itself carries no Authorize
 * attribute.
 */
using Orchestrator;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Authorization;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    /// <summary>
    /// This class handles interactions directly with sessions
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class SessionsController(AppDBContext context, IStringLocalizer<Resource> localize) : ControllerBase
    {
        private AppDBContext _context = context;

        private readonly IStringLocalizer<Localize.Resource> _localize = localize;

        /// <summary>
        /// Static NLog logger shared by all instances; it is used only when a requested session ID
        /// is not found.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the top 100 sessions by date
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Authorize(Policy = "VIEW_RECORDING")]
        public async Task<List<ViewModels.Session>> Get()
        {
            // FindFirstValue returns null when the NameIdentifier claim is absent, so the audit
            // row then carries no user name.
            var userName = User.FindFirstValue(ClaimTypes.NameIdentifier);

            // Auditing the read to list
            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.Details,
                AuditType = "AuditSessionList",
                UserName = userName
            });

            // The audit row is saved before the query, so it is stored even if loading the
            // sessions fails afterwards.
            await _context.SaveChangesAsync();

            // GetSessionsQuery, built from the caller's principal, is the base query. Newest first
            // plus Take(100) caps the list at 100 rows, and AsNoTracking fits because the entities
            // are only mapped to view models.
            var Sessions = await ControllerHelpers.GetSessionsQuery(_context, User).OrderByDescending(x => x.StartTime).Take(100).AsNoTracking().ToListAsync();

            var ReturnObject = new List<ViewModels.Session>();
            foreach (DB.Session session in Sessions)
            {
                // Mapping keeps the query order, so the returned list stays newest first.
                var sessionResult = ControllerHelpers.GetSession(_localize, session);
                ReturnObject.Add(sessionResult);
            }

            // then return the list
            return ReturnObject;
        }

        /// <summary>
        /// Returns session detail for a requested session
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("{id}", Name = "GetSession")]
        [Authorize(Policy = "VIEW_RECORDING")]
        [HasSessionAccess(PrivilegeCode.VIEW_RECORDING)]
        public async Task<SessionDetail> Get(int id)
        {
            var userName = User.FindFirstValue(ClaimTypes.NameIdentifier);

            // Get the session object associated with this session
            var s = _context.Sessions.Where(x => x.ID == id).FirstOrDefault();
            // A missing ID is logged with the caller's name and surfaces as a
            // KeyNotFoundException, not as a result object.
            if (s == null)
            {
                _logger.Warn("Session with ID {0} not found for user {1}", id, userName);
                throw new KeyNotFoundException($"Session with ID {id} not found.");
            }

            // The detail is built before the audit because the audit row records the session's
            // user name as AffectedObject.
            var SessionDetail = ControllerHelpers.GetSessionDetail(_localize, s);

            // Auditing the read of session details
            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.Details,
                AuditType = "AuditSessionRequest",
                AffectedObject = SessionDetail.UserName,
                UserName = userName
            });

            // Saving here persists the detail audit before the recordings are loaded.
            await _context.SaveChangesAsync();

            // The session's recordings are read oldest first and appended to the detail in that
            // order.
            var Recordings = await _context.Recordings.Where(x => x.SessionID == id).OrderBy(x => x.StartTime).AsNoTracking().ToListAsync();

            foreach (DB.Recording Recording in Recordings)
            {
                // Each GetRecording call is awaited before the next because it shares this
                // DbContext, and a DbContext does not allow concurrent operations.
                SessionDetail.Recordings.Add(await ControllerHelpers.GetRecording(Recording, _context));
            }

            return SessionDetail;
        }

        /// <summary>
        /// Locks a session
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        [HttpPost("lock")]
        [Authorize(Policy = "LOCK_RECORDING")]
        [HasSessionAccess(PrivilegeCode.LOCK_RECORDING)]
        public async Task<List<SessionTaskResponse>> Lock([FromBody] List<int> ids)
        {
            // The callback pairs each session's ID with the helper's result in a
            // SessionTaskResponse. The audit row is only added to the context here, with no
            // SaveChangesAsync in the callback itself.
            var task = await ControllerHelpers.HandleSessionTasks(ids, _localize, _context, async (session) =>
            {
                var userName = User.FindFirstValue(ClaimTypes.NameIdentifier);

                // Audit the lock request
                await _context.AuditTrail.AddAsync(new AuditItem
                {
                    Time = DateTime.UtcNow,
                    EventType = AuditType.SessionLock,
                    AuditType = "AuditSessionLock",
                    UserName = userName
                });

                // Passing true selects locking; Unlock passes false to the same helper.
                return new SessionTaskResponse { id = session.ID, result = await ControllerHelpers.LockOrUnlockSession(_localize, _context, session, true) };
            });
            return task;
        }

        /// <summary>
        /// Follows the same flow as Lock under the UNLOCK_RECORDING policy, auditing SessionUnlock
        /// instead.
        /// </summary>
        [HttpPost("unlock")]
        [Authorize(Policy = "UNLOCK_RECORDING")]
        [HasSessionAccess(PrivilegeCode.UNLOCK_RECORDING)]
        public async Task<List<SessionTaskResponse>> Unlock([FromBody] List<int> ids)
        {
            var task = await ControllerHelpers.HandleSessionTasks(ids, _localize, _context, async (session) =>
            {
                var userName = User.FindFirstValue(ClaimTypes.NameIdentifier);

                // Audit the unlock request
                await _context.AuditTrail.AddAsync(new AuditItem
                {
                    Time = DateTime.UtcNow,
                    EventType = AuditType.SessionUnlock,
                    AuditType = "AuditSessionUnlock",
                    UserName = userName
                });

                return new SessionTaskResponse { id = session.ID, result = await ControllerHelpers.LockOrUnlockSession(_localize, _context, session, false) };
            });
            return task;
        }

        [HttpPost("delete")]
        [Authorize(Policy = "DELETE_RECORDING")]
        [HasSessionAccess(PrivilegeCode.DELETE_RECORDING)]
        public async Task<List<SessionTaskResponse>> Delete([FromBody] List<int> ids)
        {
            // The bulk delete writes the same AuditSessionDelete entry as the single-ID delete,
            // reading the user name inside the initializer.
            var task = await ControllerHelpers.HandleSessionTasks(ids, _localize, _context, async (session) =>
            {
                // Audit the deletion
                await _context.AuditTrail.AddAsync(new AuditItem
                {
                    Time = DateTime.UtcNow,
                    EventType = AuditType.Delete,
                    AuditType = "AuditSessionDelete",
                    UserName = User.FindFirstValue(ClaimTypes.NameIdentifier)
                });

                return new SessionTaskResponse { id = session.ID, result = await ControllerHelpers.DeleteSession(_localize, _context, session) };
            });
            return task;
        }

        /// <summary>
        /// Deletes the specified session
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete("{id}")]
        [Authorize(Policy = "DELETE_RECORDING")]
        [HasSessionAccess(PrivilegeCode.DELETE_RECORDING)]
        public async Task<ActionResponse> Delete(int id)
        {
            var userName = User.FindFirstValue(ClaimTypes.NameIdentifier);

            // Audit the delete operation performed
            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.Delete,
                AuditType = "AuditSessionDelete",
                UserName = userName
            });

            // The audit is saved before the lookup, so a row is written even when no session has
            // this ID.
            await _context.SaveChangesAsync();

            // FirstOrDefaultAsync yields null for an unknown ID, and that value is passed to
            // DeleteSession as is.
            var session = await _context.Sessions.FirstOrDefaultAsync(s => s.ID == id);
            // DeleteSession's ActionResponse is returned unchanged.
            var results = await ControllerHelpers.DeleteSession(_localize, _context, session);

            return results;
        }
    }
}
