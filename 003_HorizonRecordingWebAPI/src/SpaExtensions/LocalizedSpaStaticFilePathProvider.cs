/*
 * Maps a path inside the single-page app to the copy built for the current user's locale, by
 * putting that locale between the dist folder and the path.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace Horizon.Recording.WebAPI.SpaExtensions;

public class LocalizedSpaStaticFilePathProvider
{
    private readonly IUserLanguageService _userLanguageService;
    private readonly string _distFolder;

    public LocalizedSpaStaticFilePathProvider(IUserLanguageService userLanguageService, String distFolder)
    {
        _userLanguageService = userLanguageService;
        this._distFolder = distFolder;
    }

    public string GetLocale()
    {
        var userLocale = _userLanguageService.GetUserLocale();
        return userLocale;
    }

    public string GetRequestPath(string subpath)
    {
        var userLocale = _userLanguageService.GetUserLocale();
        // With distFolder 'dist', locale 'fr' and subpath '/index.html', the result is
        // '/dist/fr/index.html'. The subpath needs its leading '/' or it runs into the locale.
        var finalUri = $"/{this._distFolder}/{userLocale}{subpath}";
        return finalUri;
    }
}
