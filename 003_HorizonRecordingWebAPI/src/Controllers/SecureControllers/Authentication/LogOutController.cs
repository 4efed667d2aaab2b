/*
 * Ends a user's session. It deletes the stored refresh token that matches the posted value, among
 * user-type logons only, and then signs the caller out of the Cookies scheme.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.ViewModels.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NLog;
using Orchestrator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers.Authentication
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class LogOutController : ControllerBase
    {
        private AppDBContext _context;

        public LogOutController(AppDBContext context)
        {
            _context = context;
        }
        
        // POST: api/LogOut
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] RefreshTokenModel value)
        {
            // The match requires both the user logon type and an exact refresh-token value, so
            // tokens of any other logon type are never removed here.
            TokenObject token = _context.AuthTokens.Where(x => x.LogonType == TokenType.user && value.refreshToken == x.RefreshToken).FirstOrDefault();

            // An unknown or already removed token is not treated as an error; the cookie is still
            // cleared and 200 returned.
            if (token != null)
            {
                _context.AuthTokens.Remove(token);
                _context.SaveChanges();
                LogManager.GetCurrentClassLogger().Info("Logged off user");
            }

            // The cookie sign-out runs whether or not a token row was found.
            await HttpContext.SignOutAsync("Cookies");

            return Ok();
        }

    }
}
