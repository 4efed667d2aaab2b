/*
 * Thin wrapper that looks up a resource key through the injected localizer and returns the
 * localized string for that key.
 */
using Horizon.Recording.WebAPI.Localize;
using Microsoft.Extensions.Localization;

namespace Horizon.Recording.WebAPI.Helpers
{
    public class Translator
    {
        readonly IStringLocalizer<Resource> _localizer;

        public Translator(IStringLocalizer<Resource> localizer)
        {
            _localizer = localizer;
        }

        public string GetTranslation(string value)
        {
            return _localizer[value];
        }
    }
}
