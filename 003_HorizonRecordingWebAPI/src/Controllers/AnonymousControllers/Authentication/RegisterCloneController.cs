/*
 * Lets a template machine register one of its clones by presenting the template's refresh token
 * and the clone's name, and returns the clone's details with a machine JWT. The template is found
 * by its stored refresh token. The clone's Machines row is created on first registration and
 * reused later only if it still carries that same template token. The clone also gets a
 * machine-type AuthTokens row, whose refresh token is replaced by the one inside each new JWT, and
 * RefreshMachineTokenController later checks that value. Database failures map to 503 and other
 * errors to 500.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.Rbac;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Npgsql;
using Orchestrator;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers.Authentication
{
    /// <summary>
    /// This controller/action allows a template to register one of its clones and obtain a JWT so bascally get on the network
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [ProxyTarget(ProxyTarget.Agent)]
    public class RegisterCloneController : ControllerBase
    {
        private AppDBContext _context;
        public RegisterCloneController(AppDBContext context)
        {
            _context = context;
        }


        [HttpPost]
        public async Task<IActionResult> Post([FromBody] RegisteredMachine value)
        {
            try
            {
                // The request's IsTemplate flag must be set, because the refresh token supplied is
                // the template's, not the clone's.
                if (value.IsTemplate == false || string.IsNullOrEmpty(value.RefreshToken))
                {
                    return Unauthorized();
                }

                DBConfiguration helper = new DBConfiguration(_context);
                var config = await helper.GetDbConfig();

                var ParentMachine = _context.Machines.Where(x => x.IsTemplate && x.RefreshToken == value.RefreshToken).FirstOrDefault();
                if (ParentMachine == null)
                {
                    LogManager.GetCurrentClassLogger().Warn("Machine: {0} attempted to register as a clone but the parent could not be found", value.Name);
                    return Unauthorized();
                }

                ParentMachine.LastSeen = DateTime.UtcNow;

                // Only non-template rows are matched, by name without regard to case, so a
                // template row with the same name is not taken for the clone.
                var existingMachine = _context.Machines.Where(x => x.Name.ToLower() == value.Name.ToLower() && x.IsTemplate == false).FirstOrDefault();
                if (existingMachine == null)
                {
                    // A clone keeps its template's refresh token, the link that a re-registration is checked against.
                    var newMachine = _context.Machines.Add(new Machine() { IsTemplate = false, Name = value.Name, RefreshToken = ParentMachine.RefreshToken });
                    await _context.SaveChangesAsync();
                    // Reloading after the save leaves the entity holding its stored values,
                    // including the generated ID that the JWT below is built with.
                    newMachine.Reload();
                    existingMachine = newMachine.Entity;

                    LogManager.GetCurrentClassLogger().Debug("Machine: {0} registered as a clone of {1}.", value.Name, ParentMachine.Name);
                }
                else if (existingMachine.RefreshToken != ParentMachine.RefreshToken)
                {
                    LogManager.GetCurrentClassLogger().Warn("Machine: {0} attempted to register as a clone of {1} but is not one of its clones", value.Name, ParentMachine.Name);
                    return Unauthorized();
                }
                else
                {
                    LogManager.GetCurrentClassLogger().Debug("Machine: {0} re-registered as a clone of {1}.", value.Name, ParentMachine.Name);               
                }

                existingMachine.LastSeen = DateTime.UtcNow;
                await _context.SaveChangesAsync();

                var existingToken = _context.AuthTokens.Where(x => x.LogonType == TokenType.machine && x.Name.ToLower() == value.Name.ToLower()).FirstOrDefault();
                if (existingToken == null)
                {
                    // The row starts without a refresh token; it is filled from the new JWT a few
                    // steps below and saved along with it.
                    var newItem = _context.AuthTokens.Add(new TokenObject() { Name = value.Name, LogonType = TokenType.machine });
                    await _context.SaveChangesAsync();
                    await newItem.ReloadAsync();
                    existingToken = newItem.Entity;
                }

                //return new jwt based on the new machine
                var JWTToken = JWTHelper.GetMachineToken(config, _context.ServiceSettings.FirstOrDefault().JWTTokenKey, value.Name,existingMachine.ID,_context);
                existingToken.RefreshToken = JWTToken.RefreshToken;
                existingToken.Registered = DateTime.UtcNow;

                await _context.SaveChangesAsync();

                //return the machine info and token
                

                SystemPairingData payload = new SystemPairingData();
                // The request model is echoed back as the clone's machine info, now marked
                // non-template and carrying the clone's own refresh token in place of the
                // template's.
                value.IsTemplate = false;
                value.RefreshToken = existingToken.RefreshToken;
                payload.MachineInfo = value;
                payload.Token = JWTToken;

                return Ok(payload);
            }
            catch (FormatException fex)
            {
                LogManager.GetCurrentClassLogger().Error(fex, "Invalid database connection string format during clone registration");
                return StatusCode(503, new { message = "Service configuration error. Please contact your administrator." });
            }
            catch (Exception ex) when (IsDbUnavailableException(ex))
            {
                LogManager.GetCurrentClassLogger().Error(ex, "Database unavailable during clone registration");
                return StatusCode(503, new { message = "Database unavailable. Please try again later." });
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex, "Unexpected error during clone registration");
                // Anything else becomes a 500 with a generic message; the details go only to the
                // log.
                return StatusCode(500, new { message = "An error occurred processing your request." });
            }
        }

        private static bool IsDbUnavailableException(Exception ex)
        {
            // Walks the exception and its chain of inner exceptions, so a DbException wrapped by
            // Entity Framework, such as a DbUpdateException around a provider error, still counts
            // as unavailable.
            for (var inner = ex; inner != null; inner = inner.InnerException)
            {
                if (inner is System.Data.Common.DbException)
                    return true;
            }
            return false;
        }
    }
}
