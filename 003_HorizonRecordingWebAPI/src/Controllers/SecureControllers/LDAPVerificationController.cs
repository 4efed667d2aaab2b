/*
 * Tests a posted LDAP configuration for SERVICE_SETTINGS callers and returns the result. The
 * attempt is audited and saved synchronously first. The posted EncryptedPassword value is then
 * replaced with the output of Encryption.EncryptStringToBase64String, and the configuration is
 * handed to LDAPHelper.TestConfiguration.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.ViewModels;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;

using Orchestrator;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Horizon.Recording.WebAPI.Models.Authentication;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "SERVICE_SETTINGS")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class LDAPVerificationController : ControllerBase
    {

        #region Constructors

        public LDAPVerificationController(AppDBContext context, IStringLocalizer<Horizon.Recording.WebAPI.Localize.Resource> localize)
        {
            _context = context;
            _localize = localize;
        }
        #endregion

        #region Variables

        AppDBContext _context;
        IStringLocalizer<Horizon.Recording.WebAPI.Localize.Resource> _localize;

        #endregion


        [HttpPost]
        public LDAPTestResult Post([FromBody] LdapConfiguration value)
        {

            var userid = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            _context.AuditTrail.Add(new AuditItem() { Time = DateTime.UtcNow, EventType = AuditType.LDAPVerification, AuditType = "AuditLDAPVerify", UserName = userid });
            // The audit is saved before the test, so failed or throwing tests are still recorded.
            _context.SaveChanges();
            // The posted value is overwritten in place, so LDAPHelper receives the output of
            // EncryptStringToBase64String rather than the raw field.
            value.EncryptedPassword = Encryption.EncryptStringToBase64String(value.EncryptedPassword, null);

            LDAPHelper lDAPHelper = new LDAPHelper(value, _localize);
            return lDAPHelper.TestConfiguration();

        }
    }
}
