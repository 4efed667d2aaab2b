/*
 * Lists a machine known to the service: id, name, template flag, when it was last seen and two
 * version strings.
 */
using System;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class RegisteredMachine
    {
        public int id { get; set; }
        public string name { get; set; }
        public bool isTemplate { get; set; }
        public DateTime lastSeen { get; set; }   
        public string horizonVersion { get; set; }
        public string version { get; set; }
    }
}
