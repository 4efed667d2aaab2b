/*
 * Handles one HTTP POST that uploads a chunk of recording data as a multipart form. The form can
 * carry header bytes, raw bytes, optional user-activity JSON and a JSON metadata part, and every
 * part is buffered in memory before anything is checked. The metadata is then checked against the
 * recording, session and segment rows and against the stored chunk sequence. After that the header
 * is written, the raw bytes are written at the recording's stored size offset, and the activity
 * entries are appended as encrypted lines. Only then are the size totals and states updated and
 * saved. Every outcome, including any exception, comes back as an UpdateResponse whose Result flag
 * tells success.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;
using Horizon.Recording.Common.Types;
using Newtonsoft.Json;
using NLog;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;

namespace Horizon.Recording.WebAPI.Controllers.AnonymousControllers.RecordingManagement
{
    /// <summary>
    /// The route template resolves to api/UploadRecordingDataV2 from the controller name, and the
    /// single action below answers POST on that path.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Orchestrator.ProxyTarget(Orchestrator.ProxyTarget.Agent)]
    public class UploadRecordingDataV2Controller : ControllerBase
    {
        /// <summary>
        /// Every lookup, the recording root and key queries, and the final save go through this
        /// context. Entity changes made in Post become durable only when SaveChangesAsync runs in
        /// the switch at the end.
        /// </summary>
        private AppDBContext _context;

        public UploadRecordingDataV2Controller(AppDBContext context)
        {
            _context= context;
        }

        /// <summary>
        /// Reads the body by hand with MultipartReader instead of model binding, so part names and
        /// the JSON metadata are interpreted by this method alone.
        /// </summary>
        [HttpPost]
        public async Task<UpdateResponse> Post()
        {
            // Start of the total handler time, which is reported in the trace log just before a
            // successful return.
            DateTime processStart = DateTime.Now;
            // The update counter is raised before any validation, so rejected and failed requests
            // are counted as well.
            EventCounter.RecordingServerEventCounter.Log.AddRecordingUpdate();
            HttpRequest request = HttpContext.Request;
            // Stays null unless a part named application/json arrives. The database queries
            // dereference it, so a request without that part throws there and the outer catch
            // turns it into a failed response.
            RecordingUpdate? update = null;

            // Validate received headers
            if (!request.HasFormContentType ||
                !MediaTypeHeaderValue.TryParse(request.ContentType, out var mediaTypeHeader) ||
                string.IsNullOrEmpty(mediaTypeHeader.Boundary.Value))
            {
                // Requests that are not form content, or whose content type has no boundary
                // parameter, are refused before the body is read.
                LogManager.GetCurrentClassLogger().Warn("Invalid headers received during upload v2");
                return new UpdateResponse { Result = false, FailureResolution = FailureResolution.None };
            }

            // A quoted boundary such as "xyz" becomes xyz, which is the form MultipartReader needs
            // to find the part separators.
            var boundary = HeaderUtilities.RemoveQuotes(mediaTypeHeader.Boundary).Value;
            MultipartReader reader = new MultipartReader(boundary, request.Body);
            MultipartSection? section;

            // This is the memory stream that we will use to download all the uploaded data
            // This will allow us to cache the data that we recieve and then push it out to disk
            // once we have all data. As there can only be one request from the source at a time
            // this should be fine for memory usage.
            using (MemoryStream headerStream = new MemoryStream())
            {
                // The header, raw and activity parts each get their own buffer. A part name that
                // repeats appends to the same buffer, because CopyToAsync writes at the stream's
                // current end.
                using (MemoryStream rawStream = new MemoryStream())
                {
                    using (MemoryStream activity = new MemoryStream())
                    {
                        try
                        {
                            // Everything up to the inner try is covered only by the outer catch,
                            // so parse errors, unknown parts and missing database file names all
                            // end there as a generic failure.
                            DateTime multipartStart = DateTime.Now;

                            // Iterate over uploaded segments
                            while ((section = await reader.ReadNextSectionAsync()) != null)
                            {
                                // Determine type of upload
                                ContentDispositionHeaderValue contentDisposition = section.GetContentDispositionHeader();
                                // Only form-data parts are accepted. Any other disposition throws
                                // and aborts the whole upload, even if valid parts were already
                                // read.
                                if (contentDisposition.DispositionType == "form-data")
                                {
                                    // Parts are told apart by their Name field. The metadata part
                                    // is also matched by name, using the literal text
                                    // application/json, not by its content type.
                                    if(contentDisposition.Name == "HeaderFile")
                                    {
                                        // we need to store the header data for future use
                                        DateTime multiPartTime = DateTime.Now;
                                        // The header bytes are only buffered here. Their length is
                                        // compared with HeaderDataLength later, once the metadata
                                        // is known.
                                        await section.Body.CopyToAsync(headerStream);
                                        TimeSpan multiTimspan = DateTime.Now.Subtract(multiPartTime);
                                    }
                                    else if (contentDisposition.Name == "RawFile")
                                    {
                                        DateTime multiPartTime = DateTime.Now;
                                        await section.Body.CopyToAsync(rawStream);
                                        TimeSpan multiTimspan = DateTime.Now.Subtract(multiPartTime);
                                    }
                                    else if (contentDisposition.Name == "UserActivity")
                                    {
                                        // User activity - this is an optional upload to write the userActivity reports
                                        DateTime multiPartTime = DateTime.Now;
                                        await section.Body.CopyToAsync(activity);
                                        TimeSpan multiTimspan = DateTime.Now.Subtract(multiPartTime);
                                    }
                                    else if (contentDisposition.Name == "application/json")
                                    {
                                        // This is the recording details, store this for later use
                                        DateTime multiPartTime = DateTime.Now;
                                        StreamReader sr = new StreamReader(section.Body);
                                        string recordingDetails = await sr.ReadToEndAsync();
                                        // If several metadata parts are sent, the last one parsed
                                        // replaces the earlier ones.
                                        update = JsonConvert.DeserializeObject<RecordingUpdate>(recordingDetails);
                                        TimeSpan multiTimspan = DateTime.Now.Subtract(multiPartTime);
                                    }
                                    else
                                    {
                                        // We don't understand this part of the request
                                        throw new Exception($"Unsupported Disposition type: {contentDisposition.Name}");
                                    }
                                }
                                else
                                {
                                    // This part is not form data
                                    throw new Exception($"Unepected disposition: {contentDisposition.DispositionType.ToString()}");
                                }
                            }
                            // Multipart reading is done at this point. Timings taken with
                            // DateTime.Now differences feed the final trace line.
                            TimeSpan multipartTimeSpan = DateTime.Now.Subtract(multipartStart);

                            // Here we check that the metadata included in the request is valid before an further processing
                            DateTime validationStart = DateTime.Now;

                            // Validate DB table entries match database updates
                            var db_recording = await _context.Recordings.Where(x => x.ID == update.ID).FirstOrDefaultAsync();
                            var db_session = await _context.Sessions.Where(x => x.ID == update.SessionID).FirstOrDefaultAsync();
                            var db_segment = await _context.Segments.Where(x => x.ID == update.SegmentID).FirstOrDefaultAsync();

                            // Grab the root directory for recordings
                            string sDirectory = await DirectoryHelpers.GetRecordingRoot(_context);

                            TimeSpan validationTimeSpan = DateTime.Now.Subtract(validationStart);

                            // Constructing the dataFilePaths
                            DateTime parseTime = DateTime.Now;

                            // This validates that the recording object state is a state where the data flows are acceptable.
                            // Once a recording is switched to a 'Finished' state no more data should be added to it, and should be rejected
                            if (db_recording == null)
                            {
                                // Each missing row ends the request with a plain failure and
                                // FailureResolution.None, after the metadata is logged for
                                // diagnosis.
                                LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due to a missing recording entry: {0}", JsonConvert.SerializeObject(update, Formatting.None));
                                return new UpdateResponse { Result = false, FailureResolution = FailureResolution.None };
                            }

                            if (db_session == null)
                            {
                                LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due to a missing session entry: {0}", JsonConvert.SerializeObject(update, Formatting.None));
                                return new UpdateResponse { Result = false, FailureResolution = FailureResolution.None };
                            }

                            if (db_segment == null)
                            {
                                LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due to a missing Segment entry: {0}", JsonConvert.SerializeObject(update, Formatting.None));
                                return new UpdateResponse { Result = false, FailureResolution = FailureResolution.None };
                            }

                            // States other than the two Finished states fall through to the
                            // sequence check. A LockedToFinalise recording still accepts data,
                            // with a warning only.
                            if (db_recording.ObjectState == RecordingState.Active || db_recording.ObjectState == RecordingState.ActiveWithChunks)
                            {
                                //fine
                                LogManager.GetCurrentClassLogger().Trace($"Current recording is in an active state");
                            }
                            else if (db_recording.ObjectState == RecordingState.LockedToFinalise)
                            {
                                // File receving I think we can fine with (edge case for rejoining recording.
                                LogManager.GetCurrentClassLogger().Warn($"A recording ammendment was received for a recording which is currently locked for finalisation. DB Recording: {JsonConvert.SerializeObject(db_recording, Formatting.Indented)} - Request: {JsonConvert.SerializeObject(update, Formatting.Indented)}");
                            }
                            else if (db_recording.ObjectState == RecordingState.Finished || db_recording.ObjectState == RecordingState.Finalised)
                            {
                                // We should not be amending finished recordings
                                LogManager.GetCurrentClassLogger().Error("The requested recording ammendment was made to a recording that is already complete!: {0}", JsonConvert.SerializeObject(db_recording, Formatting.None));
                                // This is the only rejection that returns a specific
                                // FailureResolution, so the sender can tell a completed recording
                                // apart from other failures.
                                return new UpdateResponse { Result = false, FailureResolution = FailureResolution.error_recordingFinished };
                            }


                            // This is to validate that the first chunk for a request is valid (no chunk stored yet)
                            if (db_recording.ChunkSequence == 0 && update.ChunkSequence == 0 && db_recording.ObjectState == RecordingState.Active)
                            {
                                LogManager.GetCurrentClassLogger().Debug("This is the first data push, ignoring sequence check");
                            }
                            else
                            {
                                // Otherwise the sequence should be the last upload + 1
                                if (update.ChunkSequence != db_recording.ChunkSequence + 1)
                                {
                                    // Example: if the database holds ChunkSequence 4, only 5
                                    // passes. A repeat of 4 or a jump to 6 is refused, and nothing
                                    // is written or saved.
                                    LogManager.GetCurrentClassLogger().Error("Failed to ammend a recording due a missmatch in Chunk Sequence. entry: {0} was expecting Chunk Sequence: {1}", JsonConvert.SerializeObject(update, Formatting.None), db_recording.ChunkSequence);
                                    return new UpdateResponse { Result = false, FailureResolution = FailureResolution.None };
                                }
                            }

                            // This is to validate that the upload data matches the expected sizes
                            if (update.HeaderDataLength <= 0)
                            {
                                // A zero or negative declared header length only logs a warning.
                                // The exact-length check below still decides, so an empty header
                                // with a declared length of 0 passes.
                                LogManager.GetCurrentClassLogger().Warn("An ammended file header had no data, which is very unusual: {0}", JsonConvert.SerializeObject(update, Formatting.None));
                            }

                            // Checking the length of the headers match
                            if (headerStream.Length != (long)update.HeaderDataLength)
                            {
                                // The buffered byte count must equal the declared length exactly.
                                // The casts to long allow comparison with MemoryStream.Length.
                                LogManager.GetCurrentClassLogger().Error("HeaderFile ({0}-{1}) do not match their values for Session: {2}", update.HeaderDataLength, headerStream.Length, JsonConvert.SerializeObject(update, Formatting.None));
                                return new UpdateResponse { Result = false, FailureResolution = FailureResolution.None };
                            }

                            // The DB file references are in terms of relative paths.
                            // We will need to lookup the recording data root directory entry to get the root of all recordings
                            if (String.IsNullOrEmpty(db_recording.HeaderFileName))
                            {
                                LogManager.GetCurrentClassLogger().Error("Empty header file reference! {0}", JsonConvert.SerializeObject(db_recording, Formatting.None));

                                // Thrown instead of returned, so the outer catch logs it and
                                // answers with a generic failure.
                                throw new Exception("Header value missing from database");
                            }

                           // The root and the stored relative name are joined by plain string
                           // concatenation. Any separator between them must come from the root
                           // value or the stored name.
                           string headerFile = sDirectory + db_recording.HeaderFileName;

                            // A false result here is logged but does not stop the request. The
                            // write below still tries to open the same path.
                            if (!DirectoryHelpers.SafeCreateDataFile(headerFile))
                                LogManager.GetCurrentClassLogger().Error("failed to safely instantiate header file: {0}", headerFile);

                            // Both paths are built before their references are checked. An empty
                            // RawFileName is caught below, before any raw write happens.
                            string rawFile = sDirectory + db_recording.RawFileName;
                            // The activity path comes from the segment row, not the recording, so
                            // each segment keeps its own activity file.
                            string userFile = sDirectory + db_segment.UserActivityFileName;

                            // Only if there is something to process for the rawFile section do we execute this code
                            if (rawStream != null)
                            {
                                // Checking the length of the raw data match
                                if (rawStream?.Length != (long)update.RawDataLength)
                                {
                                    LogManager.GetCurrentClassLogger().Error("RawFile ({0}-{1}) do not match their values for Session: {2}", update.RawDataLength, rawStream.Length, JsonConvert.SerializeObject(update, Formatting.None));
                                    return new UpdateResponse { Result = false, FailureResolution = FailureResolution.None };
                                }

                                // Check if the rawfile reference was empty
                                if (String.IsNullOrEmpty(db_recording.RawFileName))
                                {
                                    LogManager.GetCurrentClassLogger().Error("Empty raw file reference! {0}", JsonConvert.SerializeObject(db_recording, Formatting.None));

                                    // If the data file reference is missing from the database, this indicates
                                    // an internal error and will cause retry's forever.
                                    throw new Exception("rawfile value missing from database");
                                }

                                // Like the header file, a failed creation is only logged, and the
                                // raw write still goes ahead.
                                if (!DirectoryHelpers.SafeCreateDataFile(rawFile))
                                    LogManager.GetCurrentClassLogger().Error("failed to safely instantiate file: {0}", rawFile);
                            }

                            if (activity != null)
                            {
                                // The activity file is prepared on every request, even when no
                                // UserActivity part arrived.
                                if (!DirectoryHelpers.SafeCreateDataFile(userFile))
                                    LogManager.GetCurrentClassLogger().Error("failed to safely instantiate file: {0}", userFile);
                            }

                            TimeSpan parseTimeSpan = DateTime.Now.Subtract(parseTime);

                            try
                            {
                                // Counts an upload in its write phase. The finally block removes
                                // it again on every path out of this try, including early returns
                                // and exceptions.
                                EventCounter.RecordingServerEventCounter.Log.AddUploadTask();

                                // Let start doing the writing!
                                DateTime headerCommit = DateTime.Now;

                                LogManager.GetCurrentClassLogger().Debug("Updating HeaderFile: {0}", headerFile);
                                // The key is resolved from the recording's IV. The same value is
                                // passed to the stream helper for both the header file and the raw
                                // file.
                                byte[]? key = await ControllerHelpers.GetRecordingKey(_context, db_recording.IV);

                                // Opened with OpenOrCreate and no seek, so the header bytes are
                                // written from the start position the helper returns, not
                                // appended. The raw file below is positioned explicitly instead.
                                using (Stream stream = await ControllerHelpers.GetFileStreamLock(headerFile, FileAccess.Write, FileMode.OpenOrCreate, key))
                                {
                                    // Update header Data first!
                                    // Set the write position of the file
                                    long readLen;
                                    // The buffer's position sits at its end after the multipart
                                    // copy, so it has to be rewound or nothing would be copied.
                                    headerStream.Seek(0, System.IO.SeekOrigin.Begin);

                                    // Returns the number of bytes copied, which goes only to the
                                    // debug log. The length was already checked against the
                                    // metadata.
                                    readLen = await ControllerHelpers.CopyStreamToStream(headerStream, stream, 5242880);

                                    LogManager.GetCurrentClassLogger().Debug("Wrote {0} to header {1}", readLen, headerFile);
                                }

                                TimeSpan headerCommitTimeSpan = DateTime.Now.Subtract(headerCommit);
                               
                                // Update rawdata!
                                DateTime rawCommit = DateTime.Now;

                                if (rawStream != null)
                                {
                                    LogManager.GetCurrentClassLogger().Debug("Updating RawFile: {0}", rawFile);

                                    // Written after the bytes already saved for this recording, so a chunk
                                    // sent again after a failed request replaces its earlier copy
                                    using (Stream stream = await ControllerHelpers.GetFileStreamLock(rawFile, FileAccess.Write, FileMode.OpenOrCreate, key))
                                    {
                                        long readLen;
                                        rawStream.Seek(0, System.IO.SeekOrigin.Begin);
                                        // The offset comes from the saved RecordingSize. Example:
                                        // a recording saved at 1000 bytes gets this chunk at
                                        // offsets 1000 onward, and the new total becomes 1000 plus
                                        // RawDataLength only after the save below.
                                        stream.Seek(db_recording.RecordingSize, System.IO.SeekOrigin.Begin);

                                        readLen = await ControllerHelpers.CopyStreamToStream(rawStream, stream, 5242880);

                                        LogManager.GetCurrentClassLogger().Debug("Wrote {0} to rawfile {1}", readLen, rawFile);

                                    }
                                }

                                TimeSpan rawCommitTimeSpan = DateTime.Now.Subtract(rawCommit);

                                // Update activity data
                                DateTime activityCommitTime = DateTime.Now;

                                // If the update was 0 in length, we'll not bother adding it as it won't be parsed by the datafile viewer
                                if (activity != null && activity.Length > 0)
                                {
                                    // Rewound only for clarity of state. ToArray below reads the
                                    // whole buffer no matter where the position is.
                                    activity.Seek(0, System.IO.SeekOrigin.Begin);

                                    LogManager.GetCurrentClassLogger().Debug("Updating Activity File: {0}", userFile);

                                    // Append the text file with the new lines
                                    string jsonString = Encoding.UTF8.GetString(activity.ToArray());

                                    // The empty list is replaced straight away by the deserialised
                                    // one. If the JSON text is the literal null, the result is
                                    // null and the Count access throws, which is caught below as a
                                    // commit failure.
                                    List<Common.Types.PipeMessages.ActionItem> lines = new List<Common.Types.PipeMessages.ActionItem>();

                                    lines = JsonConvert.DeserializeObject<List<Common.Types.PipeMessages.ActionItem>>(jsonString);

                                    // An empty JSON array opens no file, so no writer is created
                                    // and nothing is appended.
                                    if (lines.Count > 0)
                                    {
                                        // The second argument opens the file in append mode, so
                                        // entries from earlier chunks are kept and new lines go
                                        // after them. This write bypasses the locked stream helper
                                        // used for the other two files.
                                        using (StreamWriter sw = new StreamWriter(userFile, true, System.Text.Encoding.UTF8))
                                        {
                                            // Reads the first ServiceSettings row only to get the
                                            // key for the activity lines.
                                            var dbContext = await _context.ServiceSettings.FirstOrDefaultAsync();
                                            string jwtKey = dbContext.JWTTokenKey;
                                            // The key is the UTF-8 bytes of the setting, cut to at
                                            // most the first 32 bytes. A shorter setting yields a
                                            // shorter array.
                                            byte[] jwtKeyBytes = Encoding.UTF8.GetBytes(jwtKey).Take(32).ToArray();

                                            foreach (var element in lines)
                                            {
                                                // Each entry is serialised back to JSON on its own
                                                // and encrypted into one Base64 line, so the file
                                                // holds one encrypted record per line.
                                                await sw.WriteLineAsync(Helpers.Encryption.EncryptStringToBase64String(JsonConvert.SerializeObject(element), jwtKeyBytes));
                                            }
                                            LogManager.GetCurrentClassLogger().Debug("Wrote: {0} entries to {1}", lines.Count, userFile);
                                        }
                                    }
                                }
                                TimeSpan activityCommitTimeSpan = DateTime.Now.Subtract(activityCommitTime);

                                DateTime dbCommitStart = DateTime.Now;
                                // Update the database only when *ALL* file changes have been committed
                                // This will mean that on failure the request will have to re-entered
                                // Initially the amount uploaded is based on our records

                                db_recording.RecordingSize += (long)update.RawDataLength;
                                // The same chunk length is added to the session and segment totals
                                // as to the recording. Example: totals of 5000, 20000 and 3000
                                // with a 250-byte chunk become 5250, 20250 and 3250.
                                db_session.TotalRecordingSize += (long)update.RawDataLength;
                                db_segment.TotalRecordingSize += (long)update.RawDataLength;

                                UpdateResponse res = new UpdateResponse();

                                // Only NewData and End reach SaveChangesAsync. In the default
                                // case, the size increments made above stay unsaved in this
                                // request.
                                switch (update.Type)
                                {
                                    case Common.Types.RecordingNotification.NewData:
                                        {
                                            // Session and segment move to their partial state only
                                            // from Active. Any other state is left as it is.
                                            if (db_segment.ObjectState == SegmentState.Active)
                                            {
                                                db_segment.ObjectState = SegmentState.ActiveWithPartialSegments;
                                            }

                                            if (db_session.ObjectState == SessionState.Active)
                                            {
                                                db_session.ObjectState = SessionState.ActiveWithPartialSegments;
                                            }

                                            // Storing the accepted sequence number makes the next
                                            // request's check expect this value plus one.
                                            db_recording.ChunkSequence = update.ChunkSequence;
                                            db_recording.LastUpdate = update.UpdateTime.ToUniversalTime();
                                            // Set without condition, so a recording that was
                                            // LockedToFinalise becomes ActiveWithChunks again
                                            // after a NewData chunk.
                                            db_recording.ObjectState = RecordingState.ActiveWithChunks;

                                            await _context.SaveChangesAsync();

                                            res = new UpdateResponse { Result = true, ItemID = db_recording.ID };
                                            break;
                                        }

                                    case Common.Types.RecordingNotification.End:
                                        {
                                            db_recording.ChunkSequence = update.ChunkSequence;
                                            db_recording.LastUpdate = update.UpdateTime.ToUniversalTime();

                                            // On End, the end time and the last update both take
                                            // the request's UpdateTime, converted to UTC.
                                            db_recording.EndTime = update.UpdateTime.ToUniversalTime();    // should be same as last update

                                            // Only if the recording is still active do we consider it finished.
                                            if( db_recording.ObjectState == RecordingState.Active || db_recording.ObjectState == RecordingState.ActiveWithChunks)
                                            {
                                                // Finished is reached only from the two active
                                                // states. From then on the state check at the top
                                                // refuses further chunks for this recording.
                                                db_recording.ObjectState = RecordingState.Finished;

                                                LogManager.GetCurrentClassLogger().Debug("Creating job for conversion of recording: {0}", JsonConvert.SerializeObject(db_recording, Formatting.None));

                                                await _context.SaveChangesAsync();

                                                // The ID is queued for conversion only after the
                                                // save succeeds, so a failed save never queues a
                                                // recording that is not stored as Finished.
                                                Conversion.PendingConversionTable.Add(db_recording.ID);

                                                res = new UpdateResponse { Result = true, ItemID = db_recording.ID };
                                            }
                                            else
                                            {
                                                // Reached for LockedToFinalise and any other state
                                                // not refused earlier. Sequence, sizes and end time
                                                // are still saved, and the sender still gets
                                                // success.
                                                LogManager.GetCurrentClassLogger().Warn("Request to end recording was received, but the recording is not in an active state: {0} - {1}", db_recording.ObjectState, JsonConvert.SerializeObject(db_recording, Formatting.None));

                                                await _context.SaveChangesAsync();

                                                res = new UpdateResponse { Result = true, ItemID = db_recording.ID };
                                            }
                                            break;
                                        }

                                    default:
                                        {
                                            // An unknown notification type answers with failure.
                                            // The files have already been written at this point,
                                            // but the database offsets are not advanced.
                                            LogManager.GetCurrentClassLogger().Error("Unable to process Switch() on recording: {0}", JsonConvert.SerializeObject(update, Formatting.None));
                                            res = new UpdateResponse { Result = false, FailureResolution = FailureResolution.None };
                                            break;
                                        }
                                }

                                TimeSpan dbCommitTimeSpan = DateTime.Now.Subtract(dbCommitStart);

                                TimeSpan totalHandlerTimeSpan = DateTime.Now.Subtract(processStart);

                                // The activity commit time is measured but left out of this trace
                                // line.
                                LogManager.GetCurrentClassLogger().Trace("Upload Data TimeTaken: {0} (multipart: {1} - Validation: {2} - Header: {3} - RawFile:  {4} - Response: {5})",
                                    totalHandlerTimeSpan.TotalMilliseconds, multipartTimeSpan.TotalMilliseconds, validationTimeSpan.TotalMilliseconds, headerCommitTimeSpan.TotalMilliseconds, rawCommitTimeSpan.TotalMilliseconds, dbCommitTimeSpan.TotalMilliseconds);

                                return res;
                            }
                            catch (Exception ex)
                            {
                                // Failures in the write and save phase land here. Files may
                                // already hold the new bytes, while the database keeps its
                                // previous sizes and sequence.
                                LogManager.GetCurrentClassLogger().Error("An unhanded exception triggered during the Data Commit Phase: {0} - With Exception: {1}", JsonConvert.SerializeObject(update, Formatting.None), ex.ToString());

                                return new UpdateResponse { Result = false, FailureResolution = FailureResolution.None };
                            }

                            finally
                            {
                                // Pairs with AddUploadTask so the in-flight upload count drops
                                // whichever way the write phase ends.
                                EventCounter.RecordingServerEventCounter.Log.RemoveUploadTask();
                            }

                        }
                        catch (Exception ex)
                        {
                            // Covers multipart parsing, unsupported parts, the database lookups
                            // and the missing file name checks. All of these answer with the same
                            // generic failure.
                            LogManager.GetCurrentClassLogger().Error("failed to parse data upload: {0}", ex.ToString());
                            return new UpdateResponse { FailureResolution = FailureResolution.None, Result = false };
                        }
                    }
                }
            }
        }
    }
}
