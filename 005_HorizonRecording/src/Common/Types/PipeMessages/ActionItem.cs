using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Horizon.Recording.Common.Types.PipeMessages
{
    /// <summary>
    /// One user-activity entry sent by the agent. The server stores each entry as it came, so
    /// every field is kept and written back unchanged.
    /// </summary>
    public class ActionItem
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
    }
}
