/*
 * Describes one stretch of a recording with a single activity status, giving its bounds both as
 * UTC times and as float timestamps, plus its length.
 */
using System;
using static Horizon.Recording.MP4Parser.mp4Header;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class RecordingActivityWindow
    {
        public ActivityStatus Status { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public DateTime EndTimeUTC { get; set; }
        public float BestEffortTimeStampTime { get; set; }
        public float EndBestEffortTimeStampTime { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
