/*
 * Session is the summary of one recorded session: user, machine and pool, broker and client
 * details, whether it is external, times, size, duration, counts, protection and state.
 * SessionDetail adds the session's recordings and segments, both starting as empty lists, so one
 * session can be returned in full. Because SessionDetail inherits from Session, a detail response
 * also carries every summary field. Duration and State are plain strings here, already in display
 * form.
 */
using Horizon.Recording.WebAPI.DB;
using System;
using System.Collections.Generic;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class Session
    {
        public int ID { get; set; }
        public String  UserName { get; set; }
        public String   MachineName { get; set; }
        public String   FarmOrPoolName { get; set; }
        public String   LaunchID { get; set; }
        public String   BrokerURL { get; set; }
        public String   ClientIP { get; set; }
        public String   ClientName { get; set; }
        public String   ClientType { get; set; }
        public bool IsExternal { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public long Size { get; set; }
        public String  Duration { get; set; }
        public String  SessionType { get; set; }
        public Int32 TotalSegments { get; set; }
        public Int32 TotalRecordings { get; set; }
        public Boolean IsProtected { get; set; }
        public String   State { get; set; }     
        public Boolean isActive { get; set; }
    }

    public class SessionDetail : Session
    {
        public SessionDetail()
        {
            Recordings = new List<Recording>();
            Segments = new List<Segment>();
        }

        public List<Recording>   Recordings { get; set; }
        public List<Segment>   Segments { get; set; }
    }
}
