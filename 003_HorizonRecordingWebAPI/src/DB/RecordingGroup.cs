/*
 * Entity holding one SID string under an integer key.
 */
using System.ComponentModel.DataAnnotations;

namespace Horizon.Recording.WebAPI.DB
{
    public class RecordingGroup
    {
        [Key]
        public int ID { get; set; }
        public string? SID { get; set; }
    }
}
