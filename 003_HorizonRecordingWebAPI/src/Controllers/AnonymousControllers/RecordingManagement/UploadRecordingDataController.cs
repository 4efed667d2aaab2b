/*
 * Takes a multipart upload from a machine client and appends one chunk of recording data to files
 * on disk. The request carries a BSON descriptor, a header file and an optional raw-data file. The
 * descriptor's IDs select the recording, session and segment rows, and the code checks the
 * recording's state and the chunk sequence against them. It then checks that the declared lengths
 * match the uploaded byte counts. The header and raw data are written through locked streams that
 * share the recording's key. Sizes and states are then updated and saved, and a completed
 * recording is queued for conversion.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FluentScheduler;
using Horizon.Recording.Common.Types;
using Horizon.Recording.WebAPI.Conversion;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.EventCounter;
using Horizon.Recording.WebAPI.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Orchestrator;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers.RecordingManagement
{
    /// <summary>
    /// Routed at api/UploadRecordingData; callers must satisfy the MachineOnly authorization
    /// policy, and the class carries the ProxyTarget.Agent marker.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Policy = "MachineOnly")]
    [ProxyTarget(ProxyTarget.Agent)]
    public class UploadRecordingDataController : ControllerBase
    {
        /// <summary>
        /// Context received through the constructor; all three lookups, the recording-root query,
        /// the key lookup and every SaveChangesAsync call use this one instance.
        /// </summary>
        private AppDBContext _context;

        public UploadRecordingDataController(AppDBContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Reads everything from Request.Form instead of bound parameters, expecting form files
        /// named UpdateJson, Header and optionally RawData. Result is true only when the
        /// descriptor's Type is RecordingInProgress or RecordingComplete and every check and write
        /// succeeds.
        /// </summary>
        [HttpPost]
        public async Task<UpdateResponse> Post()
        {
            // These DateTime and TimeSpan values feed only the Trace log at the end and never
            // affect the response.
            DateTime requestStartTime = DateTime.Now;
            // Counted for every request, including ones rejected moments later.
            RecordingServerEventCounter.Log.AddRecordingUpdate();
            DateTime JSONStartTime = DateTime.Now;
            RecordingUpdate? recordingUpdate = null;

            // Files are picked by form field name; if a field name repeats, FirstOrDefault keeps
            // the first one.
            IFormFile? recordingUpdateJsonFile = Request.Form.Files.Where(x => x.Name == "UpdateJson").FirstOrDefault();

            // Without the descriptor there are no IDs or lengths to check against, so the request
            // fails before any other form file is read.
            if (recordingUpdateJsonFile == null)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due to a missing UpdateJsonFile while extracting the BSON data");
                return new UpdateResponse()
                {
                    Result = false,
                    FailureResolution = FailureResolution.None
                };
            }

            try
            {
                // Any exception while reading or decoding the BSON stream is caught below and
                // turned into a failed response instead of propagating.
                using (var stream = recordingUpdateJsonFile.OpenReadStream())
                {
                    using (BsonDataReader reader = new BsonDataReader(stream))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        recordingUpdate = serializer.Deserialize<RecordingUpdate>(reader);
                    }
                }
            }
            catch (Exception Ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due to an Exception while extracting the BSON data: {0}", Ex.ToString());
                return new UpdateResponse()
                {
                    Result = false,
                    FailureResolution = FailureResolution.None
                };
            }

            // The IDs logged here are the keys for the recording, session and segment queries
            // below, and ChunkSequence drives the sequence check.
            NLog.LogManager.GetCurrentClassLogger().Info("Received Recording Update [{0}] for recording: {1} - segment {2} - session {3} - Sequence {4} - Screen ID {5}", recordingUpdate.Type.ToString(), recordingUpdate.ID, recordingUpdate.SegmentID, recordingUpdate.SessionID, recordingUpdate.ChunkSequence, recordingUpdate.ScreenID);

            DateTime HeaderFileValidateStartTime = DateTime.Now;
            // JSONObjectTime spans from JSONStartTime, so it includes the lookup of the UpdateJson
            // file as well as the BSON decoding.
            TimeSpan JSONObjectTime = HeaderFileValidateStartTime.Subtract(JSONStartTime);
            DateTime IFormsStart = DateTime.Now;

            // Header is mandatory and RawData is optional, so an update may carry header bytes
            // only.
            IFormFile? dataFile = Request.Form.Files.Where(x => x.Name == "Header").FirstOrDefault();
            IFormFile? rawDataFile = Request.Form.Files.Where(x => x.Name == "RawData").FirstOrDefault();

            if (dataFile == null)
            {
                NLog.LogManager.GetCurrentClassLogger().Debug("HeaderFile value is null for update: {0}", JsonConvert.SerializeObject(recordingUpdate, Formatting.None));
                return new UpdateResponse()
                {
                    Result = false,
                    FailureResolution = FailureResolution.None
                };
            }

            // A missing raw file is only logged; processing continues and every raw-file step
            // below is skipped.
            if (rawDataFile == null)
            {
                NLog.LogManager.GetCurrentClassLogger().Debug("RawFile value is null for update: {0}", JsonConvert.SerializeObject(recordingUpdate, Formatting.None));
            }

            DateTime DBRecordQueryStart = DateTime.Now;
            TimeSpan IFormsTime = DBRecordQueryStart.Subtract(IFormsStart);
            DateTime FileCheckStart = DateTime.Now;

            // Three separate queries keyed by the descriptor's IDs; each may yield null, and these
            // are checked only after the root path is also fetched.
            Horizon.Recording.WebAPI.DB.Recording? dbRecording = await _context.Recordings.Where(x => x.ID == recordingUpdate.ID).FirstOrDefaultAsync();
            Horizon.Recording.WebAPI.DB.Session? dbSession = await _context.Sessions.Where(x => x.ID == recordingUpdate.SessionID).FirstOrDefaultAsync();
            Horizon.Recording.WebAPI.DB.Segment? dbSegment = await _context.Segments.Where(x => x.ID == recordingUpdate.SegmentID).FirstOrDefaultAsync();
            // The root is joined to the stored file names by plain string concatenation, with no
            // separator inserted.
            string? rootPath = await DirectoryHelpers.GetRecordingRoot(_context);

            DateTime DBValidateStart = DateTime.Now;
            TimeSpan FileValidateTime = DBValidateStart.Subtract(FileCheckStart);
            DateTime DBValidatePropertiesStart = DateTime.Now;

            // Checks run in the order recording, session, segment, and the first one missing ends
            // the request.
            if (dbRecording == null)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due to a missing recording entry: {0}", JsonConvert.SerializeObject(recordingUpdate, Formatting.None));
                return new UpdateResponse()
                {
                    Result = false,
                    FailureResolution = FailureResolution.None
                };
            }


            if (dbSession == null)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due to a missing session entry: {0}", JsonConvert.SerializeObject(recordingUpdate, Formatting.None));
                return new UpdateResponse()
                {
                    Result = false,
                    FailureResolution = FailureResolution.None
                };
            }

            if (dbSegment == null)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due to a missing Segment entry: {0}", JsonConvert.SerializeObject(recordingUpdate, Formatting.None));
                return new UpdateResponse()
                {
                    Result = false,
                    FailureResolution = FailureResolution.None
                };
            }

            // Active and ActiveWithChunks pass, LockedToFinalise only warns and continues, and
            // unlisted states fall to default and also continue. Finished and Finalised are the
            // only path that returns FailureResolution.Complete, which tells the client the
            // recording is already done instead of signalling a plain failure.
            switch (dbRecording.ObjectState)
            {
                case RecordingState.Active:
                case RecordingState.ActiveWithChunks:
                    NLog.LogManager.GetCurrentClassLogger().Trace("Current recording is in an active state");
                    break;
                case RecordingState.LockedToFinalise:
                    NLog.LogManager.GetCurrentClassLogger().Warn("A recording ammendment was received for a recording which is currently locked for finalisation. DB Recording: {0} - Request: {1}",
                        JsonConvert.SerializeObject(dbRecording, Formatting.Indented),
                        JsonConvert.SerializeObject(recordingUpdate, Formatting.Indented)
                    );
                    break;
                case RecordingState.Finished:
                case RecordingState.Finalised:
                    NLog.LogManager.GetCurrentClassLogger().Error("The requested recording ammendment was made to a recording that is already complete!: {0}", JsonConvert.SerializeObject(dbRecording, Formatting.None));
                    return new UpdateResponse()
                    {
                        Result = false,
                        FailureResolution = FailureResolution.Complete
                    };
                default:
                    break;
            }

            // Sequence rule: the very first push is accepted when both the stored and incoming
            // sequences are 0 and the recording holds no chunk yet (still Active). Otherwise the
            // incoming chunk must be exactly one past the stored value. For example, with 4 stored
            // only 5 is accepted. A repeat of 4 (or of a stored 0), or a jump to 6, is rejected
            // before anything is written.
            if (dbRecording.ChunkSequence == 0 && recordingUpdate.ChunkSequence == 0 && dbRecording.ObjectState == RecordingState.Active)
            {
                NLog.LogManager.GetCurrentClassLogger().Debug("This is the first data push, ignoring sequence check");
            }
            else if (recordingUpdate.ChunkSequence != (dbRecording.ChunkSequence + 1))
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due a missmatch in Chunk Sequence. entry: {0} was expecting Chunk Sequence: {1}", JsonConvert.SerializeObject(recordingUpdate, Formatting.None), dbRecording.ChunkSequence);
                return new UpdateResponse()
                {
                    Result = false,
                    FailureResolution = FailureResolution.None
                };
            }

            // A zero or negative declared header length only warns; for example, HeaderDataLength
            // 0 with an empty Header file still passes the exact-length check next.
            if (recordingUpdate.HeaderDataLength <= 0)
            {
                NLog.LogManager.GetCurrentClassLogger().Warn("An ammended file header had no data, which is very unusual: {0}", JsonConvert.SerializeObject(recordingUpdate, Formatting.None));
            }

            // The declared length must equal the received byte count exactly. For example, a
            // declared 1024 with 1000 bytes received is rejected, and nothing has been written to
            // disk at this point.
            if (dataFile.Length != (long)recordingUpdate.HeaderDataLength)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("HeaderFile ({0}-{1}) do not match their values for Session: {2}",
                    recordingUpdate.HeaderDataLength,
                    dataFile.Length,
                    JsonConvert.SerializeObject(recordingUpdate, Formatting.None));
                return new UpdateResponse()
                {
                    Result = false,
                    FailureResolution = FailureResolution.None
                };
            }

            // This throws instead of returning an UpdateResponse; it happens before the try block,
            // so the exception leaves the action rather than becoming a failed result.
            if (string.IsNullOrEmpty(dbRecording.HeaderFileName))
            {
                NLog.LogManager.GetCurrentClassLogger().Error("Empty header file reference! {0}", JsonConvert.SerializeObject(dbRecording, Formatting.None));
                throw new Exception("Header value missing from database");
            }
            string headerFilePath = rootPath + dbRecording.HeaderFileName;
            // A false result is only logged; the header is still opened below with OpenOrCreate.
            bool safeCreateHeader = DirectoryHelpers.SafeCreateDataFile(headerFilePath);

            if (!safeCreateHeader)
            {
                NLog.LogManager.GetCurrentClassLogger().Error("failed to safely instantiate header file: {0}", headerFilePath);
            }

            // The path is built even when no raw data arrived, but it is used only inside the
            // rawDataFile branches.
            string rawFilePath = rootPath + dbRecording.RawFileName;
            if (rawDataFile != null)
            {
                // Same exact-length rule as the header, compared against RawDataLength; a mismatch
                // returns before any file is written.
                if (rawDataFile?.Length != (long)recordingUpdate.RawDataLength)
                {
                    NLog.LogManager.GetCurrentClassLogger().Error("RawFile ({0}-{1}) do not match their values for Session: {2}", recordingUpdate.RawDataLength,
                        rawDataFile.Length,
                        JsonConvert.SerializeObject(recordingUpdate, Formatting.None));
                    return new UpdateResponse()
                    {
                        Result = false,
                        FailureResolution = FailureResolution.None
                    };
                }
                // Checked only when raw data is present, and it throws outside the try block, just
                // like the header check.
                if (string.IsNullOrEmpty(dbRecording.RawFileName))
                {
                    NLog.LogManager.GetCurrentClassLogger().Error("Empty raw file reference! {0}", JsonConvert.SerializeObject(dbRecording, Formatting.None));
                    throw new Exception("rawfile value missing from database");
                }

                // The raw file's result reuses the header flag variable; as with the header, a
                // false value is only logged.
                safeCreateHeader = DirectoryHelpers.SafeCreateDataFile(rawFilePath);

                if (!safeCreateHeader)
                {
                    NLog.LogManager.GetCurrentClassLogger().Error("failed to safely instantiate file: {0}", rawFilePath);
                }
            }

            DateTime HeaderFileUpdateStart = DateTime.Now;
            TimeSpan DBValidateTime = HeaderFileUpdateStart.Subtract(DBValidatePropertiesStart);

            // AddUploadTask is the first statement in the try, so the decrement in finally always
            // pairs with an increment.
            try
            {
                RecordingServerEventCounter.Log.AddUploadTask();
                DateTime HeaderWriteStart = DateTime.Now;
                NLog.LogManager.GetCurrentClassLogger().Debug("Updating HeaderFile: {0}", headerFilePath);
                // One key is looked up by the recording's IV and passed to both GetFileStreamLock
                // calls, so the header and the raw file are opened with the same key.
                byte[]? key = await ControllerHelpers.GetRecordingKey(_context, dbRecording.IV);

                using (var stream = dataFile.OpenReadStream())
                {
                    // The header is opened with OpenOrCreate, so each update writes it from offset
                    // zero. The raw file below is written from the recording's stored size instead.
                    using (Stream writeStream = await ControllerHelpers.GetFileStreamLock(headerFilePath, FileAccess.Write, FileMode.OpenOrCreate, key))
                    {
                        // Copies in buffers of 5242880 bytes; the returned count is only logged,
                        // and the length was already checked against the declaration.
                        long written = await ControllerHelpers.CopyStreamToStream(stream, writeStream, 5242880);
                        NLog.LogManager.GetCurrentClassLogger().Debug("Wrote {0} to header {1}", written, headerFilePath);
                    }
                }


                DateTime HeaderWriteEnd = DateTime.Now;
                TimeSpan HeaderWriteTimeTaken = HeaderWriteEnd.Subtract(HeaderWriteStart);

                DateTime RawFileCheckStart = DateTime.Now;

                if (rawDataFile != null)
                {
                    NLog.LogManager.GetCurrentClassLogger().Debug("Updating RawFile: {0}", rawFilePath);

                    using (var stream = rawDataFile.OpenReadStream())
                    {
                        // Raw data goes after the bytes already saved for this recording, so a chunk
                        // sent again after a failed request replaces its earlier copy. Chunk order
                        // relies on the sequence check above having rejected out-of-order chunks.
                        using (Stream writeStream = await ControllerHelpers.GetFileStreamLock(rawFilePath, FileAccess.Write, FileMode.OpenOrCreate, key))
                        {
                            // RecordingSize counts the raw bytes accepted so far. For example,
                            // after chunks of 1000 and 500 bytes the next chunk starts at offset
                            // 1500.
                            writeStream.Seek(dbRecording.RecordingSize, SeekOrigin.Begin);
                            long written = await ControllerHelpers.CopyStreamToStream(stream, writeStream, 5242880);

                            NLog.LogManager.GetCurrentClassLogger().Debug("Wrote {0} to rawfile {1}", written, rawFilePath);
                        }
                    }

                }

                DateTime RawFileCheckEnd = DateTime.Now;
                TimeSpan RawFileCheckTime = RawFileCheckEnd.Subtract(RawFileCheckStart);
                DateTime DBWriteStart = DateTime.Now;

                // Each total grows by the declared RawDataLength, which equals the uploaded raw
                // length whenever raw data was sent. These changes stay in memory until a
                // SaveChangesAsync call in the switch below.
                dbRecording.RecordingSize += (long)recordingUpdate.RawDataLength;
                dbSession.TotalRecordingSize += (long)recordingUpdate.RawDataLength;
                dbSegment.TotalRecordingSize += (long)recordingUpdate.RawDataLength;

                UpdateResponse ret;

                switch (recordingUpdate.Type)
                {
                    // Segment and session move only from Active to ActiveWithPartialSegments; any
                    // other state is left unchanged.
                    case RecordingNotification.RecordingInProgress:
                        if (dbSegment.ObjectState == SegmentState.Active)
                        {
                            dbSegment.ObjectState = SegmentState.ActiveWithPartialSegments;
                        }
                        if (dbSession.ObjectState == SessionState.Active)
                        {
                            dbSession.ObjectState = SessionState.ActiveWithPartialSegments;
                        }
                        // The stored sequence becomes this chunk's number, so the next accepted
                        // chunk must be one higher. Setting ActiveWithChunks also turns off the
                        // first-push exemption in the sequence check.
                        dbRecording.ChunkSequence = recordingUpdate.ChunkSequence;
                        // UpdateTime is converted to UTC before it is stored, in this branch and
                        // in the completion branch.
                        dbRecording.LastUpdate = recordingUpdate.UpdateTime.ToUniversalTime();
                        dbRecording.ObjectState = RecordingState.ActiveWithChunks;
                        await _context.SaveChangesAsync();
                        ret = new UpdateResponse()
                        {
                            Result = true,
                            ItemID = dbRecording.ID
                        };
                        break;
                    case RecordingNotification.RecordingComplete:
                        // Final sequence, last update and end time are set in both sub-branches
                        // below, even when the state is not changed.
                        dbRecording.ChunkSequence = recordingUpdate.ChunkSequence;
                        dbRecording.LastUpdate = recordingUpdate.UpdateTime.ToUniversalTime();
                        dbRecording.EndTime = recordingUpdate.UpdateTime.ToUniversalTime();
                        // Only an active recording moves to Finished and is queued for conversion.
                        // The save happens before PendingConversionTable.Add, so the queued ID
                        // already has Finished stored. In the other branch the chunk is saved
                        // without a state change.
                        if (dbRecording.ObjectState == RecordingState.Active ||
                            dbRecording.ObjectState == RecordingState.ActiveWithChunks)
                        {
                            dbRecording.ObjectState = RecordingState.Finished;
                            NLog.LogManager.GetCurrentClassLogger().Debug("Creating job for conversion of recording: {0}", JsonConvert.SerializeObject(dbRecording, Formatting.None));
                            await _context.SaveChangesAsync();
                            PendingConversionTable.Add(dbRecording.ID);
                        }
                        else
                        {
                            NLog.LogManager.GetCurrentClassLogger().Warn("Request to end recording was received, but the recording is not in an active state: {0} - {1}", dbRecording.ObjectState, JsonConvert.SerializeObject(dbRecording, Formatting.None));
                            await _context.SaveChangesAsync();
                        }

                        ret = new UpdateResponse()
                        {
                            Result = true,
                            ItemID = dbRecording.ID
                        };
                        break;
                    // An unrecognised Type still reaches here after the files are written, but
                    // this branch calls no SaveChangesAsync, so the size increments are not stored
                    // by this request and the response reports failure.
                    default:
                        NLog.LogManager.GetCurrentClassLogger().Error("Unable to process Switch() on recording: {0}", JsonConvert.SerializeObject(recordingUpdate, Formatting.None));
                        ret = new UpdateResponse()
                        {
                            Result = false,
                            FailureResolution = FailureResolution.None
                        };
                        break;
                }
                DateTime DBWriteEnd = DateTime.Now;
                TimeSpan DBWriteTime = DBWriteEnd.Subtract(DBWriteStart);

                DateTime End = DateTime.Now;
                TimeSpan TimeTaken = End.Subtract(requestStartTime);
                // The DB write duration is reused as the value logged under the Response label.
                TimeSpan HeaderFileTakenTime = DBWriteTime;

                // Durations are logged in milliseconds at Trace level only; they cover separate
                // stages and don't add up to TimeTaken.
                NLog.LogManager.GetCurrentClassLogger().Trace("Upload Data TimeTaken: {0} (BSON: {1} - Validation: {2} - IFiles: {3}  - Header: {4} - RawFile:  {5} - Response: {6})",
                    TimeTaken.TotalMilliseconds,
                    JSONObjectTime.TotalMilliseconds,
                    FileValidateTime.TotalMilliseconds,
                    IFormsTime.TotalMilliseconds,
                    HeaderWriteTimeTaken.TotalMilliseconds,
                    RawFileCheckTime.TotalMilliseconds,
                    HeaderFileTakenTime.TotalMilliseconds);

                return ret;
            }
            catch (Exception Exception)
            {
                // Exceptions during writing or saving end up here. File bytes already written stay
                // on disk even though the response reports failure; the chunk sent again
                // overwrites them.
                NLog.LogManager.GetCurrentClassLogger().Error("An unhanded exception triggered during the Data Commit Phase: {0} - With Exception: {1}", JsonConvert.SerializeObject(recordingUpdate, Formatting.None), Exception.ToString());
                return new UpdateResponse()
                {
                    Result = false,
                    FailureResolution = FailureResolution.None
                };
            }
            finally
            {
                // Runs on every exit from the try, including the early return in the default
                // branch and the exception path.
                RecordingServerEventCounter.Log.RemoveUploadTask();
            }
        }
    }
}
