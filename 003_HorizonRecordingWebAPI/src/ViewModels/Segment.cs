/*
 * Describes one segment of a session: its start and end times, state text, total size, screen
 * count and display topology, together with the recordings it contains. Recordings starts as an
 * empty list, so no null check is needed.
 */
using Horizon.Recording.WebAPI.DB;
using System;
using System.Collections.Generic;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class Segment
    {
        public int ID { get; set; }
        public int SessionID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public String State { get; set; }
        public long TotalSegmentSize { get; set; }
        public int ScreenCount { get; set; }
        public string DisplayTopology { get; set; }
        public List<Recording> Recordings { get; set; }

        public Segment()
        {
            Recordings = new List<Recording>();
        }
    }
}
