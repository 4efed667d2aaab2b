using System;

namespace Horizon.Recording.Common.Types
{
    /// <summary>A machine's access token as the server hands it to an agent.</summary>
    public class MachineToken
    {
        public string JWT { get; set; }
        public string RefreshToken { get; set; }
        public DateTime Expiry { get; set; }
    }
}
