using System.Collections.Generic;

namespace Horizon.Recording.Common.Types.PipeMessages
{
    /// <summary>The agent's one-line answer to a PipeRequest; only the member the action asks for is set.</summary>
    public class PipeResponse
    {
        public bool Result { get; set; }
        public string ErrorReason { get; set; }
        public Dictionary<string, object> Details { get; set; }
        public List<ActiveSessionDetails> ActiveSessions { get; set; }
        public Dictionary<string, object> ConnectorStatistics { get; set; }
        public Dictionary<string, object> Queues { get; set; }
        public List<string> UntrustedThumbPrints { get; set; }
        public SystemPairingData PairingData { get; set; }
    }
}
