/*
 * Maps the requested recording IDs to the sessions that own them, for the session access filter
 * this class extends. Recording rows are read from db.Recordings first. If any distinct requested
 * ID is not returned, the result is an empty list rather than a partial one. Otherwise the
 * distinct session IDs of those rows are loaded from db.Sessions and returned.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Localize;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Security.Claims;

namespace Horizon.Recording.WebAPI.Authorization
{
    /// <summary>
    /// Performs an access check which also validates that the user has privilege on the requested recordings.
    /// </summary>
    public class HasRecordingAccessFilter : HasSessionAccessFilter
    {
        public HasRecordingAccessFilter(PrivilegeCode privilege, IStringLocalizer<Resource> localize = null) : base(privilege, localize)
        {
        }

        protected override async Task<List<Session>> GetSessions(List<int> ids, AppDBContext db)
        {
            if (ids == null || ids.Count == 0)
            {
                logger.Debug(localize?["Download_GetSessionsNoRecordingIds"] ?? "GetSessions called with no recording IDs; returning empty list.");
                return new List<Session>();
            }

            // Deduplicating keeps the count check below valid: ids [4, 4, 7] give a set of two, so
            // two matching rows pass.
            var requestedSet = ids.Distinct().ToHashSet();
            var recordingRows = await db.Recordings
                .Where(r => requestedSet.Contains(r.ID))
                .Select(r => new { r.ID, r.SessionID })
                .ToListAsync();

            // Any shortfall, such as 3 IDs requested and 2 found, returns an empty list instead of
            // the sessions of the recordings that were found.
            if (recordingRows.Count != requestedSet.Count)
            {
                // User asked for recordings they have no DB access to -> this indicates they are not allowed to access session.
                var foundIds = recordingRows.Select(r => r.ID).ToHashSet();
                var missing = requestedSet.Where(id => !foundIds.Contains(id)).ToList();
                logger.Warn(localize?["Download_RecordingIdsMissing", _privilege.ToString(), string.Join(",", missing)] ?? $"User does not have access to all requested recordings with privilege {_privilege}. Missing IDs: {string.Join(",", missing)}");
                return new List<Session>();
            }

            // Collect unique session IDs referenced by the requested recordings
            var sessionIds = recordingRows.Select(r => r.SessionID).Distinct().ToList();

            var result = await db.Sessions
                .Where(s => sessionIds.Contains(s.ID))
                .ToListAsync();

            // Several recordings can share one session, so the count is compared with the distinct
            // session IDs. A missing session is only logged, and the sessions that were found are
            // still returned.
            if (result.Count != sessionIds.Count)
            {
                var foundSessionIds = result.Select(s => s.ID).ToHashSet();
                var missingSessionIds = sessionIds.Where(id => !foundSessionIds.Contains(id)).ToList();
                if (missingSessionIds.Count > 0)
                {
                    logger.Error(localize?["Download_SomeSessionsMissing", string.Join(",", missingSessionIds)] ?? $"Data integrity warning: Some sessions referenced by recordings not found. Missing Session IDs: {string.Join(",", missingSessionIds)}");
                }
            }

            return result;
        }
    }
}
