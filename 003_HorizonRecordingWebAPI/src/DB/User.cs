/*
 * Entity for a user account with name, description, password, and admin and built-in flags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Horizon.Recording.WebAPI.ViewModels;

namespace Horizon.Recording.WebAPI.DB
{
    public class User
    {
        [Key]
        public int ID { get; set; }
        public string? UserName { get; set; }
        public string? Description { get; set; }
        public string? Password { get; set; }
        public bool IsAdmin { get; set; }
        public bool BuiltIn { get; set; }

        /// <summary>
        /// NotMapped keeps EffectiveAccessTokens out of the database table, so the list lives only
        /// on the in-memory object.
        /// </summary>
        [NotMapped]
        public List<EffectiveAccessToken>? EffectiveAccessTokens { get; set; }

    }
  
}
