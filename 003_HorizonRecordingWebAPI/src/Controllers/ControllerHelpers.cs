/*
 * Shared static helpers for the recording API controllers. They check that the recordings folder
 * is writable, delete or lock finished sessions, cascade a recording's removal to its segment and
 * session, rebuild a session's state from its recordings, map database rows to view models, and
 * build access-filtered session queries and dashboard figures. Database work goes through the
 * AppDBContext the caller passes in: some helpers save their own changes, while
 * DeleteRecordingAndParents only stages changes and leaves the save to the caller. File paths are
 * formed by appending stored relative names to the root from DirectoryHelpers, with no separator
 * added. Visibility everywhere follows the flags from JWTHelper.GetAccessFlags: global access sees
 * all sessions, self access matches the session user name, and pool access matches the farm or
 * pool name, all compared in lower case.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Data;
using Horizon.Recording.Common;
using static Horizon.Recording.MP4Parser.mp4Header;
using Horizon.Recording.MP4Parser;
using Horizon.Recording.WebAPI.ViewModels;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Runtime;
using Horizon.Recording.WebAPI.EventCounter;
using Horizon.Recording.WebAPI.Models;

namespace Horizon.Recording.WebAPI.Controllers
{
    /// <summary>
    /// Holds no state. Every member is static and receives its context, localizer and entities as
    /// arguments, so calls from different requests share nothing through this class.
    /// </summary>
    public class ControllerHelpers
    {
        /// <summary>
        /// Proves the folder exists and is writable. It removes any leftover AccessTest.txt,
        /// creates that file again and then deletes it. It returns true on success and throws in
        /// every failure case instead of returning false, so callers must catch to learn the
        /// reason.
        /// </summary>
        public static bool TestRecordingDirectoryPath(string path)
        {
            var log = NLog.LogManager.GetCurrentClassLogger();
            log.Debug("Attempting to validate recording path: {0}", path);
            if (!System.IO.Directory.Exists(path)) { 
                log.Error("Failed to validate {0} as it does not exist", path);
                throw new Exception("The Recordings folder doesnt exist or cannot be validated");
            }

            log.Debug("Performing file create / delete test permissions");
            // The probe file has a fixed name, so a file with this name left over from an earlier
            // run is deleted before the create test.
            string TempFilePath = path+System.IO.Path.DirectorySeparatorChar+"AccessTest.txt";
            if (System.IO.File.Exists(TempFilePath))
            {
                log.Debug("Temp file already exists, attempting to delete it: {0}", TempFilePath);
                try
                {
                    System.IO.File.Delete(TempFilePath);
                }
                catch (Exception e)
                {
                    throw new Exception(String.Format("Failed to delete {0} - with Error: {1}", path, e.ToString()));
                }
                
            }

            log.Debug("Attempting to create temporary file in recording directory");
            // File.Create throws if the folder cannot be written. That exception propagates to the
            // caller and the else branch below is not reached in that case.
            System.IO.FileStream tempFile = System.IO.File.Create(TempFilePath);
            // The handle is released before the Exists check and the delete. File.Create opens the
            // file without sharing, so an open handle would make the File.Delete below fail.
            tempFile.Close();
            tempFile.Dispose();
            if (System.IO.File.Exists(TempFilePath))
            {
                log.Info("Successfully validated recording directory: {0}", path);
                System.IO.File.Delete(TempFilePath);
                return true;
            }
            else
            {
                log.Error("Failed to create a temporary file in recording directory");
                throw new Exception("The recording folder exists, but i can't write to it.");
            }
        }
        /// <summary>
        /// Lets helpers run without a localizer. A null localizer returns the resource key itself
        /// as the message; otherwise the localized text for that key is returned.
        /// </summary>
        public static string HandleNullLocalizer (IStringLocalizer<Resource> localize, string message)
        {
            if (localize == null)
            {
                return message;
            }
            else return localize[message];
            
        }
        
        /// <summary>
        /// Deletes a finished, unprotected session: its folder on disk first, then its recording,
        /// segment and session rows. A protected session, an unfinished session or a null session
        /// is refused with an error key, and nothing is touched. A missing folder is logged but
        /// still ends in success once the rows are removed, so a session whose files are already
        /// gone can still be cleared.
        /// </summary>
        public static async Task<ActionResponse> DeleteSession(IStringLocalizer<Resource> localize, AppDBContext _context, DB.Session session)
        {
            if (session != null)
            {
                if (session.IsProtected)
                {
                    NLog.LogManager.GetCurrentClassLogger().Debug("Session is protected, cannot delete session. ID: {0}", session.ID);
                    return new ActionResponse { Result = false, ErrorReason = HandleNullLocalizer(localize, "DeleteLockedSessionError")};
                }
                if (session.ObjectState != SessionState.Finished)
                {
                    NLog.LogManager.GetCurrentClassLogger().Debug("Session is active, cannot delete session. ID: {0}", session.ID);
                    return new ActionResponse { Result = false, ErrorReason =  HandleNullLocalizer(localize, "DeleteActiveSessionError")};
                }
                NLog.LogManager.GetCurrentClassLogger().Debug("Session is not protected, proceeding with deletion.");
                // Root plus the per-user, per-session folder path. DeleteRecordingAndParents
                // builds the same path when it removes an emptied session.
                var RecordingPath = await DirectoryHelpers.GetRecordingRoot(_context) + DirectoryHelpers.GetSessionFolderPath(session.UserName, session.ID);
                if (System.IO.Directory.Exists(RecordingPath))
                {
                    try
                    {
                        // The folder goes before the rows. If the folder delete throws, the rows
                        // stay and the delete can be tried again later. If the row delete then
                        // fails with anything other than a concurrency error, the result is a
                        // failure even though the files are already removed.
                        System.IO.Directory.Delete(RecordingPath, true);
                        await DeleteSessionChildren(_context, session);
                        return new ActionResponse { Result = true };
                    }
                    catch (DbUpdateConcurrencyException e)
                    {
                        // Another web/API instance already removed the DB rows; cleanup is complete.
                        NLog.LogManager.GetCurrentClassLogger().Warn("Session {0} DB rows already deleted by a peer node during folder-present cleanup: {1}", session.ID, e.ToString());
                        return new ActionResponse { Result = true };
                    }
                    catch (Exception e) {
                        NLog.LogManager.GetCurrentClassLogger().Warn("Attempt to delete Folder: {0} failed with exception: {1} for Session {2}", RecordingPath, e.ToString(), Newtonsoft.Json.JsonConvert.SerializeObject(session ));
                        return new ActionResponse { Result = false, ErrorReason = HandleNullLocalizer(localize, "RecordingDeleteFailure") };
                    }
                }
                else
                {
                    NLog.LogManager.GetCurrentClassLogger().Warn("Attempt to delete Folder: {0} failed as folder is missing for Session {1}", RecordingPath, Newtonsoft.Json.JsonConvert.SerializeObject(session));
                    try
                    {
                        await DeleteSessionChildren(_context, session);
                    }
                    catch (DbUpdateConcurrencyException e)
                    {
                        // Another instance already removed the DB rows; cleanup is complete.
                        NLog.LogManager.GetCurrentClassLogger().Warn("Session {0} was already deleted concurrently: {1}", session.ID, e.ToString());
                    }
                    return new ActionResponse { Result = true };
                }
            }
            else
            {
                // A null session returns the missing-session error key shared with the lock and
                // unlock messages.
                return new ActionResponse { Result = false, ErrorReason = HandleNullLocalizer(localize, "LockUnlockMissingSession") };
            }
        }
        /// <summary>
        /// Sets or clears IsProtected on a finished session and saves the change. An unfinished
        /// session gets a lock-specific or unlock-specific error key and is not saved.
        /// SaveChangesAsync also runs when the flag already had the requested value, and it writes
        /// any other changes pending in the context.
        /// </summary>
        public static async Task<ActionResponse> LockOrUnlockSession(IStringLocalizer<Resource> localize, AppDBContext _context, DB.Session session, bool Lock)
        {
            if (session.ObjectState != SessionState.Finished)
            {
                return new ActionResponse { Result = false, ErrorReason = HandleNullLocalizer(localize, Lock ? "LockActiveSessionError" : "UnlockActiveSessionError") };
            }
            if (Lock)
            {
                if (!session.IsProtected) session.IsProtected = true;
            }
            else
            {
                if (session.IsProtected) session.IsProtected = false;
            }
            await _context.SaveChangesAsync();
            return new ActionResponse { Result = true };
        }
        /// <summary>
        /// Loads and removes every recording and segment row that carries this session's ID, then
        /// removes the session. All of it goes through one SaveChangesAsync, which EF runs as a
        /// single transaction on relational providers, so the three deletes succeed or fail
        /// together. Files on disk are not touched here; DeleteSession removes the folder itself.
        /// </summary>
        public static async Task DeleteSessionChildren(AppDBContext context, DB.Session Session)
        {
            NLog.LogManager.GetCurrentClassLogger().Debug("Deleting References to Session: {0}", Session.ID);
            // The rows are loaded before removal because RemoveRange works on entity instances. If
            // another writer deletes them between this load and the save, EF raises
            // DbUpdateConcurrencyException, which DeleteSession treats as a finished delete.
            context.Recordings.RemoveRange(await context.Recordings.Where(x => x.SessionID == Session.ID).ToListAsync());
            context.Segments.RemoveRange(await context.Segments.Where(x => x.SessionID == Session.ID).ToListAsync());
            context.Sessions.Remove(Session);
            await context.SaveChangesAsync();
        }
        /// <summary>
        /// Copies inStream to outStream through one buffer of arraySize bytes (5 × 1024 × 1024 by
        /// default). It then flushes, adds the byte count to the event counter and returns the
        /// count. Neither stream is closed or disposed. Example: a 12 MiB input is read as 5, 5 and
        /// 2 MiB, then a zero-length read ends the loop and 12,582,912 is returned.
        /// </summary>
        public static async Task<Int64> CopyStreamToStream(System.IO.Stream inStream, System.IO.Stream outStream, int arraySize = 5242880)
        {
            Int64 totalBytesRead = 0;
            int bytesRead = 0;
           

            byte[] ReadBuffer = new byte[arraySize];
            // ReadAsync returns 0 only at the end of the stream. A short read is normal, so only
            // bytesRead bytes are written each pass.
            while ((bytesRead = await inStream.ReadAsync(ReadBuffer, 0, ReadBuffer.Length)) > 0) {
                // The total is 64-bit, so copies larger than 2 GiB do not overflow the way an int
                // count would.
                totalBytesRead = totalBytesRead + bytesRead;
                await outStream.WriteAsync(ReadBuffer, 0, bytesRead);
            }
            await outStream.FlushAsync();
            // The counter is updated once, after the flush. A copy that throws partway through
            // therefore adds nothing to it.
            RecordingServerEventCounter.Log.AddDataWritten(totalBytesRead);
            return totalBytesRead;

        }
        /// <summary>
        /// The key of an encrypted recording's files, derived from the server's recording key and
        /// the IV stored with the recording, as RecordingController derived it; null for a
        /// recording stored as plain MP4.
        /// </summary>
        public static async Task<byte[]?> GetRecordingKey(AppDBContext context, byte[]? iv)
        {
            if (iv == null) return null;
            // The recording key is read from the first service-settings row.
            var settings = await context.ServiceSettings.FirstOrDefaultAsync();
            // Disposing clears the password array, so it is given a copy of the stored key.
            using (var pdb = new System.Security.Cryptography.PasswordDeriveBytes((byte[])settings.RecordingKey.Clone(), iv))
            {
                // The same stored key and IV always yield the same 16 bytes, an AES-128 key
                // length. The file key can therefore be derived again whenever it is needed
                // instead of being stored per recording.
                return pdb.GetBytes(16);
            }
        }
        /// <summary>
        /// Opens the file with the given mode and access, retrying after any exception. RetryCount
        /// runs from 0 to 10, which allows 11 attempts with a one-second pause after each failure.
        /// A lasting failure returns null after about 11 seconds rather than throwing, so callers
        /// must check for null. With an ecbKey the FileStream is wrapped in SeekableCryptoStream;
        /// otherwise the plain FileStream is returned.
        /// </summary>
        public static async Task<System.IO.Stream?> GetFileStreamLock(string path, System.IO.FileAccess FileAccess, System.IO.FileMode FileMode, byte[]? ecbKey)
        {
            int RetryCount = 0;
            while (RetryCount <= 10)
            {
                try
                {
                    // This constructor uses FileShare.Read. If another handle is writing the file,
                    // the open fails and the loop retries.
                    var fs = new System.IO.FileStream(path, FileMode, FileAccess);
                    if (ecbKey == null) return fs;
                    else return new SeekableCryptoStream(fs, ecbKey);
                }
                catch (Exception e)
                {
                    var log = NLog.LogManager.GetCurrentClassLogger();
                    log.Warn("Failed to achieve a file lock on: {0}, retry: {1}, exception: {2}", path, RetryCount, e.ToString());
                    RetryCount++;
                    await Task.Delay(1000);
                }
            }
            return null;
        }
        /// <summary>
        /// Wraps a stream in an AES CryptoStream using the given key and IV. By default it decrypts
        /// in Read mode; with read set to false it encrypts in Write mode. Only the key and IV are
        /// set, so the Aes defaults apply (CBC with PKCS7 padding), and the key must be 16, 24 or
        /// 32 bytes with a 16-byte IV or the setters throw. Disposing the returned stream also
        /// disposes FSStream.
        /// </summary>
        public static System.IO.Stream GetSecureStream(System.IO.Stream FSStream,  byte[] key, byte[] iv, bool read=true)
        {
            using (System.Security.Cryptography.Aes AES = System.Security.Cryptography.Aes.Create())
            {
                AES.IV = iv;
                AES.Key = key;
                if (read) return new System.Security.Cryptography.CryptoStream(FSStream, AES.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read);
                else return new System.Security.Cryptography.CryptoStream(FSStream, AES.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
            }
        }
        /// <summary>
        /// Updates The state of the parent Session based on the state of the child recordings and segments
        /// </summary>
        public static async Task UpdateSessionStatus(int SessionID, AppDBContext Context)
        {
            // An unknown session ID returns without saving anything.
            var Session = await Context.Sessions.Where(x => x.ID == SessionID).FirstOrDefaultAsync();
            if (Session != null)
            {
                var AllRecordings = await Context.Recordings.Where(x => x.SessionID == SessionID).ToListAsync();
                // State rules: with no recordings the session is Active. Any finalised recording
                // moves Active or ActiveWithPartialSegments to
                // ActiveWithFinishedRecordings, and any other state is kept. Otherwise, any
                // recording with chunks gives ActiveWithPartialSegments. If none of these apply,
                // the state is unchanged.
                if (AllRecordings.Count>0)
                {
                    var FinishedRecordings = AllRecordings.Where(x => x.ObjectState == RecordingState.Finalised).ToList();
                    var InProgressRecordings = AllRecordings.Where(x => x.ObjectState == RecordingState.ActiveWithChunks).ToList();

                    // Example: one Finalised and one ActiveWithChunks recording under a session in
                    // ActiveWithPartialSegments. The finalised recording takes precedence, so the
                    // session becomes ActiveWithFinishedRecordings. A session that is already
                    // Finished keeps that state here.
                    if (FinishedRecordings.Count > 0)
                    {
                        if (Session.ObjectState== SessionState.Active || Session.ObjectState == SessionState.ActiveWithPartialSegments)
                        {
                            Session.ObjectState = SessionState.ActiveWithFinishedRecordings;
                        }
                    }
                    else if (InProgressRecordings.Count > 0)
                    {
                        Session.ObjectState = SessionState.ActiveWithPartialSegments;
                    }
                }
                else
                {
                    Session.ObjectState = SessionState.Active;
                }
               
                // The method saves on its own, so callers need not save afterwards. This save also
                // writes any other changes pending in the context.
                await Context.SaveChangesAsync();
            }

        }
        /// <summary>
        /// Removes a recording that cleanup found still pending. It deletes the raw and header
        /// files, decrements the parent segment's ScreenCount and the parent session's
        /// TotalRecordings, and removes each parent when its count reaches zero (the session's
        /// folder goes with it). Finally it marks the recording for removal. It never calls
        /// SaveChangesAsync, so row changes apply only when the caller saves, while the file
        /// deletes have already happened by then.
        /// </summary>
        public static async Task DeleteRecordingAndParents(DB.Recording recording, AppDBContext context)
        {
            string RecordingRootDirectory = await DirectoryHelpers.GetRecordingRoot(context);
            NLog.LogManager.GetCurrentClassLogger().Warn("A pending active session was caught in the cleanup routine and will be forcefully deleted: {0}", Newtonsoft.Json.JsonConvert.SerializeObject(recording));
            // Stored file names are relative to the recording root and are appended to it
            // directly.
            if (System.IO.File.Exists(RecordingRootDirectory + recording.RawFileName))
            {
                try
                {
                    // File-delete failures are only logged, so the database cleanup below still
                    // runs for a file that is locked or inaccessible.
                    System.IO.File.Delete(RecordingRootDirectory + recording.RawFileName);
                }
                catch (Exception e)
                {
                    NLog.LogManager.GetCurrentClassLogger().Warn("Failed to delete a pending recording file: {0} - {1}", RecordingRootDirectory + recording.RawFileName, e.ToString());
                }
            }
            if (System.IO.File.Exists(RecordingRootDirectory + recording.HeaderFileName))
            {
                try { 
                    System.IO.File.Delete(RecordingRootDirectory + recording.HeaderFileName);
                }
                catch (Exception e)
                {
                    NLog.LogManager.GetCurrentClassLogger().Warn("Failed to delete a pending recording file: {0} - {1}", RecordingRootDirectory + recording.HeaderFileName, e.ToString());
                }
            }

            var parentSegment = await context.Segments.Where(x => x.ID == recording.SegmentID).FirstOrDefaultAsync();
            if (parentSegment != null)
            {
                // Counts are decremented, not recounted. Example: ScreenCount 2 becomes 1 and the
                // segment stays, while TotalRecordings 1 becomes 0 and the session is removed.
                // Repeated calls in one context before saving see the same tracked parent entity,
                // so the decrements add up.
                parentSegment.ScreenCount -= 1;
                // Using <= 0 also removes a parent whose count was already zero or negative before
                // this call.
                if (parentSegment.ScreenCount <= 0)
                {
                    NLog.LogManager.GetCurrentClassLogger().Debug("Removing Parent Segment: {0}", Newtonsoft.Json.JsonConvert.SerializeObject(parentSegment));
                    context.Segments.Remove(parentSegment);
                }
            }
            var parentSession = await context.Sessions.Where(x => x.ID == recording.SessionID).FirstOrDefaultAsync();
            if (parentSession != null)
            {
                parentSession.TotalRecordings -= 1;
                if (parentSession.TotalRecordings <= 0)
                {
                    NLog.LogManager.GetCurrentClassLogger().Debug("Removing Parent Session: {0}", Newtonsoft.Json.JsonConvert.SerializeObject(parentSession));
                    context.Sessions.Remove(parentSession);

                    // The same per-user, per-session folder path that DeleteSession removes.
                    var sessionPath = DirectoryHelpers.GetSessionFolderPath(parentSession.UserName, parentSession.ID);
                    if (System.IO.Directory.Exists(RecordingRootDirectory + sessionPath))
                    {
                        try
                        {
                            System.IO.Directory.Delete(RecordingRootDirectory + sessionPath,true);
                        }
                        catch (Exception e)
                        {
                            NLog.LogManager.GetCurrentClassLogger().Warn("Failed to delete session folder: {0} - {1}", RecordingRootDirectory + sessionPath, e.ToString());
                        }
                    }

                }
            }
            context.Recordings.Remove(recording);
        }
        /// <summary>
        /// Builds the dashboard figures from the caller's visible data: counts of active, finished
        /// and all recordings, segments, sessions, application and desktop sessions, and distinct
        /// users, plus total storage and daily, weekly and monthly size sums. It also reports the
        /// server name, database type and whether the storage folder is reachable. username is
        /// compared unchanged against lower-cased stored names, so only a lower-case value can
        /// match. Each awaited figure is its own database query, and the queries run one after
        /// another.
        /// </summary>
        public static async Task<Dashboardview> GetDashboardSummary(Claim claim ,string username, IStringLocalizer<Resource> localize, AppDBContext context)
        {
            
            var DBConfig = new Helpers.DBConfiguration(context);
            var Settings = await DBConfig.GetDbConfig();
            bool DirectoryAccessible = false;
            try
            {
                // Directory.Exists returns false rather than throwing for a missing, inaccessible
                // or invalid path. The catch handles anything else thrown while reading Settings.
                DirectoryAccessible = Directory.Exists(Settings.RecordingsFolder); //Validate if the storage Dir is Accessible
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Info("Could not validate the accessibility of the storage directory: {0}", e.ToString());
                DirectoryAccessible = false;
            }
            // Each window is padded by 12 hours at both ends. Daily starts 36 hours ago, weekly
            // 7.5 days ago and monthly 31.5 days ago, and all of them end 12 hours from now.
            // Example: at 12:00 UTC, the daily window runs from 00:00 yesterday to 00:00 tomorrow.
            var DailyStartTime = DateTime.UtcNow.AddHours (-24).AddHours(-12);
            var WeeklyStartTime = DateTime.UtcNow.AddDays(-7).AddHours(-12);
            var MonthlyStartTime = DateTime.UtcNow.AddDays(-31).AddHours(-12);
            var EndTime = DateTime.UtcNow.AddHours(12);

            Horizon.Recording.WebAPI.Helpers.JWTHelper.GetAccessFlags(claim, out bool hasGlobalAccess, out bool hasSelfAccess, out bool hasPoolAccess, out List<string> pools);
            // Pool names are lower-cased in memory so that Contains can be translated into an SQL
            // IN list and matched against lower-cased stored names. A null entry becomes an empty
            // string.
            var poolsNorm = (pools ?? new List<string>()).Select(p => p?.ToLower() ?? string.Empty).ToList();
            // Recordings and segments are joined to their session because every access rule reads
            // session fields. The queries stay IQueryable until the awaits below, so the filtering
            // runs in the database.
            var Recordings = context.Recordings.Join(context.Sessions, r => r.SessionID, s => s.ID, (r, s) => new { Recording = r, Session = s })
                .Where(rs => (hasGlobalAccess || (hasSelfAccess && rs.Session.UserName!= null && rs.Session.UserName.ToLower() == username) || (hasPoolAccess && rs.Session.FarmOrPoolName != null && poolsNorm.Contains(rs.Session.FarmOrPoolName.ToLower()))))
                .Select(rs => rs.Recording);

            // Use LINQ to filter the sessions table based on the ACCESS claims
            var Sessions = context.Sessions.Where(x => (hasGlobalAccess || (hasSelfAccess && x.UserName!= null && x.UserName.ToLower() == username) || (hasPoolAccess && x.FarmOrPoolName != null && poolsNorm.Contains(x.FarmOrPoolName.ToLower()))));

            // The anonymous property named Recording holds the segment here; the name is used only
            // inside this projection.
            var Segments = context.Segments.Join(context.Sessions, segment => segment.SessionID, session => session.ID, (segment, session) => new { Recording=segment, Session=session}).Where(rs => (hasGlobalAccess || (hasSelfAccess && rs.Session.UserName!=null && rs.Session.UserName.ToLower() == username) || (hasPoolAccess && rs.Session.FarmOrPoolName != null && poolsNorm.Contains(rs.Session.FarmOrPoolName.ToLower()))))
                .Select(rs => rs.Recording);

            // A recording counts toward a window only if it started after the window start and
            // ended before the window end. Its RecordingSize is summed, and an empty set sums to
            // 0.
            long DailyEstimateSizeBytes = await Recordings.Where(x=>x.StartTime>DailyStartTime && x.EndTime<EndTime).SumAsync(x => x.RecordingSize);
            long WeeklyEstimateSizeBytes = await Recordings.Where(x => x.StartTime > WeeklyStartTime && x.EndTime < EndTime).SumAsync(x => x.RecordingSize);
            long MonthlyEstimateSizeBytes = await Recordings.Where(x => x.StartTime > MonthlyStartTime && x.EndTime < EndTime).SumAsync(x => x.RecordingSize);

            // ActiveRecordings counts both Active and ActiveWithChunks. DatabaseType comes from
            // the service configuration, not from the context.
            return new Dashboardview {
                ActiveRecordings = await Recordings.Where(x=>x.ObjectState==RecordingState.Active || x.ObjectState == RecordingState.ActiveWithChunks).CountAsync(),
                FinishedRecordings = await Recordings.Where(x => x.ObjectState == RecordingState.Finalised).CountAsync(),
                TotalRecordings = await Recordings.CountAsync(),
                TotalSegments = await Segments.CountAsync(),
                TotalSessions = await Sessions.CountAsync(),
                ServerName = System.Environment.MachineName,
                DatabaseType = Horizon.Recording.WebAPI.Runtime.ServiceConfiguration.GetConfig().DBType.ToString(),
                AppRecordings = await Sessions.Where(x => x.SessionType == SessionType.Application).CountAsync(),
                DesktopRecordings = await Sessions.Where(x => x.SessionType == SessionType.Desktop).CountAsync(),
                TotalUsers = await Sessions.Select(x => x.UserName).Distinct().CountAsync(),
                TotalStorageUsage = await Recordings.SumAsync(x=>x.RecordingSize),
                StorageLocation = Settings.RecordingsFolder,
                StorageAccessible = DirectoryAccessible,
                DailySize = DailyEstimateSizeBytes,
                WeeklySize = WeeklyEstimateSizeBytes,
                MonthlySize = MonthlyEstimateSizeBytes
            };
        }
        /// <summary>
        /// Maps a session row to the list view model. SpecifyKind only labels the stored times as
        /// UTC and does not convert them. Duration is end minus start in h:mm:ss, isActive is true
        /// for every state except Finished, and State is the localized label.
        /// </summary>
        public static ViewModels.Session GetSession(IStringLocalizer<Resource> localize, DB.Session session)
        {
        var Session = new ViewModels.Session
            {
                ID = session.ID,
                BrokerURL = session.BrokerURL,
                ClientIP = session.ClientIP,
                ClientName = session.ClientName,
                ClientType = session.ClientType,
                StartTime = DateTime.SpecifyKind(session.StartTime, DateTimeKind.Utc),
                FarmOrPoolName = session.FarmOrPoolName,
                IsExternal = session.IsExternal,
                LaunchID = session.LaunchID,
                MachineName = session.MachineName,
                SessionType = session.SessionType.ToString(),
                UserName = session.UserName,
                IsProtected = session.IsProtected,
                TotalSegments = session.TotalSegments,
                TotalRecordings = session.TotalRecordings,
                EndTime = DateTime.SpecifyKind(session.EndTime, DateTimeKind.Utc),
                Size = session.TotalRecordingSize,
                Duration = session.EndTime.Subtract(session.StartTime).ToString(@"h\:mm\:ss"),
                isActive = session.ObjectState != SessionState.Finished,
                State = GetStateToFriendlyString(localize, session.ObjectState)
            };
            return Session;
            }
        /// <summary>
        /// Indexes the localizer directly, unlike HandleNullLocalizer. GetSession and
        /// GetSessionDetail therefore need a non-null localizer. Any state not listed here gets the
        /// Unknown key.
        /// </summary>
        static string GetStateToFriendlyString(IStringLocalizer<Resource> localize,SessionState ObjectState)
        {
            switch (ObjectState)
            {
                case SessionState.Active:
                    return localize["SessionStateActive"];
                case SessionState.Finished:
                    return localize["SessionStateFinished"];
                case SessionState.ActiveWithPartialSegments:
                    return localize["SessionStateActiveWithData"];
                case SessionState.ActiveWithFinishedRecordings:
                    return localize["SessionStateActiveWithRecordings"];
                default:
                    return localize["SessionStateUnknown"];
            }
        }
        /// <summary>
        /// Segment states reuse the session-state resource keys. ActiveWithPartialSegments gets the
        /// same "with data" label it gets for sessions.
        /// </summary>
        static string GetSegmentStateToFriendlyString(IStringLocalizer<Resource> localize, SegmentState segmentState)
        {
            switch (segmentState)
            {
                case SegmentState.Active:
                    return localize["SessionStateActive"];
                case SegmentState.Finished:
                    return localize["SessionStateFinished"];
                case SegmentState.ActiveWithFinishedRecordings:
                    return localize["SessionStateActiveWithRecordings"];
                case SegmentState.ActiveWithPartialSegments:
                    return localize["SessionStateActiveWithData"];
                     default:
                    return localize["SessionStateUnknown"];
            }
        }
        /// <summary>
        /// TotalSegmentSize is copied from the segment's TotalRecordingSize, and times are labelled
        /// UTC as in the session mappings.
        /// </summary>
        public static ViewModels.Segment GetSegmentDetail(IStringLocalizer<Resource> localize, DB.Segment segment)
        {
                var Segment = new ViewModels.Segment
                {
                    ID = segment.ID,
                    DisplayTopology = segment.DisplayTopology,
                    StartTime = DateTime.SpecifyKind(segment.StartTime, DateTimeKind.Utc),
                    EndTime = DateTime.SpecifyKind(segment.EndTime, DateTimeKind.Utc),
                    State = GetSegmentStateToFriendlyString(localize, segment.ObjectState),
                    SessionID = segment.SessionID,
                    ScreenCount = segment.ScreenCount,
                    TotalSegmentSize = segment.TotalRecordingSize
                };
                return Segment;
            }

        /// <summary>
        /// Maps the same fields as GetSession, but into SessionDetail. The two mappings are
        /// separate copies, so a change to one does not reach the other.
        /// </summary>
        public static ViewModels.SessionDetail GetSessionDetail(IStringLocalizer<Resource> localize, DB.Session session)
        {
            var Session = new ViewModels.SessionDetail
            {
                ID = session.ID,
                BrokerURL = session.BrokerURL,
                ClientIP = session.ClientIP,
                ClientName = session.ClientName,
                ClientType = session.ClientType,
                StartTime = DateTime.SpecifyKind(session.StartTime, DateTimeKind.Utc),
                FarmOrPoolName = session.FarmOrPoolName,
                IsExternal = session.IsExternal,
                LaunchID = session.LaunchID,
                MachineName = session.MachineName,
                SessionType = session.SessionType.ToString(),
                UserName = session.UserName,
                IsProtected = session.IsProtected,
                TotalSegments = session.TotalSegments,
                TotalRecordings = session.TotalRecordings,
                EndTime = DateTime.SpecifyKind(session.EndTime, DateTimeKind.Utc),
                Size = session.TotalRecordingSize,
                Duration = session.EndTime.Subtract(session.StartTime).ToString(@"h\:mm\:ss"),
                isActive = session.ObjectState != SessionState.Finished,
                State = GetStateToFriendlyString(localize, session.ObjectState)
            };
            return Session;
        }
        
        /// <summary>
        /// Maps a recording to its view model. For a finalised recording it also attaches activity
        /// windows and replaces the wall-clock duration with the summed active time. Activity comes
        /// from a JSON summary file. If that file is missing, the MP4 header is parsed instead,
        /// decrypted with the GetRecordingKey result when an IV is stored; the summary file is then
        /// written and its relative name saved, so later calls read the file. Any failure is logged
        /// and leaves HasActivity false.
        /// </summary>
        public static async Task<ViewModels.Recording> GetRecording(DB.Recording _recording, AppDBContext _context)
        {
            var RecordingRootDirectory = await Helpers.DirectoryHelpers.GetRecordingRoot(_context);
            var recording = new ViewModels.Recording
            {
                ID = _recording.ID,
                Chunks = _recording.ChunkSequence,
                StartTime = DateTime.SpecifyKind(_recording.StartTime, DateTimeKind.Utc),
                EndTime = DateTime.SpecifyKind(_recording.EndTime, DateTimeKind.Utc),
                LastUpdate = DateTime.SpecifyKind(_recording.LastUpdate, DateTimeKind.Utc),
                ScreenID = _recording.ScreenID,
                SegmentID = _recording.SegmentID,
                SessionID = _recording.SessionID,
                Size = _recording.RecordingSize,
                State = _recording.ObjectState,
                Active = new TimeSpan(_recording.ScreenActivityTicks).ToString(@"hh\:mm\:ss"),
                Idle = new TimeSpan(_recording.ScreenIdleTicks).ToString(),
                Resolution = _recording.Resolution,
                Duration = _recording.LastUpdate.Subtract(_recording.StartTime).ToString(@"hh\:mm\:ss")
            };
            // A finalised recording replaces the LastUpdate-based duration with end minus start.
            // This value stands unless activity data is found below.
            if (_recording.ObjectState == RecordingState.Finalised)
            {
                recording.Duration = _recording.EndTime.Subtract(_recording.StartTime).ToString(@"h\:mm\:ss");
                string mp4FilePath = RecordingRootDirectory + _recording.FinalisedRecordingName;
                string ActivityFilePath = RecordingRootDirectory + (_recording.RecordingSummaryFileName);
                // With no stored summary name, the expected summary path is built in the MP4's
                // folder from the segment ID and screen ID.
                if (string.IsNullOrEmpty(_recording.RecordingSummaryFileName))
                {
                     var fileInfo = new System.IO.FileInfo(mp4FilePath);
                     ActivityFilePath = fileInfo.DirectoryName + System.IO.Path.DirectorySeparatorChar + Helpers.DirectoryHelpers.GetFinalRecordingActivityFileName(_recording.SegmentID, _recording.ScreenID);
                }
                try
                {
                    List<ActivityWindow> Activity = null;
                    // The summary is regenerated when no name is stored or when the named file no
                    // longer exists.
                    if (string.IsNullOrEmpty(_recording.RecordingSummaryFileName) || !System.IO.File.Exists(ActivityFilePath))
                    {
                        if (System.IO.File.Exists(mp4FilePath))
                        {
                            var mp4Header = new mp4Header(mp4FilePath, await GetRecordingKey(_context, _recording.IV));
                            Activity = mp4Header.Activity;
                            System.IO.File.WriteAllText(ActivityFilePath, Newtonsoft.Json.JsonConvert.SerializeObject(Activity, Newtonsoft.Json.Formatting.Indented));
                            NLog.LogManager.GetCurrentClassLogger().Info("Creating a recording summary on the fly for recording: {0} in path: {1}", _recording.ID, ActivityFilePath);
                            // The stored name is made relative by removing the root text, matching
                            // how other stored names are appended to the root. The save below
                            // persists this only if _recording is tracked by _context.
                            _recording.RecordingSummaryFileName = ActivityFilePath.Replace(RecordingRootDirectory, "");
                            await _context.SaveChangesAsync();
                        }
                        else
                        {
                            NLog.LogManager.GetCurrentClassLogger().Error("Failed to parse mp4 header for missing recording: {0}", mp4FilePath);
                        }
                    }
                    else  if (System.IO.File.Exists(ActivityFilePath))
                    {
                        var json = System.IO.File.ReadAllText(ActivityFilePath);
                        Activity = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ActivityWindow>>(json);
                    }
                    // If we were able to get the data, then the Recording has activity data and we only need to update the recording duration
                    // based on the active windows, otherwise, we leave it as it is (wall clock)
                    if (Activity != null)
                    {
                        recording.HasActivity = true;
                        // Example: windows of 10 and 5 minutes give a Duration of 0:15:00,
                        // whatever the start-to-end span was.
                        recording.Duration = new TimeSpan(Activity.Sum(x => x.Duration.Ticks)).ToString(@"h\:mm\:ss");
                        foreach (var item in Activity)
                        {
                            recording.Activity.Add(new RecordingActivityWindow
                            {
                                BestEffortTimeStampTime = item.BestEffortTimeStampTime,
                                EndBestEffortTimeStampTime = item.EndBestEffortTimeStampTime,
                                Duration = item.Duration,
                                EndTimeUTC = DateTime.SpecifyKind(item.EndTimeUTC, DateTimeKind.Utc),
                                StartTimeUTC = DateTime.SpecifyKind(item.StartTimeUTC, DateTimeKind.Utc),
                                Status = item.Status
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    // This catches errors from reading the header, writing the summary or parsing
                    // the JSON. If the summary write fails after the header was read, no windows
                    // are attached and the end-minus-start duration remains.
                    NLog.LogManager.GetCurrentClassLogger().Error("Failed to pull mp4 header info for recording: {0} - Error: {1}", mp4FilePath, e.ToString());
                    recording.HasActivity = false;
                }
            }
            else
            {
                // An unfinished recording keeps a duration measured up to its last update,
                // reformatted here with single-digit hours.
                recording.Duration = _recording.LastUpdate.Subtract(_recording.StartTime).ToString(@"h\:mm\:ss");
            }
            return recording;
        }

    
        /// <summary>
        /// Returns an unexecuted query of the sessions the user may see. A missing effective access
        /// token claim, or a token granting none of global, self or pool access, throws
        /// UnauthorizedAccessException with a localized message or the bare key. Global access
        /// makes the filter true for every row, so all sessions are returned.
        /// </summary>
        public static IQueryable<DB.Session> GetSessionsQuery(AppDBContext _context, ClaimsPrincipal user, Microsoft.Extensions.Localization.IStringLocalizer<Resource>? localize = null)
        {
            var accessToken = user.Claims.FirstOrDefault(c => c.Type == DB.ClaimType.EffectiveAccessToken)
                   ?? throw new UnauthorizedAccessException(HandleNullLocalizer(localize, "EffectiveAccessTokenMissing"));
            Horizon.Recording.WebAPI.Helpers.JWTHelper.GetAccessFlags(accessToken, out bool hasGlobalAccess, out bool hasSelfAccess, out bool hasPoolAccess, out List<string> pools);
            if (!hasGlobalAccess && !hasSelfAccess && !hasPoolAccess)
            {
                throw new UnauthorizedAccessException(ControllerHelpers.HandleNullLocalizer(localize, "UserNoSessionAccess"));
            }
            // The name identifier is URL-decoded, cut at the first '@' and lower-cased. For
            // example, "User%40domain" becomes "user", which is then compared with lower-cased
            // stored user names.
            var username = System.Web.HttpUtility.UrlDecode(user.FindFirstValue(ClaimTypes.NameIdentifier)).Split('@')[0].ToLowerInvariant();
            var poolsNorm = (pools ?? new List<string>()).Select(p => p?.ToLower() ?? string.Empty).ToList();
            return _context.Sessions.Where(x => (hasGlobalAccess || (hasSelfAccess && x.UserName != null && x.UserName.ToLower() == username) || (hasPoolAccess && x.FarmOrPoolName != null && poolsNorm.Contains(x.FarmOrPoolName.ToLower()))));

        }    

        /// <summary>
        /// Runs handler once for each requested ID, in request order, and returns one response per
        /// ID. The sessions are loaded in a single query. An ID with no session gets a
        /// SessionNotFound response and the handler is not called; a duplicate ID calls the handler
        /// again with the same entity. localize is indexed directly, so it must not be null.
        /// </summary>
        public static async Task<List<SessionTaskResponse>> HandleSessionTasks(List<int> sessionIds, IStringLocalizer<Resource> localize, AppDBContext context, Func<DB.Session, Task<SessionTaskResponse>> handler)
        {
            var responses = new List<SessionTaskResponse>();

            // Get all relevant sessions in one go
            var sessions = await context.Sessions.Where(s => sessionIds.Contains(s.ID)).ToListAsync();

            foreach (var id in sessionIds)
            {
                var session = sessions.FirstOrDefault(s => s.ID == id);
                if (session == null)
                {
                    NLog.LogManager.GetCurrentClassLogger().Warn($"Session with ID {id} not found for deletion.");
                    responses.Add(new SessionTaskResponse
                    {
                        id = id,
                        result = new ActionResponse
                        {
                            Result = false,
                            ErrorReason = localize["SessionNotFound"]
                        }
                    });
                    continue;
                }

                // Hand the session to the task-specific handler
                responses.Add(await handler(session));
            }
            // One save covers changes staged by all handlers. If it throws, no responses are
            // returned, even though handlers that save on their own, such as DeleteSession and
            // LockOrUnlockSession, have already committed their work.
            await context.SaveChangesAsync();

            return responses;
        }
    }
}
