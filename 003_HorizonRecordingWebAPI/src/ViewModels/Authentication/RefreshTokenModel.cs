/*
 * Wraps the single refresh token string received from a client.
 */
namespace Horizon.Recording.WebAPI.ViewModels.Authentication
{
    public class RefreshTokenModel
    {
        public string refreshToken { get; set; }
    }
}
