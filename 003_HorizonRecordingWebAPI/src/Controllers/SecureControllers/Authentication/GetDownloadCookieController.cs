/*
 * Turns an already authenticated request into a short-lived cookie session. It acts only when the
 * first baseapp header value equals webui, ignoring case. In that case it signs in with the
 * Cookies scheme using the caller's existing claims and returns true; otherwise it returns false
 * and sets no cookie.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Horizon.Recording.WebAPI.Helpers.Crypto;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.ViewModels.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using NLog;
using Orchestrator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers.Authentication
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class GetDownloadCookieController : ControllerBase
    {
        // GET: api/GetDownloadCookie
        [HttpGet]
        public async Task<bool> Get()
        {
            // A missing header leaves BaseApp empty, so FirstOrDefault yields null and the next
            // check returns false. Only the first value of the header is examined.
            Request.Headers.TryGetValue("baseapp", out StringValues BaseApp);

            if (string.IsNullOrEmpty(BaseApp.FirstOrDefault()))return false;

            // Lower-casing first means values such as WebUI or WEBUI also pass.
            if (BaseApp.FirstOrDefault().ToLower() != "webui") return false;


            var claimsIdentity = new ClaimsIdentity(
                User.Claims, "Cookies");

            // The new cookie carries the same claims as the current principal. It expires 300
            // seconds after issue, and IsPersistent keeps it across browser restarts until then.
            await HttpContext.SignInAsync(
                "Cookies",
                new ClaimsPrincipal(claimsIdentity),
                new AuthenticationProperties { ExpiresUtc = DateTime.UtcNow.AddSeconds(300), IsPersistent = true });

            return true;
        }
    }
}
