using System.Text.RegularExpressions;

namespace Horizon.Recording.Common
{
    /// <summary>
    /// The rule for local account and recovery passwords: one uppercase letter, one lowercase
    /// letter, one digit and at least 8 characters, all drawn from letters, digits and
    /// !$%@#£€*?&amp;. The installer's custom actions check the same rule.
    /// </summary>
    public static class LocalPasswordPolicy
    {
        private static readonly Regex Pattern = new Regex(
            "^(?=[^A-Z]*[A-Z])(?=[^a-z]*[a-z])(?=\\D*\\d)[A-Za-z\\d!$%@#£€*?&]{8,}$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static bool IsValid(string password)
        {
            return password != null && Pattern.IsMatch(password);
        }
    }
}
