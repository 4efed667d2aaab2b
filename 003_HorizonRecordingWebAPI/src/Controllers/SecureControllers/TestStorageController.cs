/*
 * Tests whether a storage path sent by the client can be used as a recording directory, and sends
 * the same request object back with the outcome filled in. The check itself is done by
 * ControllerHelpers. This controller turns an exception from that check into a logged error, a
 * localized failure message and a false result.
 */
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using NLog;
using Orchestrator;
using System;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "SERVICE_SETTINGS")]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class TestStorageController : ControllerBase
    {
        private readonly IStringLocalizer<Resource> _localize;

        public TestStorageController(IStringLocalizer<Resource> localize)
        {
            this._localize = localize;
        }

        [HttpPost]
        public TestStorage Post([FromBody] TestStorage value)
        {
            try
            {
                value.result = ControllerHelpers.TestRecordingDirectoryPath(value.StoragePath);
            }
            catch (Exception ex) 
            {
                LogManager.GetCurrentClassLogger().Error(ex, "Error testing storage path {0}", value.StoragePath);
                // The localized text is used as a format string with the path as its first
                // argument, so the resource entry is expected to hold a {0} placeholder.
                value.failureReason = string.Format(_localize["TestStoragePathError"], value.StoragePath);
                // This is needed because a check that throws never assigns result, which would
                // otherwise keep whatever value the client posted.
                value.result = false; 
            }
            return value;
        }
    }
}
