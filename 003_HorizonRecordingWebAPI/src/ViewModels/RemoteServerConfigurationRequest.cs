/*
 * Carries a server URL together with the username and password supplied for configuring a remote
 * server.
 */
using System.ComponentModel.DataAnnotations;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class RemoteServerConfigurationRequest
    {
        public string ServerUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
