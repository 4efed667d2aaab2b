using System;

namespace Horizon.Recording.Common.Types
{
    public class RecordingUpdate
    {
        public RecordingNotification Type { get; set; }
        public int ID { get; set; }
        public int SessionID { get; set; }
        public int SegmentID { get; set; }
        public int ScreenID { get; set; }
        public int ChunkSequence { get; set; }
        public DateTime UpdateTime { get; set; }
        /// <summary>Byte length of the header part sent with this chunk.</summary>
        public long HeaderDataLength { get; set; }
        /// <summary>Byte length of the raw part sent with this chunk.</summary>
        public long RawDataLength { get; set; }
    }
}
