/*
 * Provides an authorization requirement that carries privilege codes, and a handler that checks
 * them against the effective-access-token claim. The handler records the request method and path
 * first. It then rejects unauthenticated users, normalises the user id, parses the claim JSON, and
 * succeeds only when every required privilege name appears among the token entries. Each denial
 * writes an UnauthorizedRequest audit row through the injected DB context. A failure to write that
 * row is logged and swallowed, so it never changes the decision. Per-session rules such as pools
 * and SELF access are not checked here; HasSessionAccessFilter handles them.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using System.Security.Claims;
using System.Web;
using ClaimType = Horizon.Recording.WebAPI.DB.ClaimType;

namespace Horizon.Recording.WebAPI.Authorization
{
    /// <summary>
    /// The params list lets one requirement demand several privileges, and all of them must be
    /// held.
    /// </summary>
    public class PrivilegesRequirement(params PrivilegeCode[] privileges) : IAuthorizationRequirement
    {
        public PrivilegeCode[] Privileges { get; } = privileges;
    }

    public class PrivilegeHandler : AuthorizationHandler<PrivilegesRequirement>
    {
        private readonly AppDBContext _db;
        private readonly IStringLocalizer<Resource> _localize;
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();


        /// <summary>
        /// The DB context is used only to store audit rows. The localizer supplies the audit
        /// template and reason texts.
        /// </summary>
        public PrivilegeHandler(AppDBContext db, IStringLocalizer<Resource> localize)
        {
            _db = db;
            _localize = localize;
        }

        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PrivilegesRequirement requirement)
        {
            // Capture request info for auditing (method/path) before early outs
            var (reqMethod, reqPath) = GetRequestInfo(context);
            // 0. Check if user is authenticated
            if (!context.User.Identity.IsAuthenticated)
            {
                if (_logger.IsWarnEnabled)
                {
                    _logger.Warn("User is not authenticated.");
                }
                // With no user id available, the audit row has a null UserName and lists every
                // required privilege as missing.
                await WriteAuditAsync(null, requirement, requirement.Privileges.Select(p => p.ToString()).ToList(), "AuthorizationReasonUnauthenticated", reqMethod, reqPath);
                context.Fail(); // Mark as failed if the user does not have the required privilege
                return;
            }

            // 1. Check if user has the required privilege (extract from JWT)

            var userId = context.User.FindFirstValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
            // Uses the same normalisation as HasSessionAccessFilter, so audit user names match the
            // form used elsewhere.
            userId = HttpUtility.UrlDecode(userId).Split('@')[0].ToLowerInvariant();

            if (_logger.IsDebugEnabled)
            {
                _logger.Debug($"Checking privileges for user " + userId + ", required privileges " + string.Join(", ", requirement.Privileges.Select(p => p.ToString())));
            }

            // Check for privilege
            var effPrivClaim = context.User.Claims.FirstOrDefault(c => c.Type == ClaimType.EffectiveAccessToken);
            if (effPrivClaim == null)
            {
                if (_logger.IsWarnEnabled)
                {
                    _logger.Warn($"User " + userId + " is missing EffectiveAccessToken claim.");
                }
                await WriteAuditAsync(userId, requirement, requirement.Privileges.Select(p => p.ToString()).ToList(), "AuthorizationReasonMissingEffectiveAccessToken", reqMethod, reqPath);
                context.Fail(); // Mark as failed if the user does not have the required privilege
                return;
            }

            List<EffectiveAccessToken> effectivePrivileges;
            try
            {
                // A claim whose JSON is "null" becomes an empty list. A requirement with no
                // privileges still succeeds, because All over an empty set is true.
                effectivePrivileges = JsonConvert.DeserializeObject<List<EffectiveAccessToken>>(effPrivClaim.Value) ?? [];
            }
            catch (Exception ex)
            {
                if (_logger.IsWarnEnabled)
                {
                    _logger.Warn(ex, $"Failed to deserialize EffectiveAccessToken claim for user " + userId + ".");
                }
                await WriteAuditAsync(userId, requirement, requirement.Privileges.Select(p => p.ToString()).ToList(), "AuthorizationReasonInvalidEffectiveAccessToken", reqMethod, reqPath);
                context.Fail(); // Mark as failed if the user does not have the required privilege
                return;
            }
            // Only the privilege names matter here. List<string>.Contains below is case-sensitive,
            // unlike the case-insensitive match in HasSessionAccessFilter.
            var userPrivileges = effectivePrivileges.Select(p => p.Privilege).ToList();

            if (_logger.IsDebugEnabled)
            {
                _logger.Debug($"User {userId} has {userPrivileges.Count} claimed privileges: {string.Join(", ", userPrivileges)}");
            }

            // Check if user has all required privileges
            if (requirement.Privileges.All(p => userPrivileges.Contains(p.ToString())))
            {
                // Log the privileges for debugging purposes
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug($"User " + userId + " has all required privileges: " + string.Join(", ", requirement.Privileges.Select(p => p.ToString())));
                }

                context.Succeed(requirement); // Mark as successful if the user has the required privilege
            }
            else
            {
                // Example: the requirement is VIEW_RECORDING and DOWNLOAD_RECORDING, and the token
                // lists only VIEW_RECORDING. The result is ["DOWNLOAD_RECORDING"].
                var missing = requirement.Privileges.Where(p => !userPrivileges.Contains(p.ToString())).Select(p => p.ToString()).ToList();
                if (_logger.IsWarnEnabled)
                {
                    _logger.Warn($"User {userId} is missing {missing.Count} required privileges: {string.Join(", ", missing)}");
                }
                await WriteAuditAsync(userId, requirement, missing, "AuthorizationReasonMissingPrivileges", reqMethod, reqPath);
            }
            // On missing privileges, context.Fail is not called. The requirement simply stays
            // unmet unless another handler succeeds for it.
            return;
        }

        /// <summary>
        /// Formats the localized AuthorizationAuditTemplate with the reason text, the required
        /// privileges, the missing privileges, the method and the path. SaveChangesAsync commits
        /// the row at once. Any exception, including a template format error, is logged at error
        /// level and swallowed.
        /// </summary>
        private async Task WriteAuditAsync(string userid, PrivilegesRequirement requirement, List<string> missingPrivileges, string reasonKey, string method, string path)
        {
            try
            {
                var audit = new DB.AuditItem
                {
                    Time = DateTime.UtcNow,
                    EventType = AuditType.UnauthorizedRequest,
                    AffectedObject = path,
                    AuditType = AuditType.UnauthorizedRequest.ToString(),
                    UserName = userid,
                    Message = string.Format(_localize["AuthorizationAuditTemplate"], _localize[reasonKey], string.Join(",", requirement.Privileges.Select(p => p.ToString())), string.Join(",", missingPrivileges), method, path)
                };
                await _db.AuditTrail.AddAsync(audit);
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error(ex, "Failed to write authorization failure audit record");
                }
            }
        }

        /// <summary>
        /// Returns empty strings for any other resource type, or when reading the request throws.
        /// </summary>
        private (string method, string path) GetRequestInfo(AuthorizationHandlerContext context)
        {
            try
            {
                // AuthorizationFilter passes AuthorizationFilterContext (has .HttpContext). ASP.NET Core middleware may pass HttpContext directly.
                if (context.Resource is HttpContext httpContext)
                {
                    var m = httpContext.Request?.Method ?? string.Empty;
                    var p = httpContext.Request?.Path.Value ?? string.Empty;
                    return (m, p);
                }
                if (context.Resource is AuthorizationFilterContext afc)
                {
                    var m = afc.HttpContext.Request?.Method ?? string.Empty;
                    var p = afc.HttpContext.Request?.Path.Value ?? string.Empty;
                    return (m, p);
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug(ex, "Failed to extract request info for audit");
                }
            }
            return (string.Empty, string.Empty);
        }
    }
}
