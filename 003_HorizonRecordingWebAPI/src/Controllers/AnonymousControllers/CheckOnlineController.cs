/*
 * Exposes a GET endpoint that logs the caller's remote IP address at debug level and returns the
 * name of the machine running the service. A caller can use it to check that the service is
 * reachable and to see which host answered.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using NLog;
using Orchestrator;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [ProxyTarget(ProxyTarget.Both)]
    public class CheckOnlineController : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        // GET: api/CheckOnline
        [HttpGet]
        public string Get()
        {
            LogManager.GetCurrentClassLogger().Debug("CheckOnline request received from: {0}", Request.HttpContext.Connection.RemoteIpAddress.ToString());
            var temp = Request.HttpContext.User.Identity.Name;
            // The response body is the server's machine name as a plain string, so the caller
            // learns which host answered and not only that one did.
            return System.Environment.MachineName;
        }
    }
}
