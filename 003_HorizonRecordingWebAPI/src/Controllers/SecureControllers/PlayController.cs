using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Orchestrator;
using Orchestrator.Common;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using System.IO;
using Microsoft.Extensions.FileProviders;
using System.Net.Http.Headers;
using System.Security.Claims;
using Horizon.Recording.WebAPI.Authorization;
using NLog;
using Microsoft.Extensions.Localization;
using Horizon.Recording.WebAPI.Localize;

namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize()]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class PlayController : ControllerBase
    {

        private AppDBContext _context;
        private readonly IStringLocalizer<Resource> _localize;

        public PlayController(AppDBContext context, IStringLocalizer<Resource> localize)
        {
            _context = context;
            _localize = localize;
        }
        
        // GET: api/Play/2
        /// <summary>
        /// Serve up a recording asset for playback.
        /// </summary>
        /// <param name="id">The ID of the asset to load</param>
        /// <remarks>
        /// Recording files are served to the player one at a time, by ID. This route returns a valid MP4 that can be played in the HTML recording player.
        /// </remarks>
        [HttpGet("{id}", Name = "GetPlay")]
        [Authorize(Policy = "VIEW_RECORDING")]
        [HasRecordingAccess(PrivilegeCode.VIEW_RECORDING)]

        public async Task<IActionResult> Get(int id)
        {
            // Check requested file exists and return if not
            var recording = await _context.Recordings.Where(x => x.ID == id).FirstOrDefaultAsync();
            if (recording == null)
            {
                // A missing recording row returns 404 before any audit entry is written.
                return NotFound(new Reply<string>(_localize["RecordingNotFound"].Value));
            }

            // A recording whose session row is gone still plays. The audit entry then uses a
            // different type and no affected user.
            var session = await _context.Sessions.Where(x => x.ID == recording.SessionID).FirstOrDefaultAsync();
            // Log access to the resource and save the changes
            string UserName = User.FindFirstValue(ClaimTypes.NameIdentifier);


            // The audit entry is saved before the finalised-state and file checks, so every
            // attempt to play an existing recording is logged, including ones that later fail.
            await _context.AuditTrail.AddAsync(new AuditItem
            {
                Time = DateTime.UtcNow,
                EventType = AuditType.Play,
                AuditType = session != null ? "AuditUserPlayedRecording" : "AuditUserPlayRecordingMissing",
                AffectedObject = session?.UserName,
                UserName = UserName
            });
            await _context.SaveChangesAsync();


            // Only finalised recordings are served. Any other state returns 422 rather than a
            // partial file.
            if (recording.ObjectState != RecordingState.Finalised)
            {
                return UnprocessableEntity(new Reply<string>(_localize["RecordingNotFinished"].Value));

            }

            // Build the full file path of the video, and check to make sure it exists

            string relativePath = await DirectoryHelpers.GetRecordingRoot(_context) + recording.FinalisedRecordingName;
            // The file name stored on the recording is appended straight to the recording root, so
            // the root is expected to end with a directory separator.
            if(!System.IO.File.Exists(relativePath))
            {
                LogManager.GetCurrentClassLogger().Warn("Recording file not found on disk: {0}", relativePath);
                return NotFound(new Reply<string>(_localize["RecordingFileNotFound", (object)relativePath].Value));
            }

            string recordingroot = await DirectoryHelpers.GetRecordingRoot(_context);
            FileInfo info = new FileInfo(recordingroot + recording.FinalisedRecordingName);
            var provider = new PhysicalFileProvider(info.Directory.FullName);
            IFileInfo file = provider.GetFileInfo(info.Name);

            Stream stream = file.CreateReadStream();

            // A null IV means the file on disk is already a playable MP4 and is streamed as is.
            // The last argument enables range requests so the player can seek.
            if (recording.IV == null)
            {
                return File(stream, new MediaTypeHeaderValue("video/mp4").MediaType, file.Name, true);
            }
            else
            {
                // When an IV is set, the plain stream is closed. The file is read instead through
                // the stream returned for the recording key, and ".bin" in the name is shown to
                // the client as ".mp4".
                stream.Dispose();
                var readstream = await ControllerHelpers.GetFileStreamLock(info.FullName, FileAccess.Read, FileMode.Open, await ControllerHelpers.GetRecordingKey(_context, recording.IV));
                return File(readstream, new MediaTypeHeaderValue("video/mp4").MediaType, file.Name.Replace(".bin", ".mp4"), true);
            }
        }
    }
}
