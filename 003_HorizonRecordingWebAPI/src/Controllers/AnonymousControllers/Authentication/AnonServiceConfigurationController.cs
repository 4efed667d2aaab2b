/*
 * Returns the stored service settings as a view model to a caller whose credentials authenticate
 * as an admin user, with no token needed first. The credentials go to the user service. A failed
 * login and a non-admin login both yield null. Only the admin case reads settings from the
 * database, through DBConfiguration.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.Rbac;
using Horizon.Recording.WebAPI.Services;
using Horizon.Recording.WebAPI.ViewModels;
using Horizon.Recording.WebAPI.ViewModels.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using NLog;
using Orchestrator;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers.Authentication
{
    [Route("api/[controller]")]
    [ApiController]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class AnonServiceConfigurationController : ControllerBase
    {
        readonly IUserService _authService;
        private AppDBContext _context;
        private IStringLocalizer<Resource> _localize;


        public AnonServiceConfigurationController(IUserService authService,AppDBContext context, IStringLocalizer<Resource> localize)
        {
            _authService = authService;
            _context = context;
            _localize = localize;
        }


        [HttpPost]
        [AllowAnonymous]
        public async Task<ServiceSettingsViewModel?> Post([FromBody] LoginViewModel value)
        {
            LogManager.GetCurrentClassLogger().Info("Attempting to authenticate a user: {0}", value.username);
            var user = await _authService.Authenticate(value.username, value.password);
            if (user == null)
            {
                // With the default output formatters a null result is sent as 204 No Content, not
                // 401, so a failed login looks the same as a non-admin login.
                return null;
            }

            // IsAdmin is the only gate on the settings; privilege codes in the user's access
            // tokens are not consulted here.
            if (user.IsAdmin)
            { 
                LogManager.GetCurrentClassLogger().Debug("User is an admin");

                DBConfiguration helper = new DBConfiguration(_context);

                var config =  await helper.ConvertSettingsToViewModel(_localize);
              
                return config;
            }

            return null;
        }
    }
}
