/*
 * Entity class for one audit record, holding who acted, what kind of event it was, which object it
 * touched, a message and the time.
 */
using System.ComponentModel.DataAnnotations;

namespace Horizon.Recording.WebAPI.DB
{
    public class AuditItem
    {
        [Key]
        public int ID { get; set; }
        public AuditType EventType { get; set; }
        public string? UserName { get; set; }
        public string? Message { get; set; }

        public string? AuditType { get; set; }
        public string? AffectedObject { get; set; }
        public DateTime Time {get; set;}
    }
}
