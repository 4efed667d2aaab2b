/*
 * Handles recording updates posted by machine clients. Each update is resolved to its segment,
 * then to that segment's session. Only a Switch notification does real work: it creates a new
 * Recording row with file paths built from the session's user name and ID, the segment ID and the
 * screen ID, adds an IV when recording encryption is on, bumps the parent counters, saves, and
 * returns the new row's ID. A missing segment, a missing session or any other notification type
 * returns a failed response with DrainQueue.
 */
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.EventCounter;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NLog;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Security.Claims;
using Orchestrator;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers.RecordingManagement
{
    /// <summary>
    /// The route resolves to api/Recording from the class name, and callers must satisfy the
    /// MachineOnly authorization policy.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "MachineOnly")]
    [ProxyTarget(ProxyTarget.Agent)]
    public class RecordingController : ControllerBase
    {
        /// <summary>
        /// Every query and the final SaveChangesAsync in Post use this one injected context, so the
        /// changes to the tracked segment and session are saved together with the new recording.
        /// </summary>
        private AppDBContext _context;

        public RecordingController(AppDBContext context)
        {
            _context = context;
        }
        
        [HttpPost]
        public async Task<UpdateResponse> Post([FromBody] RecordingUpdate value)
        {
            // The counter is incremented before any validation, so rejected updates are counted
            // too.
            RecordingServerEventCounter.Log.AddRecordingUpdate();

            NLog.Logger logger = LogManager.GetCurrentClassLogger();
            logger.Info("Recording update received: {0} {1}", value.Type.ToString(), JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.None));


            // FirstOrDefaultAsync yields null when no segment has this ID, which the next check
            // handles.
            var ParentSegment = await _context.Segments.Where(x => x.ID == value.SegmentID).FirstOrDefaultAsync();
            if (ParentSegment == null)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due to a missing segment entry: {0}", JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.None));
                // Failures return no ItemID, and clients receive DrainQueue as their
                // FailureResolution.
                return new UpdateResponse() { Result = false, FailureResolution = FailureResolution.DrainQueue };
            }

            // The session is found through the segment's SessionID, not through anything in the
            // request body.
            var ParentSession = await _context.Sessions.Where(x => x.ID == ParentSegment.SessionID).FirstOrDefaultAsync();
            if (ParentSession == null)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due to a missing session entry: {0}", JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.None));
                return new UpdateResponse() { Result = false, FailureResolution = FailureResolution.DrainQueue };
            }

            switch (value.Type)
            {
                case Recording.Common.Types.RecordingNotification.Switch:

                    byte[] RecordingIV = null;

                    // Settings are read from the database on every Switch, so a change to
                    // EncryptRecordings affects the next recording created.
                    DBConfiguration cfg = new DBConfiguration(_context);
                    DBServiceSettings dbconfig = await cfg.GetDbConfig();

                    if (dbconfig.EncryptRecordings)
                    {
                        // The stored recording key seeds the cipher and is then used as the
                        // password for PasswordDeriveBytes.
                        using var aesAlg = Aes.Create();
                        var InitialFinalisedRecordingDBEntry = await _context.ServiceSettings.FirstOrDefaultAsync();
                        aesAlg.Key = InitialFinalisedRecordingDBEntry.RecordingKey;

                        // A new random IV is generated for each recording and used as the
                        // derivation salt, so each recording gets a different derived key from the
                        // same stored key.
                        aesAlg.GenerateIV();
                        using (var pdb = new PasswordDeriveBytes(aesAlg.Key, aesAlg.IV))
                        {
                            // With KeySize set to 128, GetBytes below requests 128 / 8 = 16 bytes
                            // for the derived key.
                            aesAlg.KeySize = 128;
                            aesAlg.Mode = CipherMode.ECB;
                            aesAlg.Padding = PaddingMode.None;
                            aesAlg.Key = pdb.GetBytes(aesAlg.KeySize / 8);
                            // Only the IV is stored: the key is derived again from it when the
                            // files are read or written (ControllerHelpers.GetRecordingKey).
                            RecordingIV = aesAlg.IV;
                        }
                    }

                    // All four file paths share the session folder prefix. The boolean picks
                    // between the header and raw names, and the final name depends on
                    // EncryptRecordings. IV stays null when encryption is off, and ChunkSequence
                    // starts at 0.
                    var ent = await _context.Recordings.AddAsync(new Horizon.Recording.WebAPI.DB.Recording()
                    {
                        StartTime = value.UpdateTime.ToUniversalTime(),
                        LastUpdate = value.UpdateTime.ToUniversalTime(),
                        ScreenID = value.ScreenID,
                        ObjectState = RecordingState.Active,
                        SessionID = ParentSession.ID,
                        SegmentID = ParentSegment.ID,
                        ChunkSequence = 0,
                        HeaderFileName = DirectoryHelpers.GetSessionFolderPath(ParentSession.UserName, ParentSession.ID) + DirectoryHelpers.GetRecordingFileName(ParentSegment.ID, value.ScreenID, true), // Create a new recording entry with the new name
                        RawFileName = DirectoryHelpers.GetSessionFolderPath(ParentSession.UserName, ParentSession.ID) + DirectoryHelpers.GetRecordingFileName(ParentSegment.ID, value.ScreenID, false),
                        FinalisedRecordingName = DirectoryHelpers.GetSessionFolderPath(ParentSession.UserName, ParentSession.ID) + DirectoryHelpers.GetFinalRecordingFileName(ParentSegment.ID, value.ScreenID, dbconfig.EncryptRecordings), // Pass forward the name of the final recording into the DB
                        RecordingSummaryFileName = DirectoryHelpers.GetSessionFolderPath(ParentSession.UserName, ParentSession.ID) + DirectoryHelpers.GetFinalRecordingActivityFileName(ParentSegment.ID, value.ScreenID),
                        IV = RecordingIV
                    });
                    
                    // These increments change tracked entities, so they are written in the same
                    // SaveChangesAsync as the insert.
                    ParentSegment.ScreenCount++;
                    ParentSession.TotalRecordings++;

                    await _context.SaveChangesAsync();
                    // Reloading refreshes the entity from the database before its ID is logged and
                    // returned.
                    await ent.ReloadAsync();

                    NLog.LogManager.GetCurrentClassLogger().Info("Assigned Recording ID: {0}. From Session {1}, Segment: {2}", ent.Entity.ID, ParentSession.ID, ParentSegment.ID);

                    return new UpdateResponse() { ItemID = ent.Entity.ID, Result = true };

                // Any notification type other than Switch gets the same failed DrainQueue response
                // as a missing segment or session.
                default:
                    NLog.LogManager.GetCurrentClassLogger().Error("Unable to process Switch() on recording: {0}", JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.None));
                    return new UpdateResponse() { Result = false, FailureResolution = FailureResolution.DrainQueue };
            }
        }
    }
}
