namespace Horizon.Recording.xAgent.Common.Types
{
    /// <summary>
    /// The credentials posted to the server's api/Logon (the server reads the same two members).
    /// </summary>
    public class LoginViewModel
    {
        public string username { get; set; }
        public string password { get; set; }
    }
}
