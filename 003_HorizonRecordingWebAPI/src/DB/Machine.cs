/*
 * Entity for a registered machine, holding its name, its version strings, a template flag, a
 * refresh token and when it was last seen.
 */
using System.ComponentModel.DataAnnotations;

namespace Horizon.Recording.WebAPI.DB
{
    public class Machine
    {
        [Key]
        public int ID { get; set; }
        public string? Name { get; set; }
        public bool IsTemplate { get; set; }
        public string? RefreshToken { get; set; }
        public string? Version { get; set; }
        public string? HorizonVersion { get; set; }
        public DateTime LastSeen { get; set; }

        /// <summary>
        /// Clears only RefreshToken and leaves every other field as it is.
        /// </summary>
        public void Clean()
        {
            RefreshToken = null;
        }
    }
}
