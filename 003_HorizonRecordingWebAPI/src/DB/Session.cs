/*
 * Entity for one user session, holding who ran it and where, its client, broker and pool, its
 * times and type, totals of segments, recordings and size, a protection flag and its state.
 */
using System.ComponentModel.DataAnnotations;

namespace Horizon.Recording.WebAPI.DB
{
    public class Session
    {
        [Key]
        public int ID { get; set; }

        public string? UserName { get; set; }
        public string? MachineName { get; set; }
        public string? FarmOrPoolName {  get; set; }
        public string? LaunchID { get; set; }
        public string? BrokerURL { get; set; }
        public string? ClientIP { get; set; }
        public string? ClientName { get; set; }
        public string? ClientType { get; set; }
        public bool IsExternal { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public SessionType SessionType { get; set; }
        /// <summary>
        /// These totals are stored values; this class does not compute them from Segment or
        /// Recording rows.
        /// </summary>
        public int TotalSegments { get; set; }
        public int TotalRecordings { get; set; }
        public Int64 TotalRecordingSize { get; set; }
        public bool IsProtected { get; set; }
        public SessionState ObjectState { get; set; }

        public bool hasMetaData { get; set; }
    }
}
