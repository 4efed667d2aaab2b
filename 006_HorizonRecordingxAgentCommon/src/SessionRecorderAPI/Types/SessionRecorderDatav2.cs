using System.Runtime.InteropServices;

namespace Horizon.Recording.xAgent.Common.SessionRecorderAPI.Types
{
    /// <summary>
    /// The payload of every recorder callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SessionRecorderDatav2
    {
        public uint version;
        public SessionRecorderDataV1 v1;
        public SessionRecorderDatav2Struct v2;
    }
}
