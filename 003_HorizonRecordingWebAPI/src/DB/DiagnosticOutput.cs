namespace Horizon.Recording.WebAPI.DB
{
    /// <summary>
    /// The database content that --Output writes to the diagnostics file.
    /// </summary>
    public class DiagnosticOutput
    {
        public List<AuditItem> AuditList { get; set; }
        public List<Machine> MachineList { get; set; }
        public List<RecordingGroup> RecordingGroups { get; set; }
        public List<Segment> SegmentList { get; set; }
        public ServiceSettings ServiceSettings { get; set; }
        public List<Session> SessionList { get; set; }
    }
}
