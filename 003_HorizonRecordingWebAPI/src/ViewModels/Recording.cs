/*
 * Describes one recording within a session segment, identified by screen, with its times, chunk
 * count, size, state, and text already formatted for duration, resolution, active and idle time.
 */
using Horizon.Recording.WebAPI.DB;
using System;
using System.Collections.Generic;
using Horizon.Recording.MP4Parser;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class Recording
    {
        public int ID { get; set; }
        public int SegmentID { get; set; }
        public int SessionID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime LastUpdate { get; set; }
        public int ScreenID { get; set; }
        public Int32 Chunks { get; set; }
        public long Size { get; set; }
        public RecordingState State { get; set; }
        public string Duration { get; set; }
        public string Resolution { get; set; }
        public String Active { get; set; }
        public String Idle { get; set; }
        public List<RecordingActivityWindow> Activity { get; set; }
        public bool HasActivity { get; set; }

        /// <summary>
        /// Activity starts as an empty list, so windows can be added without a null check.
        /// HasActivity is a separate flag that stays false until set.
        /// </summary>
        public Recording()
        {
            Activity = new List<RecordingActivityWindow>();
        }
    }
}
