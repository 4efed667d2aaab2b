using Newtonsoft.Json;

namespace Horizon.Recording.Common.Bootstrap;

public static class BootstrapPayloadJson
{
    public static string Serialize(BootstrapLocalCredentialsPayload payload)
    {
        return JsonConvert.SerializeObject(payload, Formatting.None);
    }

    /// <summary>Returns null for the JSON literal null; throws on malformed JSON.</summary>
    public static BootstrapLocalCredentialsPayload Deserialize(string json)
    {
        return JsonConvert.DeserializeObject<BootstrapLocalCredentialsPayload>(json);
    }
}
