/*
 * Registers an agent machine and returns a refresh token for it, and callers need the
 * MANAGE_AGENTS policy. Each valid request adds an audit entry, finds or creates the Machine row
 * by lowercased name, and finds or creates the machine-type TokenObject with that name. Template
 * machines keep one stored refresh token. A new template takes the freshly generated token, an
 * existing template reuses its stored one, and a machine promoted to template takes the generated
 * one. The token row receives the chosen token, the machine's LastSeen is stamped, and the request
 * body is echoed back with RefreshToken filled in.
 */
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NLog;
using Orchestrator;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "MANAGE_AGENTS")]
    [ProxyTarget(ProxyTarget.Agent)]
    public class RegisterMachineController : ControllerBase
    {
        private AppDBContext _context;

        public RegisterMachineController(AppDBContext context)
        {
            _context = context;
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] RegisteredMachine value)
        {

            // An empty name skips all database work and returns a validation problem response.
            if (value.Name.ToString().Length > 0)
            {
                // The caller's name-identifier claim becomes the audit user. The audit row is only
                // added to the context here and is persisted by whichever SaveChangesAsync runs
                // next.
                string UserName = User.FindFirstValue(ClaimTypes.NameIdentifier);

                await _context.AuditTrail.AddAsync(new AuditItem
                {
                    Time = DateTime.UtcNow,
                    EventType = AuditType.RegisterMachine,
                    AuditType = "AuditMachineRegistration",
                    UserName = UserName
                });

                // A new token is generated on every call. Non-template machines always get this
                // fresh value, so each registration replaces their previous token.
                string RefreshToken = JWTHelper.GenerateRefreshToken();

                var ExistingMachine = await _context.Machines.Where(x => x.Name.ToLower() == value.Name.ToLower()).FirstOrDefaultAsync();
                if (ExistingMachine == null)
                {
                    var NewMachine = await _context.Machines.AddAsync(new Machine
                    {
                        IsTemplate = value.IsTemplate,
                        Name = value.Name
                    });
                    await NewMachine.ReloadAsync();
                    ExistingMachine = NewMachine.Entity;
                    if (ExistingMachine.IsTemplate)
                    {
                        ExistingMachine.RefreshToken = RefreshToken;
                    }
                } else
                {
                    // An existing template returns its stored token instead of the fresh one, so
                    // repeated registrations under a template name receive the same value.
                    if (ExistingMachine.IsTemplate)
                    {
                        RefreshToken = ExistingMachine.RefreshToken;
                    }
                }

                // Only promotion to template is handled. A template registered again with
                // IsTemplate false stays a template and keeps its stored token.
                if (!ExistingMachine.IsTemplate && value.IsTemplate)
                {
                    // Changing existing machine to Template
                    LogManager.GetCurrentClassLogger().Info("Changing existing machine to template");
                    ExistingMachine.IsTemplate = true;
                    ExistingMachine.RefreshToken = RefreshToken;
                }

                // The lookup is limited to machine logons, so a token of another logon type with
                // the same name is left untouched.
                var TokenObject = await _context.AuthTokens.Where(x => x.Name.ToLower() == value.Name.ToLower() && x.LogonType == TokenType.machine).FirstOrDefaultAsync();
                if (TokenObject == null)
                {
                    var newToken = await _context.AuthTokens.AddAsync(new TokenObject
                    {
                        LogonType = TokenType.machine,
                        Name = value.Name,
                        Registered = DateTime.UtcNow
                    });
                    // The new token row is saved at once, so it is persisted before its entity is
                    // reloaded and given the refresh token below.
                    await _context.SaveChangesAsync();
                    await newToken.ReloadAsync();
                    TokenObject = newToken.Entity;
                }
                TokenObject.RefreshToken = RefreshToken;
                ExistingMachine.LastSeen = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                // The body of this response is how the caller receives its refresh token.
                value.RefreshToken = RefreshToken;
                return Ok(value);
            }
            return ValidationProblem();

        }
    }
}
