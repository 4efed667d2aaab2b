/*
 * Issues a new machine JWT to an agent that presents its name and a refresh token. The machine
 * must already exist, matched by name without regard to case. A template machine's token is
 * checked against the refresh token on its Machines row, which stays unchanged. Other machines,
 * and template requests from a machine that is not a template, are checked against their
 * machine-type AuthTokens row. That row's refresh token is replaced by the new one on each
 * success.
 */
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Rbac;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NLog;
using Orchestrator;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers.Authentication
{
    [Route("api/[controller]")]
    [ApiController]
    [ProxyTarget(ProxyTarget.Agent)]
    public class RefreshMachineTokenController : ControllerBase
    {
        private AppDBContext _dbContext;
        public RefreshMachineTokenController(AppDBContext _context)
        {
            _dbContext = _context;

        }


        [HttpPost]
        public async Task<IActionResult> Post([FromBody] RegisteredMachine value)
        {
            DBConfiguration helper = new DBConfiguration(_dbContext);
            var config = await helper.GetDbConfig();

            var FoundMachine = await _dbContext.Machines.Where(x => x.Name.ToLower() == value.Name.ToLower()).FirstOrDefaultAsync();
            if (FoundMachine == null)
            {
                LogManager.GetCurrentClassLogger().Warn("No machine found that matches request: {0}", value.Name);
                return Unauthorized();
            }

            if (string.IsNullOrEmpty(value.RefreshToken))
            {
                LogManager.GetCurrentClassLogger().Warn("Machine: {0} attempted to refresh without a refresh token", FoundMachine.Name);
                return Unauthorized();
            }


            // The token, including its new refresh token, is built before the request's refresh
            // token is checked; on the Unauthorized paths below it is not returned.
            var JWTToken = JWTHelper.GetMachineToken(config, _dbContext.ServiceSettings.FirstOrDefault().JWTTokenKey, FoundMachine.Name, FoundMachine.ID, _dbContext);

            // Both the request and the stored machine must claim template status; if only the
            // request does, control falls through to the AuthTokens lookup.
            if (value.IsTemplate && FoundMachine.IsTemplate)
            {
                if (!string.IsNullOrEmpty(FoundMachine.RefreshToken) && FoundMachine.RefreshToken == value.RefreshToken)
                {
                    LogManager.GetCurrentClassLogger().Debug("Refreshing template machine token for: {0}", FoundMachine.Name);
                    FoundMachine.LastSeen = DateTime.UtcNow;
                    await _dbContext.SaveChangesAsync();
                    // A template keeps its stored refresh token, so the one inside the new token
                    // is overwritten before it is returned.
                    JWTToken.RefreshToken = FoundMachine.RefreshToken;
                    return Ok(JWTToken);               
                }
                else
                {
                    LogManager.GetCurrentClassLogger().Warn("A template: {0} attempted to refresh a token that didnt match", FoundMachine.Name);
                    return Unauthorized();
                }
            }


            var ExistingToken = await _dbContext.AuthTokens
                                    .Where(x => x.LogonType == TokenType.machine && x.RefreshToken == value.RefreshToken 
                                    && x.Name.ToLower() == value.Name.ToLower())
                                    .FirstOrDefaultAsync();

            if (ExistingToken != null)
            {
                FoundMachine.LastSeen = DateTime.UtcNow;

                ExistingToken.Registered = DateTime.UtcNow;
                // Rotation: the next refresh from this machine must present the refresh token
                // returned now, not the one just used.
                ExistingToken.RefreshToken = JWTToken.RefreshToken;

                await _dbContext.SaveChangesAsync();

                LogManager.GetCurrentClassLogger().Debug("Refreshed JWT token for machine: {0} successfully.", value.Name);
                return Ok(JWTToken);

            }
            else
            {
                LogManager.GetCurrentClassLogger().Warn("No Token found for machine: {0}", value.Name);
                return Unauthorized();
            }


        }

    }
}
