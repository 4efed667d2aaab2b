namespace Horizon.Recording.xAgent.Common.SessionRecorderAPI.Types
{
    /// <summary>
    /// Kind of bytes in an SR_STREAM_DATA callback: the recording's header, which replaces any
    /// header sent before, or media data, which is appended to the recording.
    /// </summary>
    public enum SessionRecorderDataType : uint
    {
        SR_DATA_HEADER,
        SR_DATA_MEDIA
    }
}
