using System;

namespace Horizon.Recording.Common.Types
{
    /// <summary>
    /// The session as the agent reports it when it is discovered.
    /// </summary>
    public class SessionDetails
    {
        /// <summary>UTC time the agent took these details; it becomes the recording start time.</summary>
        public DateTime StartTime { get; set; }
        public string BrokerURL { get; set; }
        public string ClientIP { get; set; }
        public string ClientName { get; set; }
        public string ClientType { get; set; }
        public string FarmOrPoolName { get; set; }
        public bool IsExternal { get; set; }
        public string MachineName { get; set; }
        public string LaunchID { get; set; }
        public string UserName { get; set; }
        public SessionType SessionType { get; set; }
    }
}
