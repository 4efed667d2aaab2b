using System;

namespace Horizon.Recording.Common.Types
{
    public class SessionUpdate
    {
        public SessionNotification Type { get; set; }
        public int ID { get; set; }
        public DateTime UpdateTime { get; set; }
        public SessionDetails SessionDetails { get; set; }
        /// <summary>The agent's own session details as text; the server stores it as SessionDetails.json.</summary>
        public string RawDetails { get; set; }
    }
}
