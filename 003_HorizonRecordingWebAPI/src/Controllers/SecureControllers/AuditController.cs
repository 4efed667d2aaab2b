/*
 * Returns the full audit trail to callers that pass the AUDIT_TRAIL policy, and records the
 * request itself before reading. Stored rows are read untracked, newest first, and copied into new
 * objects through a JSON round trip. Each copy then gets a localized Message keyed by its
 * AuditType, a UTC-labelled Time and a URL-decoded UserName.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.ViewModels;

using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using Newtonsoft.Json;

using NLog;

using Orchestrator;

using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;


namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "AUDIT_TRAIL")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class AuditController : ControllerBase
    {

        #region Constructors

        /// <summary>
        /// Constructor for AuditController
        /// </summary>
        public AuditController(AppDBContext context, IStringLocalizer<Localize.Resource> localize)
        {
            _context = context;
            _localize = localize;
        }

        #endregion

        #region Variables

        /// <summary>
        /// Application Database context
        /// </summary>
        AppDBContext _context;
        IStringLocalizer<Horizon.Recording.WebAPI.Localize.Resource> _localize;

        #endregion

        #region Public Methods

        /// <summary>
        /// Get Audit entries and return 
        /// </summary>
        [HttpGet]
        public async Task<List<AuditItem>> Get()
        {

            //Get user id from token
            string userid = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);

            // The entry is saved before the query runs, so the list returned by this same call
            // already contains it.
            await _context.AuditTrail.AddAsync(new AuditItem() { Time = DateTime.UtcNow, EventType = AuditType.AuditTrail, AuditType = "AuditUserRequestedTrail", UserName = userid });
            await _context.SaveChangesAsync();

            // AsNoTracking keeps these rows out of the change tracker, and the JSON round trip
            // below creates new instances, so editing Message, Time or UserName is never written
            // back to the table.
            var temp = await _context.AuditTrail.AsNoTracking().OrderByDescending(x => x.Time).ToListAsync();
            string json = JsonConvert.SerializeObject(temp);
            List<AuditItem>? ret = JsonConvert.DeserializeObject<List<AuditItem>>(json);

            if (ret is not null)
            {
                foreach (AuditItem item in ret)
                {
                    if (!string.IsNullOrEmpty(item.AuditType))
                    {
                        if (!string.IsNullOrEmpty(item.AffectedObject))
                        {
                            // The localized text is used as a format string with AffectedObject as
                            // argument {0}; for example, an entry with AffectedObject "user" fills
                            // that name into the resource text where {0} appears.
                            item.Message = string.Format(_localize[item.AuditType], item.AffectedObject);
                        }
                        else
                        {
                            item.Message = _localize[item.AuditType];
                        }
                    }
                    // SpecifyKind only relabels the value as UTC and leaves its ticks unchanged,
                    // so the serialized time is marked as UTC rather than shifted.
                    item.Time = DateTime.SpecifyKind(item.Time, DateTimeKind.Utc);
                    try
                    {
                        // UserName holds the NameIdentifier claim as stored, which can be
                        // URL-encoded; if decoding throws, the encoded value is kept and a warning
                        // is logged.
                        item.UserName = WebUtility.UrlDecode(item.UserName);
                    }
                    catch (Exception e)
                    {
                        var logger = LogManager.GetCurrentClassLogger();
                        logger.Warn("Failed to decode: {0} with Exception: {1}", item.UserName, e.ToString());
                    }

                }

            }


            return ret;
        }
        #endregion
    }
}
