using Microsoft.AspNetCore.Http;

namespace Horizon.Recording.WebAPI.SpaExtensions
{
    /// <summary>
    /// Picks the user's locale from the request's Accept-Language header, limited to the locales
    /// the browser client is built for; the first of those is the fallback.
    /// </summary>
    public class UserLanguageService : IUserLanguageService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly string[] _availableLocales;

        public UserLanguageService(IHttpContextAccessor httpContextAccessor, string[] availableLocales)
        {
            _httpContextAccessor = httpContextAccessor;
            _availableLocales = availableLocales;
        }

        public string GetUserLocale()
        {
            var languages = _httpContextAccessor.HttpContext?.Request.GetTypedHeaders().AcceptLanguage;
            if (languages != null)
            {
                foreach (var language in languages.OrderByDescending(l => l.Quality ?? 1))
                {
                    string tag = language.Value.Value ?? string.Empty;
                    // An exact match wins; otherwise "de-AT" falls back to "de".
                    string match = _availableLocales.FirstOrDefault(l => l.Equals(tag, StringComparison.OrdinalIgnoreCase))
                        ?? _availableLocales.FirstOrDefault(l => l.Equals(tag.Split('-')[0], StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        return match;
                    }
                }
            }
            return _availableLocales[0];
        }
    }
}
