/*
 * Turns a native session-recorder callback into a managed object: the constructor stamps the UTC
 * arrival time, copies the unmanaged stream buffer into a byte array for stream-data messages, and
 * keeps the header fields of both versioned parts.
 */
using Horizon.Recording.xAgent.Common.SessionRecorderAPI.Types;
using System;
using System.Runtime.InteropServices;

namespace Horizon.Recording.xAgent.Common.Types
{
    public class RecordingCallBackObject
    {
        public long ID { get; set; }
        public uint version;
        public SessionRecorderDataV1 v1;
        public SessionRecorderDatav2Struct v2;
        public byte[] Data { get; set; }
        public DateTime Received { get; set; }

        public RecordingCallBackObject(SessionRecorderDatav2 StreamData)
        {
            Received = DateTime.UtcNow;
            // Only SR_STREAM_DATA messages are copied; for any other op code, Data stays null and
            // version stays 0.
            if (StreamData.v1.op_code == SessionRecorderOpCode.SR_STREAM_DATA)
            {
                Data = new byte[StreamData.v1.dataBufferLen];
                // Copies dataBufferLen bytes out of unmanaged memory so that Data holds its own
                // managed copy.
                Marshal.Copy(StreamData.v1.dataBuffer, Data, 0, (int)StreamData.v1.dataBufferLen);
                version =  (uint)StreamData.version;
            }
            // Copies the header fields but leaves out the native dataBuffer pointer, so later
            // readers use Data instead.
            v1 = new SessionRecorderDataV1()
            {
                dataType = StreamData.v1.dataType,
                op_code = StreamData.v1.op_code,
                screenId = StreamData.v1.screenId,
                sessionId = StreamData.v1.sessionId,
                streamId = StreamData.v1.streamId,
                dataBufferLen = StreamData.v1.dataBufferLen
            };
            v2 = new SessionRecorderDatav2Struct()
            {
                streamEndCode = StreamData.v2.streamEndCode
            };
        }
    }
}
