/*
 * Declares a parameterless lookup that returns a user's locale as a string.
 */
using Microsoft.AspNetCore.Localization;

using Horizon.Recording.WebAPI.DB;

using System.Security.Claims;

namespace Horizon.Recording.WebAPI.SpaExtensions
{
    public interface IUserLanguageService
    {
        string GetUserLocale();
    }
}
