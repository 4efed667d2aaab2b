/*
 * Gives a user a new JWT in exchange for a refresh token issued at logon. The matching user-type
 * AuthTokens row holds the previous JWT in encrypted form. That JWT is decrypted and read only to
 * copy its claims into a new token from JWTHelper.GetToken. The row is then updated with the new
 * encrypted JWT and the current time.
 */
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.ViewModels.Authentication;
using Microsoft.AspNetCore.Mvc;
using NLog;
using Orchestrator;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers.Authentication
{
    [Route("api/[controller]")]
    [ApiController]
    [ProxyTarget(ProxyTarget.Both)]
    public class RefreshTokenController : ControllerBase
    {
        private AppDBContext _context;

        public RefreshTokenController(AppDBContext context)
        {
            _context = context;
        }
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] RefreshTokenModel value)
        {
            LogManager.GetCurrentClassLogger().Debug("Attemping token refresh");


            // An empty refresh token skips the query, so a blank value cannot match a row stored
            // with no token.
            var token = string.IsNullOrEmpty(value.refreshToken)
                ? null
                : _context.AuthTokens.Where(x=>x.LogonType == TokenType.user && x.RefreshToken == value.refreshToken).FirstOrDefault();


            DBConfiguration helper = new DBConfiguration(_context);
            var config = await helper.GetDbConfig();

            //if user can generate refresh token
            if (token != null)
            {
                var claims = new JwtSecurityTokenHandler().ReadJwtToken(Encryption.DecryptStringFromBase64String(token.UserJWT));

                LogManager.GetCurrentClassLogger().Info("Refreshing JWT Token for user: {0} - for {1} minutes.", token.Name, config.JWTTokenLifeSpanMinutes);
                var JWTToken = Services.JWTHelper.GetToken(claims.Claims.ToList(),
                                config,                            
                                _context);

                var tokenString = new JwtSecurityTokenHandler().WriteToken(JWTToken); 
                token.Registered = System.DateTime.UtcNow;
                token.UserJWT = Encryption.EncryptStringToBase64String(tokenString);

                await _context.SaveChangesAsync();

                // The refresh token itself is not rotated; the same value is returned and stays
                // valid for later refreshes.
                return Ok(new { token = tokenString, refreshToken = value.refreshToken });               
            }

            // The header marks this 401 as a failed refresh.
            Response.Headers.Add("unableToRefreshToken", "unableToRefreshToken");
            return Unauthorized();
        }
    }

}
