/*
 * Records the start and end of recording segments reported by machine callers, storing them
 * through the EF Core context. A Start request looks up the session, bumps its segment count,
 * inserts an Active segment and saves to get the database-generated ID, then builds the user
 * activity file name from that ID and saves again. An End request finds the segment by its own ID,
 * stamps a UTC end time and marks it Finished. Missing rows and unknown types come back as an
 * UpdateResponse with Result false and InvalidData, not as an HTTP error status.
 */
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.EventCounter;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NLog;
using Orchestrator;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers
{
    /// <summary>
    /// Used by Agent to inform the server of SegmentRecording Segments.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "MachineOnly")]
    [ProxyTarget(ProxyTarget.Agent)]
    public class SegmentController : ControllerBase
    {
        /// <summary>
        /// Injected per request; every lookup, insert and save in Post goes through this one
        /// context.
        /// </summary>
        private AppDBContext _context;

        public SegmentController(AppDBContext context)
        {
            _context = context;
        }

        // POST api/<SegmentController>
        /// <summary>
        /// Sets a Segment for the session.
        /// </summary>
        /// <param name="value">Segment Details <see cref="SegmentUpdate"/></param>
        [HttpPost]
        public async Task<UpdateResponse> Post([FromBody] SegmentUpdate value)
        {
            try
            {
                // Counted before any validation, so rejected and failing updates are counted too.
                RecordingServerEventCounter.Log.AddSegmentUpdate();
                LogManager.GetCurrentClassLogger().Debug("Received SegmentUpdate {0} : Session: {1}", value.Type.ToString(), value.SessionID);
                switch (value.Type)
                {
                    case SegmentNotification.Start:
                        {
                            // Start requests are keyed by SessionID; the segment's own ID does not
                            // exist yet.
                            var session = await _context.Sessions.Where(x => x.ID == value.SessionID).FirstOrDefaultAsync();

                            if (session == null)
                            {
                                LogManager.GetCurrentClassLogger().Error("Failed to Add Segment due to a missing session entry: {0}", Newtonsoft.Json.JsonConvert.SerializeObject(value));
                                return new UpdateResponse()
                                {
                                    Result = false,
                                    FailureResolution = FailureResolution.InvalidData
                                };
                            }

                            // The session is tracked, so this increment is written by the same
                            // SaveChangesAsync that inserts the segment.
                            session.TotalSegments++;

                            // ToUniversalTime treats a DateTime of Unspecified kind as local time
                            // before converting.
                            var segment = await _context.Segments.AddAsync(new DB.Segment()
                            {
                                StartTime = value.UpdateTime.ToUniversalTime(),
                                SessionID = value.SessionID,
                                ObjectState = SegmentState.Active,
                                DisplayTopology = Newtonsoft.Json.JsonConvert.SerializeObject(value.DisplayTopology),
                            });

                            if (value.DisplayTopology != null)
                            {
                                segment.Entity.DisplayTopology = Newtonsoft.Json.JsonConvert.SerializeObject(value.DisplayTopology);
                            }
                            // This save must come first so the database assigns the segment ID,
                            // which the file name below depends on.
                            await _context.SaveChangesAsync();
                            await segment.ReloadAsync();



                            LogManager.GetCurrentClassLogger().Debug("Assigned Segment ID: {0}. From Session {1}", segment.Entity.ID, value.SessionID);
                            // The file name embeds the new segment ID, so it cannot be set in the
                            // initializer before the first save.
                            segment.Entity.UserActivityFileName = DirectoryHelpers.GetSessionFolderPath(session.UserName, session.ID) + DirectoryHelpers.GetUserActivityFileName(segment.Entity.ID);
                            // If this second save fails, the segment row and session count from
                            // the first save remain without a file name.
                            await _context.SaveChangesAsync();

                            // ItemID hands the new segment ID back to the caller, who must send it
                            // as ID in the matching End request.
                            return new UpdateResponse()
                            {
                                ItemID = segment.Entity.ID,
                                Result = true
                            };
                        }
                    case SegmentNotification.End:
                        {
                            // End requests are keyed by the segment ID (value.ID), not by
                            // SessionID.
                            var segment = await _context.Segments.Where(x => x.ID == value.ID).FirstOrDefaultAsync();

                            if (segment == null)
                            {
                                LogManager.GetCurrentClassLogger().Error("Failed to end Segment due to a missing start entry: {0}", Newtonsoft.Json.JsonConvert.SerializeObject(value));
                                return new UpdateResponse()
                                {
                                    Result = false,
                                    FailureResolution = FailureResolution.InvalidData
                                };
                            }

                            // A repeated End is only logged; the code below still overwrites
                            // EndTime and reports success.
                            if (segment.ObjectState == DB.SegmentState.Finished)
                            {
                                LogManager.GetCurrentClassLogger().Error("A request to End a segment came in but the segment is already in state: {0}", segment.ObjectState.ToString());
                            }

                            segment.EndTime = value.UpdateTime.ToUniversalTime();
                            segment.ObjectState = DB.SegmentState.Finished;
                            await _context.SaveChangesAsync();

                            return new UpdateResponse()
                            {
                                ItemID = segment.ID,
                                Result = true
                            };
                        }
                    // Reached for any notification type other than Start or End.
                    default:
                        LogManager.GetCurrentClassLogger().Error("Unable to process Switch() on segment: {0}", Newtonsoft.Json.JsonConvert.SerializeObject(value));
                        return new UpdateResponse()
                        {
                            Result = false,
                            FailureResolution = FailureResolution.InvalidData
                        };
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace and lets the exception reach the
                // ASP.NET Core pipeline.
                throw;
            }

        }
    }
}
