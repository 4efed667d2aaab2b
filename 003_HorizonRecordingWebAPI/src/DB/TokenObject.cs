/*
 * Entity for a stored token, holding a name, logon type, refresh token, user JWT and registration
 * time.
 */
using System.ComponentModel.DataAnnotations;

namespace Horizon.Recording.WebAPI.DB
{
    public class TokenObject
    {
        [Key]
        public int ID { get; set; }

        public string? Name { get; set; }
        public TokenType LogonType { get; set; }
        public string? RefreshToken { get; set; }
        public string? UserJWT { get; set; }
        public DateTime Registered { get; set; }
        
    }
}
