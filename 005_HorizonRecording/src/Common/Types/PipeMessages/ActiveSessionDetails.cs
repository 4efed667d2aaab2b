using System;

namespace Horizon.Recording.Common.Types.PipeMessages
{
    /// <summary>A session on the agent's machine as the pipe reports it.</summary>
    public class ActiveSessionDetails
    {
        public int SessionID { get; set; }
        public string BrokerURL { get; set; }
        public string ClientIP { get; set; }
        public string ClientName { get; set; }
        public string ClientType { get; set; }
        public string FarmOrPoolName { get; set; }
        public bool IsExternal { get; set; }
        public string LaunchID { get; set; }
        public string MachineName { get; set; }
        public string UserName { get; set; }
        public SessionType SessionType { get; set; }
        public DateTime SessionStartTime { get; set; }
        public DateTime RecordingStartTime { get; set; }
        public bool IsRecording { get; set; }
        public string ThreadState { get; set; }
    }
}
