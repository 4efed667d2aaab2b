/*
 * Streams a finalised recording file as an MP4 download to callers with the DOWNLOAD_RECORDING
 * policy and recording access. The recording row is loaded by id, and the download is audited
 * against the owning session's user, or with a "missing" audit type when no session row exists.
 * The audit is saved before any state or file checks. The file path is the recording root plus
 * FinalisedRecordingName, and the file is served either directly or through
 * ControllerHelpers.GetFileStreamLock when the recording has an IV.
 */
using Horizon.Recording.WebAPI.Authorization;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.ViewModels;

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

using Orchestrator;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;


namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class DownloadController : ControllerBase
    {

        #region Constructors

        /// <summary>
        /// Constructor 
        /// </summary>
        public DownloadController(AppDBContext context, IStringLocalizer<Horizon.Recording.WebAPI.Localize.Resource> localize)
        {
            _context = context;
            _localize = localize;
        }

        #endregion

        #region Variables

        AppDBContext _context;
        private readonly IStringLocalizer<Horizon.Recording.WebAPI.Localize.Resource> _localize;


        #endregion

        #region PublicMethods

        [HttpGet("{id}", Name = "GetDownload")]
        [Authorize(Policy = "DOWNLOAD_RECORDING")]
        [HasRecordingAccess(PrivilegeCode.DOWNLOAD_RECORDING)]
        public async Task<FileResult> Get(int id)
        {
            // If no row has this id, a plain Exception with the localized "RecordingNotFound" text
            // is thrown, so no audit entry is written.
            DB.Recording Recording = await _context.Recordings.Where(x => x.ID == id).FirstOrDefaultAsync() ?? throw new Exception(_localize["RecordingNotFound"]);

            DB.Session? session = await _context.Sessions.Where(x => x.ID == Recording.SessionID).FirstOrDefaultAsync();

            if (session != null)
            {
                var userid = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
                // The session's UserName is stored as AffectedObject, which AuditController later
                // inserts into the localized message.
                await _context.AuditTrail.AddAsync(new AuditItem() { Time = DateTime.UtcNow, EventType = AuditType.Download, AuditType = "AuditUserDownloadedRecording", AffectedObject = session.UserName, UserName = userid });
                await _context.SaveChangesAsync();
            }
            else
            {
                var userid = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
                await _context.AuditTrail.AddAsync(new AuditItem() { Time = DateTime.UtcNow, EventType = AuditType.Download, AuditType = "AuditUserDownloadedRecordingMissing", UserName = userid });
                await _context.SaveChangesAsync();
            }

            // The audit above is already saved, so attempts on recordings that are not finalised
            // are still logged before this throws.
            if (Recording.ObjectState != RecordingState.Finalised)
            {
                throw new Exception(_localize["RecordingNotFinished"]);
            }

            // The root and the file name are joined by plain string concatenation with no
            // separator added, so the path is correct only when the root ends with a directory
            // separator.
            string filename = await DirectoryHelpers.GetRecordingRoot(_context) + Recording.FinalisedRecordingName;

            if (!System.IO.File.Exists(filename))
            {
                throw new Exception(string.Format(_localize["RecordingFileNotFound"], filename));
            }

            // The recording root is fetched a second time here and the same path is rebuilt.
            FileInfo file = new FileInfo(await DirectoryHelpers.GetRecordingRoot(_context) + Recording.FinalisedRecordingName);

            // The provider is rooted at the file's own directory, so the file is looked up by its
            // bare name.
            var provider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(file.Directory.FullName);
            var fileInfo = provider.GetFileInfo(file.Name);
            var readStream = fileInfo.CreateReadStream() ;
            // A null IV means the file is stored as plain MP4 and is streamed as is. Otherwise
            // GetFileStreamLock is given the key derived from the IV to produce the stream that
            // gets served, and the plain stream is closed.
            if (Recording.IV == null)
            {
                // The last argument enables range processing, which lets clients request byte
                // ranges of the MP4.
                return File(readStream,"video/mp4", fileInfo.Name, true);
            }
            else
            {
                // The plain stream is disposed before GetFileStreamLock opens the same file again
                // with the recording key.
                readStream.Dispose();
                var readstream2 = await ControllerHelpers.GetFileStreamLock(file.FullName, FileAccess.Read, FileMode.Open, await ControllerHelpers.GetRecordingKey(_context, Recording.IV));
                // Example: "session.bin" is offered as "session.mp4"; a name without ".bin" is
                // left unchanged.
                return File(readstream2,"video/mp4", fileInfo.Name.Replace(".bin", ".mp4"), true);

            }


        }
        #endregion
    }
}
