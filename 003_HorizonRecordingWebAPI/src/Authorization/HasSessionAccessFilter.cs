/*
 * An MVC action filter that checks, before an action runs, whether the caller may use the
 * requested recording sessions under the one privilege given at construction. It takes a single
 * session id or a list of ids from the action arguments and parses the effective-access-token
 * claim from JSON. IsAuthorizedSession picks the token entry for the privilege, GetSessions loads
 * the sessions, and CheckAuthorization tests each session against the GLOBAL, SELF and POOL
 * levels. A denial sets context.Result to a Forbid or BadRequest result and returns without
 * calling next, so the action runs only when every requested session passes. The three helpers are
 * virtual and can be overridden.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using NuGet.Protocol;
using System.Security.Claims;
using System.Web;
using ClaimType = Horizon.Recording.WebAPI.DB.ClaimType;

namespace Horizon.Recording.WebAPI.Authorization
{
    /// <summary>
    /// Filter to check if the user has access to the session based on the effective access token.
    /// </summary>
    public class HasSessionAccessFilter : IAsyncActionFilter
    {
        /// <summary>
        /// The token entry whose Privilege string equals this value's enum name, ignoring case, is
        /// the only entry the session checks use.
        /// </summary>
        protected readonly PrivilegeCode _privilege;
        /// <summary>
        /// May be null. Every message then falls back to the inline English text after the ??
        /// operator.
        /// </summary>
        protected readonly IStringLocalizer<Resource> localize;
        protected static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public HasSessionAccessFilter(PrivilegeCode privilege, IStringLocalizer<Resource> localize = null)
        {
            _privilege = privilege;
            this.localize = localize;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // Takes the first argument, in argument order, whose value is a boxed int, whatever
            // its name. OfType skips null values, so an int? argument that is null does not count.
            var sessionId = context.ActionArguments.Values.OfType<int?>().FirstOrDefault();
            // Takes the first List<int> argument in the same way. Only the list type matters, not
            // the parameter name.
            var sessionIds = context.ActionArguments.Values.OfType<List<int>>().FirstOrDefault();
            var user = context.HttpContext.User;
            var userid = user.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
            // Normalises the name-identifier claim by URL-decoding it, cutting it at '@' and
            // lower-casing it. For example, "User1%40example.org" becomes "user1".
            // CheckAuthorization compares this form with Session.UserName.
            userid = HttpUtility.UrlDecode(userid).Split('@')[0].ToLowerInvariant();

            // check for specific claims
            var effectiveAccessTokenClaim = user.Claims.FirstOrDefault(c => c.Type == ClaimType.EffectiveAccessToken);
            if (effectiveAccessTokenClaim == null)
            {
                logger.Error(localize?["Access_NoEffectiveTokens", userid, sessionId] ?? $"User {userid} has no effective access tokens defined in token for session {sessionId}");
                context.Result = new ForbidResult();
                return;
            }

            // The claim value is expected to be a JSON array of EffectiveAccessToken objects, one
            // per privilege.
            var effectiveAccessToken = JsonConvert.DeserializeObject<List<EffectiveAccessToken>>(effectiveAccessTokenClaim.Value);
            if (logger.IsDebugEnabled)
            {
                logger.Debug($"User {userid} has {effectiveAccessToken.Count} effective access tokens. Tokens: {string.Join(", ", effectiveAccessToken.Select(t => t.ToJson()))}");
            }
            if (effectiveAccessToken == null || effectiveAccessToken.Count == 0)
            {
                logger.Error(localize?["Access_NoAccessLevels", userid, sessionId] ?? $"User {userid} has no access levels defined in token for session {sessionId}");
                context.Result = new ForbidResult();
                return;
            }

            // Ensure at least one session identifier is provided
            if (!sessionId.HasValue && (sessionIds == null || sessionIds.Count == 0))
            {
                // The serialized action arguments are appended after the message, so the log shows
                // what the action actually received.
                logger.Error((localize?["Access_NoSessionId"] ?? "No session ID provided for authorization check.") + " Arguments: " + JsonConvert.SerializeObject(context.ActionArguments));
                context.Result = new ForbidResult();
                return;
            }

            // The DB context is taken from the request's service provider, because filter
            // instances are built with only a privilege and a localizer.
            var db = context.HttpContext.RequestServices.GetService<AppDBContext>();
            // Consolidate ids (single or multiple) into a single list
            var ids = new List<int>();
            // When both forms are present, the single id wins and the list is ignored.
            if (sessionId.HasValue)
                ids.Add(sessionId.Value);
            else if (sessionIds != null && sessionIds.Count > 0)
                ids.AddRange(sessionIds);

            // --- Handle single or multiple session IDs ---
            if (ids.Count > 0)
            {
                // IsAuthorizedSession throws KeyNotFoundException only when none of the ids exist.
                // That case becomes a 400 carrying the exception message, while every other denial
                // becomes a 403.
                try
                {
                    if (!await IsAuthorizedSession(ids, effectiveAccessToken, userid, db))
                    {
                        context.Result = new ForbidResult();
                        return;
                    }
                }
                catch (KeyNotFoundException ex)
                {
                    logger.Error(ex, localize?["Access_SessionNotFound", userid, string.Join(",", ids)] ?? "User " + userid + " requested access to non-existent session(s) " + string.Join(",", ids));
                    context.Result = new BadRequestObjectResult(ex.Message);
                    return;
                }
            }
            else
            {
                context.Result = new BadRequestObjectResult("No session id(s) provided.");
                return;
            }

            // Proceed if everything is fine
            await next();
        }

        /// <summary>
        /// Returns false when the token list has no entry for the privilege or when some requested
        /// ids do not exist. It throws when no id resolves at all. Otherwise the result comes from
        /// CheckAuthorization on the loaded sessions.
        /// </summary>
        protected virtual async Task<bool> IsAuthorizedSession(List<int> ids, List<EffectiveAccessToken> tokens, string userid, AppDBContext db)
        {
            // get the effective access token for the session privilege

            var token = tokens.FirstOrDefault(t => t.Privilege.Equals(_privilege.ToString(), StringComparison.OrdinalIgnoreCase));
            // Example: for PrivilegeCode.VIEW_RECORDING, an entry with Privilege "view_recording"
            // matches. Later entries with the same name are ignored.
            if (token == null)
            {
                logger.Warn(localize?["Access_NoPrivilegeToken", userid, _privilege.ToString()] ?? $"User {userid} does not have access to recordings with privilege {_privilege}, no token matched.");
                return false;
            }

            var sessions = await GetSessions(ids, db);
            if (logger.IsDebugEnabled)
            {
                logger.Debug($"User {userid} requested access to {ids.Count} session(s) with privilege {_privilege}. Resolved sessions: {sessions.Count}");
            }

            if (sessions == null || sessions.Count == 0)
            {
                logger.Warn(localize?["Access_NoSessionsResolved", userid, _privilege.ToString()] ?? $"User {userid} does not have access to requested sessions (none resolved) with privilege {_privilege}.");
                throw new KeyNotFoundException(localize?["SessionsNotFound", string.Join(",", ids)] ?? ("Sessions not found for the ids " + string.Join(",", ids)));
            }

            // Validate that all requested IDs were actually found (some may be invalid/non-existent)
            var uniqueRequested = ids?.Distinct().Count() ?? 0;
            // Compares against the distinct count, so duplicates in the request do not cause a
            // false mismatch. For example, [5, 5, 7] gives 2. If only session 5 exists, the count
            // is 1 and the missing list is [7], so access is refused.
            if (sessions.Count != uniqueRequested)
            {
                var foundIds = sessions.Select(s => s.ID).ToHashSet();
                var missingIds = ids.Where(i => !foundIds.Contains(i)).ToList();
                logger.Warn(localize?["Access_SomeSessionsMissing", userid, uniqueRequested, sessions.Count, string.Join(",", missingIds)] ?? $"User {userid} requested {uniqueRequested} session(s) but only {sessions.Count} found. Missing IDs: {string.Join(",", missingIds)}");
                // Missing requested IDs => forbidden (no partial authorization)
                return false;
            }

            return CheckAuthorization(sessions, token, userid);
        }

        /// <summary>
        /// Loads the sessions for the given ids in one query and returns the ones that exist. It
        /// returns an empty list for null or empty input. Missing ids are only logged here, and the
        /// caller decides what they mean.
        /// </summary>
        protected virtual async Task<List<DB.Session>> GetSessions(List<int> ids, AppDBContext db)
        {
            if (ids == null || ids.Count == 0)
            {
                logger.Debug(localize?["Access_GetSessionsNoIds"] ?? "GetSessions invoked with no IDs.");
                return new List<DB.Session>();
            }
            // Duplicates are removed so that the count comparison below measures missing rows, not
            // repeated ids.
            var distinctIds = ids.Distinct().ToList();
            if (distinctIds.Count != ids.Count)
            {
                logger.Debug(localize?["Access_GetSessionsDedup", ids.Count, distinctIds.Count] ?? $"GetSessions de-duplicated {ids.Count} -> {distinctIds.Count} IDs.");
            }

            // Entity Framework turns the Contains call over the in-memory list into an SQL IN
            // clause, so one round trip covers all ids.
            var sessions = await db.Sessions
                .Where(s => distinctIds.Contains(s.ID))
                .ToListAsync();

            if (sessions.Count != distinctIds.Count)
            {
                var found = sessions.Select(s => s.ID).ToHashSet();
                var missing = distinctIds.Where(i => !found.Contains(i)).ToList();

                logger.Warn(localize?["Access_GetSessionsMissing", string.Join(",", missing)] ?? "GetSessions could not resolve all IDs. Missing: " + string.Join(",", missing));
            }

            return sessions;
        }

        /// <summary>
        /// All or nothing: each session must pass GLOBAL, then SELF, then POOL, in that order. The
        /// first session that passes none of them makes the whole call return false.
        /// </summary>
        protected virtual bool CheckAuthorization(List<DB.Session> sessions, EffectiveAccessToken token, string userId)
        {
            // Access levels are matched against the AccessLevelType enum names, so the token must
            // carry those exact member names.
            var globalAccess = token?.AccessLevels.Contains(AccessLevelType.GLOBAL.ToString()) == true;
            var selfAccess = token?.AccessLevels.Contains(AccessLevelType.SELF.ToString()) == true;
            var poolAccess = token?.AccessLevels.Contains(AccessLevelType.POOL.ToString()) == true;
            // Null pools become an empty array, so the POOL check then fails instead of throwing.
            var poolNames = token.Pools ?? [];

            logger.Debug($"User {userId} has privilege {_privilege} with access levels: GLOBAL={globalAccess}, SELF={selfAccess}, POOL={poolAccess} (Pools: {string.Join(",", poolNames)})");

            foreach (var session in sessions)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"Checking access on session [ID: {session.ID} User: {session.UserName} Pool: {session.FarmOrPoolName}], current user: {userId}");
                }

                if (globalAccess)
                {
                    logger.Debug($"User {userId} has global access on session {session.ID}.");
                    continue;
                }

                if (selfAccess && session.UserName == userId)
                {
                    logger.Debug($"User {userId} has self access on session [ID: {session.ID}, User: {session.UserName}].");
                    continue;
                }

                // Pool names are compared ignoring case. For example, token pool "pool-a" grants a
                // session whose FarmOrPoolName is "Pool-A".
                if (poolAccess && poolNames.Contains(session.FarmOrPoolName, StringComparer.OrdinalIgnoreCase))
                {
                    logger.Debug($"User {userId} has pool access on session [ID: {session.ID}, Pool: {session.FarmOrPoolName}].");
                    continue;
                }

                logger.Warn(localize?["Access_SessionNotAuthorized", userId, session.ID] ?? $"User {userId} is not authorized for session {session.ID}.");
                return false;
            }

            // Reached only when every session passed. An empty list would also return true, but
            // IsAuthorizedSession never passes one here.
            return true;
        }
    }
}
