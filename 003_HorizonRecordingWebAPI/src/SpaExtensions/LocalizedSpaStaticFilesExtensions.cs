/*
 * Serves the single-page app in the user's language. The registration method supplies a new
 * language service and path provider on each resolution. The middleware rewrites every request
 * that matched no endpoint and is not under /api to the localized default file, then hands it to
 * static file serving.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Horizon.Recording.WebAPI.SpaExtensions;

public static class LocalizedSpaStaticFilesExtensions
{
    public static void AddLocalizedSpaStaticFiles(this IServiceCollection services, string[] availableLocales, string spaRootPath)
    {
        services.AddTransient<IUserLanguageService>(serviceProvider =>
        {
            // GetRequiredService throws if IHttpContextAccessor has not been registered.
            var httpContextAccessor = serviceProvider.GetRequiredService<IHttpContextAccessor>();
            return new UserLanguageService(httpContextAccessor, availableLocales);
        });
        services.AddTransient((serviceProvider) =>
        {
            var userLanguageService = serviceProvider.GetRequiredService<IUserLanguageService>();
            return new LocalizedSpaStaticFilePathProvider(userLanguageService, spaRootPath);
        });
    }

    public static void UseLocalizedSpaStaticFiles(this IApplicationBuilder applicationBuilder, string defaultFile)
    {
        // A null endpoint is the sign of an app route, so this has to run after routing has chosen
        // endpoints. Any such path is rewritten: '/sessions/5' becomes, for example,
        // '/dist/en/index.html'.
        applicationBuilder.Use((context, next) =>
        {
            if (context.GetEndpoint() is null)
            {
                if (!context.Request.Path.StartsWithSegments("/api"))
                {
                    var localizedSpaFilePathProvider = context.RequestServices.GetRequiredService<LocalizedSpaStaticFilePathProvider>();
                    // TrimStart leaves exactly one leading slash, so 'index.html' and
                    // '/index.html' both become '/index.html'.
                    context.Request.Path = localizedSpaFilePathProvider.GetRequestPath($"/{defaultFile.TrimStart('/')}");
                }
            }

            return next.Invoke();
        });
        
        // Static files sees the rewritten path and serves the localized file.
        applicationBuilder.UseStaticFiles();
    }
}
