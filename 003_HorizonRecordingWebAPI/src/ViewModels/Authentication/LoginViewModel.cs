/*
 * Carries the username and password a client posts to sign in.
 */
namespace Horizon.Recording.WebAPI.ViewModels.Authentication
{
    public class LoginViewModel
    {
        public string username { get; set; }
        public string password { get; set; }
    }
}
