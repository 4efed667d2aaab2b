/*
 * Lets a machine rename itself. The caller must pass the MachineOnly policy and present its
 * current name together with a refresh token that matches a stored token row under that name.
 * Template machines cannot be renamed through this route. On success, the machine row and every
 * machine-type token row with the old name take the new name in a single save, and the new name is
 * returned. Otherwise the request gets 401 and nothing changes.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.Common.Types;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Orchestrator;
using Orchestrator.Common;
using System;
using System.Linq;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.Annotations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Horizon.Recording.WebAPI.Authorization;
using System.Security.Claims;
using System.Security.Cryptography;
using NLog;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "MachineOnly")]
    [ProxyTarget(ProxyTarget.Agent)]
    public class RenameMachine : ControllerBase
    {
        private AppDBContext _context;

        public RenameMachine(AppDBContext context)
        {
            _context = context;
        }
                
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] Common.Types.RenameMachine value)
        {
            // Templates are excluded from the lookup, so a template's name always ends in the
            // Unauthorized branch.
            var ExistingMachine = await _context.Machines.Where(x => x.Name.ToLower() == value.Name.ToLower() && !x.IsTemplate).FirstOrDefaultAsync();
            // This check matches any logon type with the old name and the presented refresh token.
            // It proves the caller holds the token, but it does not pick which rows get renamed.
            var TokenObject = await _context.AuthTokens.Where(x => x.Name.ToLower() == value.Name.ToLower() && x.RefreshToken == value.RefreshToken).FirstOrDefaultAsync();
            if (ExistingMachine != null && TokenObject != null)
            {
                LogManager.GetCurrentClassLogger().Info("Machine: {0} requested to renamed itself to: {1}", ExistingMachine.Name, value.NewName);
                ExistingMachine.Name = value.NewName;
                // Token rows are found by name, so they must follow the machine's new name.
                // Renaming "pc01" to "pc02" updates every machine token named "PC01" or "pc01" in
                // any letter case.
                var tokens = await _context.AuthTokens.Where(x => x.Name.ToLower() == value.Name.ToLower() && x.LogonType == TokenType.machine).ToListAsync();
                foreach (var item in tokens)
                {
                    item.Name = value.NewName;
                }
                LogManager.GetCurrentClassLogger().Info("Updated: {0} token references", tokens.Count);

                // A single save commits the machine rename and the token renames together.
                await _context.SaveChangesAsync();
                return Ok(value.NewName);
            } 
            else
            {
                LogManager.GetCurrentClassLogger().Warn("Failed to rename machine from: {0} to {1} as no machine was found", value.Name, value.NewName);
                return Unauthorized();
            }

        }
    }
}
