using System.Runtime.InteropServices;

namespace Horizon.Recording.xAgent.Common.SessionRecorderAPI.Types
{
    /// <summary>
    /// Part of the callback payload added in version 2: why a stream ended (0 when it ran to its
    /// end, otherwise stopped on request).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SessionRecorderDatav2Struct
    {
        public int streamEndCode;
    }
}
