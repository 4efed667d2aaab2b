/*
 * Describes a local account by id, name, description and its admin and built-in flags; it holds no
 * password.
 */
namespace Horizon.Recording.WebAPI.ViewModels
{
    public class LocalUser
    {

        public LocalUser() { }
        public int ID { get; set; }
        public string UserName { get; set; }
        public string Description { get; set; }
        public bool IsAdmin { get; set; }
        public bool BuiltIn { get; set; }
    }
}
