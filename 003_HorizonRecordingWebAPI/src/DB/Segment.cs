/*
 * Entity for one segment of a session, linked by SessionID, with its times, state, screen count,
 * display topology, total size and activity file name.
 */
using System.ComponentModel.DataAnnotations;

namespace Horizon.Recording.WebAPI.DB
{
    public class Segment
    {
        [Key]
        public int ID { get; set; }
        public int SessionID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public SegmentState ObjectState { get; set; }
        public Int64 TotalRecordingSize { get; set; }
        public int ScreenCount { get; set; }
        public string? DisplayTopology { get; set; }
        public string? UserActivityFileName { get; set; }
    }
}
