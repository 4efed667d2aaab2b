/*
 * Entity for one privilege, holding its type, an internal name, a display name and a description,
 * keyed by Id.
 */
using System.ComponentModel.DataAnnotations;

namespace Horizon.Recording.WebAPI.DB
{
    public class Privilege
    {
        [Key]
        public int Id { get; set; }
        public PrivilegeType Type { get; set; }
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
    }
}
