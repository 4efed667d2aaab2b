/*
 * Identifies a directory entry by its Dn, name and UUID, all as strings.
 */
namespace Horizon.Recording.WebAPI.ViewModels.rbac
{
    public class AdEntity
    {
        public string Dn { get; set; }
        public string Name { get; set; }
        public string Uuid { get; set; }
    }
}
