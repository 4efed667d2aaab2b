/*
 * Two static claim-name strings, each equal to its own field name.
 */
namespace Horizon.Recording.WebAPI.DB
{
    public class ClaimType
    {
        public static readonly string EffectiveAccessToken = "EffectiveAccessToken";
        public static readonly string DisplayName = "DisplayName";
    }
}
