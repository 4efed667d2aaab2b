/*
 * Reports the file version of the web API assembly as a JSON string. It looks for the DLL in the
 * process's current working directory, not the application's base directory. If the file is
 * missing there, it returns the localized VersionUnknown text instead.
 */
using Horizon.Recording.WebAPI.Localize;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using Orchestrator;
using System.Diagnostics;
using System.IO;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    [ProxyTarget(ProxyTarget.Agent)]
    public class VersionController : ControllerBase
    {

        private IStringLocalizer<Resource> _localize;

        public VersionController(IStringLocalizer<Resource> localize)
        {
            this._localize = localize;
        }

        [HttpGet]
        public string Get()
        {

            // The current directory depends on how the process was started; if it differs from the
            // install folder, the lookup misses and the unknown branch runs.
            string workingDirectory = Directory.GetCurrentDirectory();
            string binaryMetadataPath = Path.Combine(workingDirectory, "Horizon.Recording.WebAPI.dll");

			if (System.IO.File.Exists(binaryMetadataPath))
			{
				FileVersionInfo info = FileVersionInfo.GetVersionInfo(binaryMetadataPath);
				// Serializing wraps the version in quotes, while a null FileVersion serializes as
				// the bare literal null.
				return JsonConvert.SerializeObject(info.FileVersion);
			}
			else
			{
				return JsonConvert.SerializeObject(_localize["VersionUnknown"]);
			}
		}
	}
}
