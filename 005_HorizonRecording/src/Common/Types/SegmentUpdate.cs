using System;

namespace Horizon.Recording.Common.Types
{
    public class SegmentUpdate
    {
        public SegmentNotification Type { get; set; }
        public int ID { get; set; }
        public int SessionID { get; set; }
        public DateTime UpdateTime { get; set; }
        /// <summary>The screen layout as the agent sends it; the server keeps it as JSON text.</summary>
        public object DisplayTopology { get; set; }
    }
}
