/*
 * Builds a WebVTT file from a recording's activity summary for callers with the VIEW_RECORDING
 * policy and recording access. Like the MP4 download, it loads the recording by id, saves a
 * download audit entry and requires the Finalised state. It then reads the JSON summary file named
 * by RecordingSummaryFileName under the recording root. Each Idle activity window becomes one
 * timing line, and the result is returned as ASCII bytes.
 */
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
using Horizon.Recording.WebAPI.Authorization;


namespace Horizon.Recording.WebAPI.Controllers.SecureControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [ProxyTarget(ProxyTarget.Frontend)]
    public class DownloadVTTController : Controller
    {

        #region Constructors

        /// <summary>
        /// Constructor 
        /// </summary>
        public DownloadVTTController(AppDBContext context, IStringLocalizer<Resource> localize)
        {
            _context = context;
            _localize = localize;
        }

        #endregion

        #region Variables

        AppDBContext _context;
        private readonly IStringLocalizer<Resource> _localize;

        #endregion

        #region PublicMethods

        [HttpGet("{id}", Name = "GetVTTDownload")]
        [Authorize(Policy = "VIEW_RECORDING")]
        [HasRecordingAccess(PrivilegeCode.VIEW_RECORDING)]
        public async Task<FileResult> Get(int id)
        {
            // A missing recording throws before any audit entry is written.
            DB.Recording Recording = await _context.Recordings.Where(x => x.ID == id).FirstOrDefaultAsync() ?? throw new Exception(_localize["RecordingNotFound"]);

            DB.Session? session = await _context.Sessions.Where(x => x.ID == Recording.SessionID).FirstOrDefaultAsync();
            if (session != null)
            {
                var userid = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
                // The audit types are the same ones used for the MP4 download, so the audit trail
                // shows this as a recording download.
                _context.AuditTrail.Add(new AuditItem() { Time = DateTime.UtcNow, EventType = AuditType.Download, AuditType = "AuditUserDownloadedRecording", AffectedObject = session.UserName, UserName = userid });
                await _context.SaveChangesAsync();
            }
            else
            {
                var userid = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
                await _context.AuditTrail.AddAsync(new AuditItem() { Time = DateTime.UtcNow, EventType = AuditType.Download, AuditType = "AuditUserDownloadedRecordingMissing", UserName = userid });
                await _context.SaveChangesAsync();
            }

            // The state check comes after the audit save, so rejected requests are still recorded.
            if (Recording.ObjectState != RecordingState.Finalised)
            {
                throw new Exception(_localize["RecordingNotFinished"]);
            }

            string filename = await DirectoryHelpers.GetRecordingRoot(_context) + Recording.RecordingSummaryFileName;

            if (System.IO.File.Exists(filename))
            {
                // The whole summary file is read into memory and deserialized as a list of
                // activity windows.
                List<Horizon.Recording.MP4Parser.mp4Header.ActivityWindow>? activitywindows = Newtonsoft.Json.JsonConvert.DeserializeObject
                    <List<Horizon.Recording.MP4Parser.mp4Header.ActivityWindow>>(System.IO.File.ReadAllText(filename));
                string text = "";

                System.Text.StringBuilder sb = new System.Text.StringBuilder(text);
                sb.Append("WEBVTT FILE" + System.Environment.NewLine);
                sb.Append(System.Environment.NewLine);


                foreach (var item in activitywindows)
                {
                    // Only Idle windows produce a line, and other statuses are skipped.
                    if (item.Status == MP4Parser.mp4Header.ActivityStatus.Idle)
                    {
                        // Each line holds only a start and end time; the (int) cast keeps whole
                        // seconds, so a value of 75.9 would print as 00:01:15.000.
                        sb.Append(string.Format("{0} --> {1}", FormatTimeSpan(new TimeSpan(0, 0, (int)item.BestEffortTimeStampTime)), FormatTimeSpan(new TimeSpan(0, 0, (int)item.EndBestEffortTimeStampTime))));
                        sb.Append(System.Environment.NewLine);
                    }
                }
                // ASCII is enough here because the text holds only the header, digits, punctuation
                // and newlines.
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
                return File(bytes, "text/vtt", "recording.vtt", true);

            }
            else
            {
                // The inner FileNotFoundException carries the summary path that was looked for.
                throw new Exception(_localize["RecordingFileNotFound"], new FileNotFoundException("details", filename));
            }


        }

        private string FormatTimeSpan(TimeSpan ts)
        {
            // The "hh" specifier gives the hours component from 0 to 23, so a span of 25 hours
            // prints as 01:00:00.000, and milliseconds are always .000 because spans are built
            // from whole seconds.
            return ts.ToString(@"hh\:mm\:ss\.fff");
        }
        #endregion

    }
}
