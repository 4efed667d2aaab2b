using System;
using System.Runtime.InteropServices;

namespace Horizon.Recording.xAgent.Common.SessionRecorderAPI.Types
{
    /// <summary>
    /// First part of the recorder's callback payload, laid out as the native library passes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SessionRecorderDataV1
    {
        public SessionRecorderDataType dataType;
        public SessionRecorderOpCode op_code;
        public uint screenId;
        public int sessionId;
        public uint streamId;
        public ulong dataBufferLen;
        public IntPtr dataBuffer;
    }
}
