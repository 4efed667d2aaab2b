/*
 * Builds the credentials handed out at sign-in. GetToken creates a signed access token that lives
 * for one third of the configured span, and GenerateRefreshToken produces a random opaque string
 * to go with it. The signing key is read from the first ServiceSettings row on every call. That
 * row must exist: if the table is empty, FirstOrDefault returns null and reading its key throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

namespace Horizon.Recording.WebAPI.Services
{
    public static class JWTHelper
    {

        //  Generates a random string with cryptographically secure characters.
        public static string GenerateRefreshToken()
        {
            // 32 random bytes encode as 44 Base64 characters. That is 11 groups of 4 characters,
            // and the last group ends in one '='.
            byte[] number = new byte[32];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                random.GetBytes(number);
                return Convert.ToBase64String(number);
            }
        }

        public static System.IdentityModel.Tokens.Jwt.JwtSecurityToken GetToken(List<Claim> claims, DBServiceSettings config, AppDBContext context) 
        {
            NLog.LogManager.GetCurrentClassLogger().Debug("Generating a token with lifespan: {0}", (config.JWTTokenLifeSpanMinutes / 3));
            // Integer division: a setting of 60 gives 20 minutes, and any setting below 3 gives 0,
            // so the token expires at the instant it is issued.
            var expiry = DateTime.Now.AddMinutes(config.JWTTokenLifeSpanMinutes / 3);

            //  The refresh token is a non-JWT token, so we donot need to worry about passing our expiry time.
            NLog.LogManager.GetCurrentClassLogger().Debug("Adding refresh token with duration: {0}", config.JWTTokenLifeSpanMinutes);

            // The key text is turned into bytes as UTF-8, so changing the stored key makes every
            // token signed with the old key fail validation.
            var authSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(context.ServiceSettings.FirstOrDefault().JWTTokenKey));
            var signingCredentials = new SigningCredentials(authSigningKey, SecurityAlgorithms.HmacSha256);

            // Issuer and audience are fixed strings, and whatever validates these tokens has to
            // expect exactly these two values.
            var token = new System.IdentityModel.Tokens.Jwt.JwtSecurityToken("HorizonSessionRecording", "Everyone", claims, DateTime.Now , expiry, signingCredentials);

            return token;
        }
    }
}
