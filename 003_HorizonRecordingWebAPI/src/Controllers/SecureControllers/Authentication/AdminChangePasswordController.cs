/*
 * Lets a caller who passes the SERVICE_SETTINGS policy set a new password for a local account
 * chosen by ID. The handler looks up the account and records an audit entry that names the acting
 * user and marks whether the target is an admin. It saves that entry, then replaces the stored
 * password with a hash of the new one and saves again.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers.Crypto;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NLog;
using Orchestrator;
using System;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Horizon.Recording.WebAPI.Localize;
using Microsoft.Extensions.Localization;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers.Authentication
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "SERVICE_SETTINGS")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class AdminChangePasswordController : ControllerBase
    {
        private IStringLocalizer<Resource> _localize;
        private AppDBContext _context;

        public AdminChangePasswordController(AppDBContext context, IStringLocalizer<Resource> localize)
        {
            _context = context;
            _localize = localize;
        }

        // POST: api/AdminChangePassword
        [HttpPost]
        public IActionResult Post([FromBody] AdminPasswordChange value)
        {
            // An unknown ID returns 400 with a localized message, and nothing is audited or
            // changed.
            var user = _context.LocalUsers.FirstOrDefault(x => x.ID == value.AccountID);

            if (user == null)
            {
                return BadRequest(_localize["AdminPasswordChangeNoUser"]);
            }

            // The acting user comes from the NameIdentifier claim. FindFirstValue returns null
            // when the claim is absent, and that null is then written to the audit entry.
            var currentUser = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // Write to Audit that password was reset
            AuditItem newItem = new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.AccountPasswordChange,
                UserName = currentUser
            };

            // EventType is the same for both cases. Only the AuditType string tells a reset of an
            // admin account apart from a reset of an ordinary one.
            if (user.IsAdmin)
            {
                newItem.AuditType = "AuditAccountPasswordChangeAdmin";
            }
            else
            {
                newItem.AuditType = "AuditAccountPasswordChange";
            }

            _context.AuditTrail.Add(newItem);
            // The audit entry is committed on its own, before the password changes. If the later
            // save fails, the audit record stays.
            _context.SaveChanges();

            // Reset Password
            user.Password = PasswordHashing.HashPassword(value.NewPassword);
            _context.SaveChanges();

            return Ok();
        }
    }
}
