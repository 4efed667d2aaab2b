namespace Horizon.Recording.xAgent.Common.SessionRecorderAPI.Types
{
    /// <summary>
    /// What a recorder callback carries: a piece of a screen's stream, or the end of that stream.
    /// </summary>
    public enum SessionRecorderOpCode
    {
        SR_STREAM_DATA,
        SR_STREAM_END
    }
}
