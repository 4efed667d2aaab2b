using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

namespace Horizon.Recording.WebAPI.Helpers
{
    /// <summary>
    /// Machine tokens and the access flags of a user's effective access token; user tokens are
    /// made by Services.JWTHelper.
    /// </summary>
    public static class JWTHelper
    {
        /// <summary>
        /// Reads the access levels and pools that the VIEW_RECORDING entry of the effective access
        /// token grants; no entry, or an unreadable claim, grants nothing.
        /// </summary>
        public static void GetAccessFlags(Claim effectiveAccessTokenClaim, out bool hasGlobalAccess, out bool hasSelfAccess, out bool hasPoolAccess, out List<string> pools)
        {
            List<EffectiveAccessToken> tokens = null;
            try
            {
                tokens = JsonConvert.DeserializeObject<List<EffectiveAccessToken>>(effectiveAccessTokenClaim?.Value ?? "");
            }
            catch (JsonException ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Warn(ex, "Unreadable effective access token.");
            }
            var token = tokens?.FirstOrDefault(t => string.Equals(t.Privilege, PrivilegeCode.VIEW_RECORDING.ToString(), StringComparison.OrdinalIgnoreCase));
            var levels = token?.AccessLevels ?? new List<string>();
            hasGlobalAccess = levels.Contains(AccessLevelType.GLOBAL.ToString());
            hasSelfAccess = levels.Contains(AccessLevelType.SELF.ToString());
            hasPoolAccess = levels.Contains(AccessLevelType.POOL.ToString());
            pools = token?.Pools ?? new List<string>();
        }

        /// <summary>
        /// A machine's access token carries the role claim "Machine" that the MachineOnly policy
        /// requires, and a fresh refresh token.
        /// </summary>
        public static MachineToken GetMachineToken(DBServiceSettings config, string jwtTokenKey, string machineName, int machineId, AppDBContext context)
        {
            var expiry = DateTime.UtcNow.AddMinutes(config.JWTTokenLifeSpanMinutes);
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.Name, machineName),
                new Claim(ClaimTypes.NameIdentifier, machineId.ToString()),
                new Claim(ClaimTypes.Role, "Machine")
            };
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtTokenKey));
            var token = new JwtSecurityToken("HorizonSessionRecording", "Everyone", claims, DateTime.UtcNow, expiry, new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            return new MachineToken
            {
                JWT = new JwtSecurityTokenHandler().WriteToken(token),
                RefreshToken = GenerateRefreshToken(),
                Expiry = expiry
            };
        }

        public static string GenerateRefreshToken()
        {
            return Services.JWTHelper.GenerateRefreshToken();
        }
    }
}
