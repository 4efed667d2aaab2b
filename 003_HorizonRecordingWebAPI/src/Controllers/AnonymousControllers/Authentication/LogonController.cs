/*
 * Exchanges a user name and password for a signed JWT and a refresh token. After the user service
 * authenticates the credentials, the user's name and effective access tokens become claims, and
 * the database configuration feeds JWTHelper.GetToken. A TokenObject row of type user is then
 * saved, holding the refresh token and an encrypted copy of the JWT. RefreshTokenController later
 * finds that row by its refresh token to issue a fresh JWT.
 */
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Services;
using Horizon.Recording.WebAPI.ViewModels.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NLog;
using Orchestrator;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers.Authentication
{
    [Route("api/[controller]")]
    [ApiController]
    [ProxyTarget(ProxyTarget.Both)]
    public class LogonController : ControllerBase
    {
        readonly IUserService _authService;

        AppDBContext _context;

        public LogonController(IUserService authService, AppDBContext context)
        {
            _authService = authService;
            _context = context;
        }

        [HttpPost]
        [AllowAnonymous]
        public async Task<IActionResult> Post([FromBody] LoginViewModel value)
        {
            LogManager.GetCurrentClassLogger().Info("Attempting to authenticate a user: {0}", value.username);

            var user = await _authService.Authenticate(value.username, value.password);
            if (user == null)
            {
                return Unauthorized();
            }



            // Names are percent-escaped before going into claims, so a user name like "ann smith"
            // is stored as "ann%20smith", and readers of the claims must unescape it. The access
            // tokens travel as one JSON string claim.
            var userClaims = new List<Claim> { new Claim(ClaimTypes.NameIdentifier, Uri.EscapeDataString(user.UserName)),
                    new Claim(ClaimType.DisplayName, Uri.EscapeDataString(user.UserName)),
                    new Claim(ClaimType.EffectiveAccessToken,JsonConvert.SerializeObject( user.EffectiveAccessTokens))};


            DBConfiguration helper = new DBConfiguration(_context);
            var config = await helper.GetDbConfig();

            var token = Services.JWTHelper.GetToken(userClaims,
                config,
                    _context);

            var TokenString = new JwtSecurityTokenHandler().WriteToken(token);

            var refreshToken = Services.JWTHelper.GenerateRefreshToken();

            // Each successful logon adds a new row; earlier rows for the same user are left in
            // place.
            await _context.AuthTokens.AddAsync(new TokenObject()
            {
                LogonType = TokenType.user,
                RefreshToken = refreshToken,
                Registered = DateTime.UtcNow,
                Name = user.UserName,
                UserJWT = Encryption.EncryptStringToBase64String(TokenString)
           
            });

            await _context.SaveChangesAsync();


            LogManager.GetCurrentClassLogger().Info("Authenticated: {0} successfully. Returning token to frontend", value.username);


            // The plaintext JWT goes to the client, while only the encrypted form is stored.
            return Ok(new { token = TokenString,
                            refreshToken = refreshToken

            });
        }

    }
}
