namespace Horizon.Recording.WebAPI.DB
{
    /// <summary>
    /// The tables that api/BackupDatabase returns.
    /// </summary>
    public class DatabaseBackup
    {
        public List<Recording> Recordings { get; set; }
        public List<Segment> Segments { get; set; }
        public List<Session> Sessions { get; set; }
        /// <summary>
        /// Admins holds User rows from LocalUsers, including non-administrators and the stored
        /// password hashes.
        /// </summary>
        public List<User> Admins { get; set; }
        public List<RecordingGroup> Groups { get; set; }
        public List<ServiceSettings> Settings { get; set; }
    }
}
