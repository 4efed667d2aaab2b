/*
 * Entity for one recorded chunk of a screen within a segment and session, holding its times,
 * state, file names, IV, size, resolution and activity counts.
 */
using System.ComponentModel.DataAnnotations;

namespace Horizon.Recording.WebAPI.DB
{
    public class Recording
    {
        [Key]
        public int ID { get; set; }
        /// <summary>
        /// SegmentID and SessionID are plain ints with no navigation properties, so links to
        /// Segment and Session rows rest only on matching ID values.
        /// </summary>
        public int SegmentID { get; set; }
        public int SessionID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime EndTime { get; set; }
        public RecordingState ObjectState { get; set; }
        public int ScreenID {  get; set; }
        public int ChunkSequence { get; set; }
        public string? RawFileName {  get; set; }
        public string? HeaderFileName { get; set; }
        public string? FinalisedRecordingName { get; set; }
        public string? RecordingSummaryFileName { get; set; }
        public byte[]? IV { get; set; }
        public Int64 RecordingSize { get; set; }
        public string? Resolution { get; set; }
        public Int64 ScreenActivityTicks { get; set; }
        public Int64 ScreenIdleTicks { get; set; }

    }
}
