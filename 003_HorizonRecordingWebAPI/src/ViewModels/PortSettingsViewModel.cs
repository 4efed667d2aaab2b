/*
 * Carries port configuration: a multi-port switch, the agent, admin and internal port numbers, and
 * an Acknowledge flag sent with them.
 */
using System.ComponentModel.DataAnnotations;
using Horizon.Recording.WebAPI.Localize;
using Microsoft.Extensions.Localization;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class PortSettingsViewModel
    {
        public bool MultiPortEnabled { get; set; }
        public int AgentPort { get; set; }
        public int AdminPort { get; set; }
        public int InternalPort { get; set; }
        public bool Acknowledge { get; set; }
    }
}
