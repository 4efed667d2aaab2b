using System.Collections.Generic;

namespace Horizon.Recording.Common.Types.PipeMessages
{
    /// <summary>The agent's one-line answer to a PipeRequest; only the member the action asks for is set.</summary>
    public class PipeResponse
    {
        public bool Result { get; set; }
        public string ErrorReason { get; set; }
        public object Details { get; set; }
        public List<ActiveSessionDetails> ActiveSessions { get; set; }
        public object ConnectorStatistics { get; set; }
        public object Queues { get; set; }
        public List<string> UntrustedThumbPrints { get; set; }
        public SystemPairingData PairingData { get; set; }
    }
}
