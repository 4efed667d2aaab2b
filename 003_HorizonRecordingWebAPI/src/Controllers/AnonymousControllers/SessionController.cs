/*
 * Handles session lifecycle notifications that machine-authenticated agents post to api/Session.
 * Each SessionUpdate is counted, logged and then dispatched on its Type. A Discovered update
 * inserts a new Session row and saves it so the database assigns an ID. It then builds an active
 * recording directory from the recording root and that ID, and writes the raw details there as
 * SessionDetails.json. Finished and Failed updates look up the session by ID and mark it Finished,
 * using the update time as the end time, and every outcome returns an UpdateResponse whose Result
 * and FailureResolution tell the caller how to proceed.
 */
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.EventCounter;
using Horizon.Recording.WebAPI.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using NLog;
using Orchestrator;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "MachineOnly")]
    [ProxyTarget(ProxyTarget.Agent)]
    public class SessionController : ControllerBase
    {
        /// <summary>
        /// The injected context is shared by every branch of Post, and each SaveChangesAsync call
        /// flushes whatever is tracked on it.
        /// </summary>
        AppDBContext _context;
        public SessionController(AppDBContext context)
        {
            _context = context;
        }

        // POST api/<controller>
        [HttpPost]
        public async Task<UpdateResponse> Post([FromBody] SessionUpdate value)
        {
            // The counter is bumped before any validation, so unrecognised or failing updates are
            // counted too.
            RecordingServerEventCounter.Log.AddSessionUpdate();
            NLog.LogManager.GetCurrentClassLogger().Debug("Received SessionUpdate :{0} SessionID: {1}", value.Type.ToString(), value.ID);
            switch (value.Type)
            {
                case SessionNotification.Discovered: //New session Online
                    {
                        // Every field is read through an explicit cast of SessionDetails, so a
                        // payload of another type throws before anything is added. StartTime comes
                        // from the update's time rather than the server clock, and a new session
                        // starts Active with zero segments.
                        var entity = await _context.Sessions.AddAsync(new Session()
                        {
                            BrokerURL = ((SessionDetails)value.SessionDetails).BrokerURL,
                            ClientIP = ((SessionDetails)value.SessionDetails).ClientIP,
                            ClientName = ((SessionDetails)value.SessionDetails).ClientName,
                            ClientType = ((SessionDetails)value.SessionDetails).ClientType,
                            StartTime = value.UpdateTime,
                            FarmOrPoolName = ((SessionDetails)value.SessionDetails).FarmOrPoolName,
                            IsExternal = ((SessionDetails)value.SessionDetails).IsExternal,
                            MachineName = ((SessionDetails)value.SessionDetails).MachineName,
                            LaunchID = ((SessionDetails)value.SessionDetails).LaunchID,
                            ObjectState = SessionState.Active,
                            TotalSegments = 0,
                            UserName = ((SessionDetails)value.SessionDetails).UserName
                        });

                        // Only Desktop maps to Desktop, and any other incoming session type is
                        // stored as Application.
                        if (((SessionDetails)value.SessionDetails).SessionType == Common.Types.SessionType.Desktop)
                            entity.Entity.SessionType = DB.SessionType.Desktop;
                        else
                            entity.Entity.SessionType = DB.SessionType.Application;
                        // This first save makes the database assign the ID, and the directory path
                        // below is built from that ID.
                        await _context.SaveChangesAsync();
                        await entity.ReloadAsync();
                        NLog.LogManager.GetCurrentClassLogger().Debug("Assigned Session ID: {0}.",entity.Entity.ID);
                        string dir = "";
                        string rootPath = await DirectoryHelpers.GetRecordingRoot(_context);
                        // filePath is dir plus the file name with nothing in between, so the file
                        // lands inside dir only when the concatenated path ends in a separator.
                        dir = rootPath + DirectoryHelpers.GetActiveRecordingDirectoryForSession(entity.Entity.UserName, entity.Entity.ID);
                        try
                        {
                            if (!System.IO.Directory.Exists(dir)){
                                System.IO.Directory.CreateDirectory(dir);
                            }
                        
                            var filePath = dir + "SessionDetails.json";
                            // The details file is written only when RawDetails is non-empty.
                            // Otherwise hasMetaData is not set here and no second save happens.
                            if (!String.IsNullOrEmpty(value.RawDetails))
                            {
                                if (System.IO.File.Exists(filePath)) {
                                    System.IO.File.Delete(filePath);
                                }

                                await System.IO.File.WriteAllTextAsync(filePath, value.RawDetails);
                                // The flag is set and saved only after the write succeeded, so a
                                // failed write leaves it unset.
                                entity.Entity.hasMetaData = true;
                                await _context.SaveChangesAsync();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from directory creation, the file write or the second
                            // save ends up here and is answered with Abort. The Session row from
                            // the first save stays in the database as Active.
                            NLog.LogManager.GetCurrentClassLogger().Error("Failed to start a session due to a directory issue: {0} - {1} - {2}", dir, JsonConvert.SerializeObject(value), ex.ToString());
                            return new UpdateResponse()
                            {
                                Result = false,
                                FailureResolution = FailureResolution.Abort,
                            };
                        }

                        // The returned ItemID is the database-assigned ID, which the Finished and
                        // Failed branches match against value.ID.
                        return new UpdateResponse()
                        {
                            Result = true,
                            ItemID = entity.Entity.ID,
                        };
                    }
                case SessionNotification.Finished: //Session any state Offline
                    {
                        Session session = await _context.Sessions.Where(x => x.ID == value.ID).FirstOrDefaultAsync();
                        // A missing row is reported as a failure with Continue rather than Abort.
                        if (session == null)
                        {
                            NLog.LogManager.GetCurrentClassLogger().Error("Failed to end session due to a missing start entry: {0}", JsonConvert.SerializeObject(value));
                            return new UpdateResponse()
                            {
                                Result = false,
                                FailureResolution = FailureResolution.Continue,
                            };
                        }
                        // A repeated Finished is logged as an error but still processed. The end
                        // time is overwritten with the newer update time, the save is repeated,
                        // and the call returns success.
                        if (session.ObjectState == SessionState.Finished)
                        {
                            NLog.LogManager.GetCurrentClassLogger().Error("A request to End a session came in but the session is already in state: {0}", session.ObjectState.ToString());
                        }
                        else
                        {
                            NLog.LogManager.GetCurrentClassLogger().Debug("Changing Session State From: {0} to: {1}", session.ObjectState.ToString(), value.Type.ToString());
                        }
                        session.EndTime = value.UpdateTime;
                        session.ObjectState = SessionState.Finished;

                        await _context.SaveChangesAsync();

                        return new UpdateResponse()
                        {
                            ItemID = session.ID,
                            Result = true,
                        };
                    }
                case SessionNotification.Failed:
                    {
                        // A failure report is logged in full first and then handled like Finished,
                        // except that a missing session is answered as success with ItemID -1.
                        NLog.LogManager.GetCurrentClassLogger().Error("The agent reported a failure with a recording session: {0}", JsonConvert.SerializeObject(value));

                        Session session = await _context.Sessions.Where(x => x.ID == value.ID).FirstOrDefaultAsync();
                        if (session == null)
                        {
                            // we just let this be removed as
                            // there is no other action to take
                            return new UpdateResponse()
                            {
                                ItemID = -1,
                                Result = true,
                            };
                        }
                        // Unlike the Finished branch, there is no check for an already finished
                        // state, so the end time is simply overwritten on each report.
                        session.EndTime = value.UpdateTime;
                        session.ObjectState = SessionState.Finished;

                        await _context.SaveChangesAsync();

                        return new UpdateResponse()
                        {
                            ItemID = session.ID,
                            Result = true,
                        };
                    }
            }

            // Reached only when Type matches none of the three cases, because every branch above
            // returns. Unknown notification types are logged and answered with Continue.
            NLog.LogManager.GetCurrentClassLogger().Error("Unable to process Switch() on session: {0}", JsonConvert.SerializeObject(value));
            return new UpdateResponse()
            {
                Result = false,
                FailureResolution = FailureResolution.Continue,
            };
        }
    }
}
